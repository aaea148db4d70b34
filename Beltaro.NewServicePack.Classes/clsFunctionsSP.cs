/*
 * Applies service-pack files to a SQL Server database and records the outcome in the LxProcessoSP
 * tables. InserirLxProcessoSP creates a header row and returns its Id. CopiarArquivo and ExecSql
 * take that Id, and when they fail they write a status-0 LxProcessoSPItem row with the error
 * message before rethrowing. AtualizarStatusProcesso then sets the header to 0 if any such item
 * exists, else 1. The instance shares strCommand, intID, Linha and the reader field across calls.
 */
using System;
using System.Collections;
using System.Linq;
using System.IO;
using System.Data.SqlClient;
using System.Data;
using NewUtil.Classes;

namespace Beltaro.NewServicePack.Classes
{
    public class clsFunctionsSP
    {
        public string strMensagem = "";
        public String strArquivo = "";
        public string strCommand = "";
        public string Linha = "";
        public int intID = 0;
        readonly clsData data = new clsData();
        public ArrayList Retorno = new ArrayList();
        public string[] strArray = new string[3];
        /// <summary>
        /// Held as a field so the catch block in ExecSql can dispose a reader that was opened
        /// before the failure.
        /// </summary>
        StreamReader srReader;
        /// <summary>
        /// Reads the subfolder list from PastaDestino.xml beside the source file and copies the
        /// file into each one under pastaDestino, overwriting any existing copy. Folders are
        /// handled in XML order, so when a later subfolder is missing the earlier copies stay in
        /// place. That error, wrapped in # characters, is logged as a failed item and rethrown.
        /// </summary>
        public void CopiarArquivo(FileInfo arquivo, string pastaDestino, int intId, int intIdLxTipoTransacao, string strConnectionString, string strVersaoERP)
        {
            try
            {
                // Each Pasta value is joined to pastaDestino with a backslash; for example
                // pastaDestino C:\App and Pasta Bin give C:\App\Bin.
                foreach (clsPastaDestino pasta in clsPastaDestino.GetPastaDestino(arquivo.DirectoryName + @"\PastaDestino.xml"))
                {
                    if (!Directory.Exists(pastaDestino + @"\" + pasta.Pasta))
                    {
                        throw new Exception(string.Format("#Pasta Destino ({0}) não encontrada.#", pastaDestino + @"\" + pasta.Pasta));
                    }

                    File.Copy(arquivo.FullName, Path.Combine(pastaDestino + @"\" + pasta.Pasta, arquivo.Name), true);
                }
            }
            catch (Exception ex)
            {
                // Logged with status 0 before rethrowing, so AtualizarStatusProcesso later sees
                // this failure; if this insert itself throws, its exception replaces the original
                // one.
                InserirLxProcessoSPItem(intId, arquivo.Name, intIdLxTipoTransacao, 0, ex.Message, strConnectionString, strVersaoERP);
                throw new Exception(ex.Message);
            }
        }
        /// <summary>
        /// Drops every existing function, view, procedure or trigger whose name matches the file
        /// name, in any schema, then runs the file's text as separate batches split on GO lines.
        /// Because the drop comes first, a script that creates the object can run even when the
        /// object already exists.
        /// </summary>
        public void ExecSql(FileInfo arquivo, int intId, int intIdLxTipoTransacao, string strConnectionString, string strVersaoERP)
        {
            try
            {
                string[] arr = arquivo.Name.Split(new char[] { '-' }, 2);
                // The object name is all that follows the first dash, without extension, trimmed and
                // upper-cased, e.g. "001-spGetItem.sql" gives "SPGETITEM"; with no dash the whole
                // name is used.
                string NomeArquivo = arr.Count() > 1 ? arr[1].Replace(arquivo.Extension, "").Trim().ToUpper() : arr[0].Replace(arquivo.Extension, "").Trim().ToUpper();
                // The name is embedded as a literal with single quotes doubled, so O'X becomes
                // 'O''X'. The comparison is on the trimmed, upper-cased object name, so it matches
                // regardless of case.
                string strSql = string.Format(@"
                                                SELECT  B.NAME AS NAME_SCHEMA, A.NAME AS NAME_OBJECT, A.TYPE AS TYPE
                                                FROM    SYS.OBJECTS AS A 
                                                        INNER JOIN SYS.SCHEMAS AS B ON  A.SCHEMA_ID =   B.SCHEMA_ID
                                                WHERE   LTRIM(RTRIM(UPPER(A.NAME)))   =   '{0}'", NomeArquivo.Replace("'", "''"));

                // Yields one row per schema holding an object of that name; an empty result skips
                // the drops and the script still runs.
                foreach (var item in data.GetDataTable(CommandType.Text, strSql, strConnectionString).AsEnumerable().Select(dt => new clsObjects
                {
                    NameObject = dt.Field<String>("Name_Object"),
                    NameSchema = dt.Field<String>("Name_Schema"),
                    Type = dt.Field<String>("Type")
                }).ToList())
                {
                    // These are sys.objects type codes: FN scalar function, IF inline table
                    // function, TF table function, V view, P procedure, TR trigger. Any other
                    // type, such as a table, is left alone.
                    switch (item.Type.Trim().ToUpper())
                    {
                        case "FN":
                        case "IF":
                        case "TF":
                            data.GetNonQuery(CommandType.Text, string.Format("DROP FUNCTION [{0}].[{1}]", item.NameSchema, item.NameObject), strConnectionString);
                            break;

                        case "V":
                            data.GetNonQuery(CommandType.Text, string.Format("DROP VIEW [{0}].[{1}]", item.NameSchema, item.NameObject), strConnectionString);
                            break;

                        case "P":
                            data.GetNonQuery(CommandType.Text, string.Format("DROP PROCEDURE [{0}].[{1}]", item.NameSchema, item.NameObject), strConnectionString);
                            break;

                        case "TR":
                            data.GetNonQuery(CommandType.Text, string.Format("DROP TRIGGER [{0}].[{1}]", item.NameSchema, item.NameObject), strConnectionString);
                            break;
                    }
                }

                // Opened with the platform default encoding, which decides how accented characters
                // in the script are read.
                this.srReader = new StreamReader(arquivo.FullName, System.Text.Encoding.Default);

                strSql = "";

                // A batch ends only at a line whose trimmed text equals GO, in any case. A line
                // such as GO 2, or GO followed by a comment, stays part of the batch text and is
                // sent to the server with it.
                while (this.srReader.Peek() != -1)
                {
                    this.Linha = this.srReader.ReadLine();
                    // Each accumulated line is prefixed with a newline, so the batch text starts
                    // with an empty line, which SQL Server ignores.
                    if (this.Linha.ToUpper().Trim() != "GO")
                    {
                        // Acumula script
                        strSql = strSql + "\n" + this.Linha;
                    }
                    else
                    {
                        // GO foi encontrado, Executa script 
                        if (!string.IsNullOrWhiteSpace(strSql))
                        {
                            // Empty or whitespace-only batches, such as those from two GO lines in
                            // a row, are skipped rather than sent.
                            data.GetNonQuery(CommandType.Text, strSql, strConnectionString);

                            // Limpa variável para iniciar próximo bloco de código
                            strSql = string.Empty;
                        }
                    }
                }

                // Confere se ao final do arquivo ficou código pendente para execução 
                if (!string.IsNullOrWhiteSpace(strSql))
                {
                    data.GetNonQuery(CommandType.Text, strSql, strConnectionString);
                    strSql = string.Empty;
                }

                // Disposed here on success, and by the catch block on failure, so the file is
                // closed either way.
                this.srReader.Dispose();
            }
            catch (Exception ex)
            {
                // When the failure happens during the drop phase, srReader is null or holds a
                // reader from an earlier call; disposing an already disposed StreamReader is
                // harmless.
                if (this.srReader != null)
                    this.srReader.Dispose();
                // Records the failed item under intId with the file name as Transacao, then
                // rethrows it as a plain Exception carrying only the message.
                InserirLxProcessoSPItem(intId, arquivo.Name, intIdLxTipoTransacao, 0, ex.Message, strConnectionString, strVersaoERP);
                throw new Exception(ex.Message);
            }
        }
        /// <summary>
        /// Creates the LxProcessoSP header row with Status 0 and the current time. It returns the
        /// new Id, which callers then pass to CopiarArquivo, ExecSql and InserirLxProcessoSPItem as
        /// the parent key.
        /// </summary>
        public int InserirLxProcessoSP(string strVersao, string strUsuario, string strCheckBoxMarcado, int intVersao, int intBuild, string strConnectionString, string strVersaoERP, string strUsuarioWindows)
        {
            // Reset first so a failed insert leaves intID at 0 rather than the previous run's Id.
            this.intID = 0;

            this.Retorno.Clear();
            try
            {
                SqlParameter[] parameters = new SqlParameter[9];

                parameters[0] = new SqlParameter("@DataSP", SqlDbType.DateTime);
                parameters[1] = new SqlParameter("@VersaoSP", SqlDbType.VarChar, 200);
                parameters[2] = new SqlParameter("@Status", SqlDbType.Int);
                parameters[3] = new SqlParameter("@Usuario", SqlDbType.VarChar, 30);
                parameters[4] = new SqlParameter("@CheckBox", SqlDbType.VarChar, 100);
                parameters[5] = new SqlParameter("@Versao", SqlDbType.Int);
                parameters[6] = new SqlParameter("@Build", SqlDbType.Int);
                parameters[7] = new SqlParameter("@VersaoERP", SqlDbType.VarChar, 10);
                parameters[8] = new SqlParameter("@UsuarioWindows", SqlDbType.VarChar, 30);
                parameters[0].Value = DateTime.Now;
                parameters[1].Value = strVersao;
                // Status starts at 0 and is changed to 1 by AtualizarStatusProcesso when no item
                // has status 0.
                parameters[2].Value = 0;
                parameters[3].Value = strUsuario;
                parameters[4].Value = strCheckBoxMarcado;
                parameters[5].Value = intVersao;
                parameters[6].Value = intBuild;
                parameters[7].Value = strVersaoERP;
                parameters[8].Value = strUsuarioWindows;

                // The trailing SELECT returns the identity generated by the insert as an int,
                // which GetScalar hands back and which becomes intID.
                this.strCommand = @"
                            INSERT INTO LxProcessoSP    (   Data, SP, Status, Usuario, CheckBox, Versao, Build, VersaoERPQueExecutou, UsuarioWindows    )
                                                VALUES  (   @DataSP, @VersaoSP, @Status, @Usuario, @CheckBox, @Versao, @Build, @VersaoERP, @UsuarioWindows   );
                            SELECT  CAST(@@IDENTITY AS INT)
                            ";
                this.intID = Convert.ToInt32(data.GetScalar(CommandType.Text, this.strCommand, parameters, strConnectionString));
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }

            return this.intID;
        }

        /// <summary>
        /// Sets the header status from its items: if any LxProcessoSPItem for intId has Status 0
        /// the header gets 0, otherwise 1, and the same value is returned. For example, items with
        /// statuses 1, 1 and 0 give 0, and a header with no items gives 1.
        /// </summary>
        public int AtualizarStatusProcesso(string strConnectionString, int intId)
        {
            this.strCommand = string.Format(@"
                                        IF	EXISTS	(	SELECT	1	
                                                        FROM	LxProcessoSPItem AS A
                                                        WHERE	A.IdLxProcessoSP	=	{0}	AND
						                                        A.Status			=	0	)
                                        BEGIN
                                            UPDATE	A	SET	A.STATUS	=	0
                                            FROM	LxProcessoSP AS A
                                            WHERE	A.Id = {0}

                                            SELECT	CAST(0 AS INT)
                                        END
                                        ELSE
                                        BEGIN
                                            UPDATE	A	SET	A.STATUS	=	1
                                            FROM	LxProcessoSP AS A
                                            WHERE	A.Id = {0}
                                        	
                                            SELECT	CAST(1 AS INT)
                                        END
                                        ", intId.ToString());

            return Convert.ToInt32(data.GetScalar(CommandType.Text, this.strCommand, strConnectionString).ToString());
        }

        /// <summary>
        /// Adds one detail row under the header intID; the failure paths in this class pass status
        /// 0 and the exception message. Any database error is rethrown as a plain Exception with
        /// only its message.
        /// </summary>
        public void InserirLxProcessoSPItem(int intID, string strTransacao, int intTipoTransacao, int intStatus, string strMensagem, string strConnectionString, string strVersaoERP)
        {
            try
            {
                SqlParameter[] parameters = new SqlParameter[7];
                parameters[0] = new SqlParameter("@IdLxProcessoSP", SqlDbType.Int);
                parameters[1] = new SqlParameter("@Data", SqlDbType.DateTime);
                parameters[2] = new SqlParameter("@Transacao", SqlDbType.VarChar, 800);
                parameters[3] = new SqlParameter("@IdLxTipoTransacao", SqlDbType.Int);
                parameters[4] = new SqlParameter("@Status", SqlDbType.Int);
                // 8000 is the largest varchar length below MAX.
                parameters[5] = new SqlParameter("@Mensagem", SqlDbType.VarChar, 8000);
                parameters[6] = new SqlParameter("@VersaoERP", SqlDbType.VarChar, 10);
                parameters[0].Value = intID;
                parameters[1].Value = DateTime.Now;
                parameters[2].Value = strTransacao;
                parameters[3].Value = intTipoTransacao;
                parameters[4].Value = intStatus;
                parameters[5].Value = strMensagem;
                parameters[6].Value = strVersaoERP;

                this.strCommand = @" INSERT INTO LxProcessoSPItem   (  IdLxProcessoSP, Data, Transacao, 
                                                            IdLxTipoTransacao, Status, Mensagem,VersaoERPQueExecutou )
                                                VALUES  (   @IdLxProcessoSP, @Data, @Transacao, 
                                                            @IdLxTipoTransacao, @Status, @Mensagem,@VersaoERP)";
                data.GetNonQuery(CommandType.Text, this.strCommand, parameters, strConnectionString);
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
        }

        /// <summary>
        /// Returns the SP text of the row with the highest Id. The subquery takes the maximum Id
        /// per SP value, orders those values descending and keeps the first, so the result is the
        /// SP of the latest header row.
        /// </summary>
        public String BuscaVersaoAtualSPK(string strConnectionString)
        {
            this.strCommand = @"  SELECT SP FROM LXPROCESSOSP WHERE ID = (SELECT TOP 1 MAX(ID) AS ID FROM LXPROCESSOSP GROUP BY SP ORDER BY ID DESC )   ";

            return data.GetScalar(CommandType.Text, this.strCommand, strConnectionString).ToString();
        }
        /// <summary>
        /// Removes "SPK" from CONTROL_SISTEMA values, collapses repeated spaces and trims them; a
        /// value is left as is when its cleaned value already exists, so no duplicate is created.
        /// </summary>
        public void AtualizarTabelaTransaoes(string strConnectionString)
        {
            // For example, 'ABC SPK DEF' becomes 'ABC  DEF' after the REPLACE and 'ABC DEF' after
            // the space loop. It is written back only if no row already holds 'ABC DEF', and the
            // UPDATE changes every row sharing the old value at once.
            this.strCommand = string.Format(@"
                                        IF	EXISTS	(SELECT CONTROL_SISTEMA  FROM TRANSACOES  WHERE CONTROL_SISTEMA LIKE '%SPK%')
                                        BEGIN
 	                                        DECLARE @ControlSistema NVARCHAR(MAX)
	                                        DECLARE @UpdatedControlSistema NVARCHAR(MAX)

	                                        -- Cursor para iterar sobre os registros
	                                        DECLARE cur CURSOR FOR
	                                        SELECT CONTROL_SISTEMA
	                                        FROM TRANSACOES
	                                        WHERE CONTROL_SISTEMA LIKE '%SPK%'

	                                        OPEN cur

	                                        FETCH NEXT FROM cur INTO @ControlSistema

	                                        WHILE @@FETCH_STATUS = 0
	                                        BEGIN

		                                        SET @UpdatedControlSistema = @ControlSistema

		                                        -- Remove 'SPK'
		                                        SET @UpdatedControlSistema = REPLACE(@UpdatedControlSistema, 'SPK', '')
		
		                                        -- Remove espaços duplicados
		                                        WHILE CHARINDEX('  ', @UpdatedControlSistema) > 0
		                                        BEGIN
			                                        SET @UpdatedControlSistema = REPLACE(@UpdatedControlSistema, '  ', ' ')
		                                        END

		                                        -- Remove espaços no início e no fim
		                                        SET @UpdatedControlSistema = LTRIM(RTRIM(@UpdatedControlSistema))

		                                        IF	NOT EXISTS	(SELECT CONTROL_SISTEMA  FROM TRANSACOES  WHERE CONTROL_SISTEMA=@UpdatedControlSistema)
		                                        BEGIN

			                                        UPDATE TRANSACOES
			                                        SET CONTROL_SISTEMA = @UpdatedControlSistema
			                                        WHERE CONTROL_SISTEMA = @ControlSistema
		                                        END

		                                        FETCH NEXT FROM cur INTO @ControlSistema
	                                        END

	                                        CLOSE cur
	                                        DEALLOCATE cur
                                        END
                                        ");

            data.GetNonQuery(CommandType.Text, this.strCommand, strConnectionString);
        }
    }
}
