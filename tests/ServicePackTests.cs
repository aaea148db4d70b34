/*
 * Drives the service-pack runner against the database. It registers a run in LxProcessoSP,
 * executes SQL script files, and copies package files into folders listed in PastaDestino.xml.
 * Failures must be logged as LxProcessoSPItem rows, which then set the run's status. The class
 * also checks the cleanup of TRANSACOES values, the XML descriptor readers and the file logger. It
 * shares the "LxProcessoSP" collection with WindowsTests, so xUnit never runs the two in parallel
 * while both insert into that table.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using Beltaro.NewServicePack.Classes;
using NewUtil.Classes;
using Xunit;

[Collection("LxProcessoSP")]
public class ServicePackTests
{
    readonly clsData data = new clsData();
    readonly string cs = Settings.ConnectionString;

    /// <summary>
    /// Returns the failure items of one run in insertion order. A run with no failures gives an
    /// empty array.
    /// </summary>
    DataRow[] Items(int id) => data.GetDataTable(CommandType.Text, "SELECT Transacao, Status, Mensagem FROM LxProcessoSPItem WHERE IdLxProcessoSP = @Id ORDER BY Id",
        new[] { new SqlParameter("@Id", id) }, cs).Rows.Cast<DataRow>().ToArray();

    [Fact]
    public void ARunExecutesScriptsCopiesFilesAndRecordsFailures()
    {
        string package = Settings.NewFolder(), target = Settings.NewFolder(), view = "vw" + Settings.NewName(), proc = "sp" + Settings.NewName();
        // This script has two batches split by GO. The INSERT only compiles once the view exists,
        // so the runner must split on GO and run the batches in order. WHERE 1 = 0 keeps the
        // insert from adding rows.
        File.WriteAllText(Path.Combine(package, $"001-{view}.sql"), $"CREATE VIEW {view} AS SELECT Id, SP FROM LxProcessoSP\nGO\nINSERT INTO TRANSACOES (CONTROL_SISTEMA) SELECT SP FROM {view} WHERE 1 = 0\n");
        File.WriteAllText(Path.Combine(package, $"002-{proc}.sql"), $"CREATE PROCEDURE {proc} @Id INT AS\nBEGIN\n  SELECT SP FROM LxProcessoSP WHERE Id = @Id\nEND\n");
        File.WriteAllText(Path.Combine(package, "003-erro.sql"), "CREATE TABLE (");
        // A hyphen in a view name only works inside brackets.
        File.WriteAllText(Path.Combine(package, $"004-{view}-Itens.sql"), $"CREATE VIEW [{view}-Itens] AS SELECT Id FROM LxProcessoSPItem");
        File.WriteAllText(Path.Combine(package, "leiame.txt"), "novo");
        // The copy below is expected to land in Relatorios, one of the two folders listed here.
        File.WriteAllText(Path.Combine(package, "PastaDestino.xml"), "<Pastas><PastaDestino><Pasta>Bin</Pasta></PastaDestino><PastaDestino><Pasta>Relatorios</Pasta></PastaDestino></Pastas>");
        Directory.CreateDirectory(Path.Combine(target, "Bin"));
        Directory.CreateDirectory(Path.Combine(target, "Relatorios"));
        string sp = "SP" + Guid.NewGuid().ToString("N").Substring(0, 8);

        var functions = new clsFunctionsSP();
        // Registers the run under the random SP label with versions 7 and 2. The returned id must
        // also be stored in intID.
        int id = functions.InserirLxProcessoSP(sp, "sa", "", 7, 2, cs, "7.2", "maria");
        Assert.Equal(id, functions.intID);
        // Each script runs twice. The second CREATE VIEW and CREATE PROCEDURE must not fail,
        // because no failure item may be recorded afterwards.
        for (int i = 0; i < 2; i++)
        {
            functions.ExecSql(new FileInfo(Path.Combine(package, $"001-{view}.sql")), id, 1, cs, "7.2");
            functions.ExecSql(new FileInfo(Path.Combine(package, $"002-{proc}.sql")), id, 1, cs, "7.2");
            functions.ExecSql(new FileInfo(Path.Combine(package, $"004-{view}-Itens.sql")), id, 1, cs, "7.2");
        }
        functions.CopiarArquivo(new FileInfo(Path.Combine(package, "leiame.txt")), target, id, 2, cs, "7.2");

        Assert.Equal("novo", File.ReadAllText(Path.Combine(target, "Relatorios", "leiame.txt")));
        // Running the new procedure with the run id must return the SP label. This proves the
        // second script ran and the run row holds the label.
        Assert.Equal(sp, data.GetScalar(CommandType.Text, $"EXEC {proc} @Id = {id}", cs));
        Assert.Equal(1, data.GetDataTable(CommandType.Text, $"SELECT NAME FROM SYS.OBJECTS WHERE NAME = '{view}' AND TYPE = 'V'", cs).Rows.Count);
        // With no failure items recorded, the status update returns 1.
        Assert.Equal(1, functions.AtualizarStatusProcesso(cs, id));
        // The run just registered must be the one read back as the current version.
        Assert.Equal(sp, functions.BuscaVersaoAtualSPK(cs));
        Assert.Empty(Items(id));

        // A failing script and a copy into a missing folder must each throw and also leave an item
        // row.
        var script = Assert.ThrowsAny<Exception>(() => functions.ExecSql(new FileInfo(Path.Combine(package, "003-erro.sql")), id, 1, cs, "7.2"));
        Assert.Contains("Incorrect syntax", script.Message);
        var copy = Assert.ThrowsAny<Exception>(() => functions.CopiarArquivo(new FileInfo(Path.Combine(package, "leiame.txt")), Path.Combine(target, "Nada"), id, 2, cs, "7.2"));
        Assert.Contains("não encontrada", copy.Message);

        var items = Items(id);
        // Each item stores the bare file name as Transacao, Status 0 and the exception message
        // verbatim.
        Assert.Equal(new[] { "003-erro.sql", "leiame.txt" }, items.Select(r => r["Transacao"]));
        Assert.All(items, r => Assert.Equal(0, r["Status"]));
        Assert.Equal(new[] { script.Message, copy.Message }, items.Select(r => r["Mensagem"]));
        // Once failure items exist, the status update returns 0 and writes that 0 to the run row.
        Assert.Equal(0, functions.AtualizarStatusProcesso(cs, id));
        Assert.Equal(0, data.GetScalar(CommandType.Text, $"SELECT Status FROM LxProcessoSP WHERE Id = {id}", cs));
    }

    [Fact]
    public void AtualizarTabelaTransaoesRemovesSpkUnlessTheCleanValueExists()
    {
        string tag = Guid.NewGuid().ToString("N").Substring(0, 8).ToUpper();
        // Worked case for tag x: "SPK  xA " is cleaned to "xA". "xB  SPK" would clean to "xB",
        // which already exists, so it stays unchanged. "SPK xC" likewise stays, because "xC"
        // exists.
        foreach (var value in new[] { $"SPK  {tag}A ", $"{tag}B  SPK", $"{tag}B", $"{tag}C", $"SPK {tag}C" })
            data.GetNonQuery(CommandType.Text, "INSERT INTO TRANSACOES (CONTROL_SISTEMA) VALUES (@Valor)", new[] { new SqlParameter("@Valor", value) }, cs);

        new clsFunctionsSP().AtualizarTabelaTransaoes(cs);

        var values = data.GetTableList($"SELECT CONTROL_SISTEMA FROM TRANSACOES WHERE CONTROL_SISTEMA LIKE '%{tag}%' ORDER BY CONTROL_SISTEMA", cs).Select(r => r[0]);
        Assert.Equal(new[] { $"{tag}A", $"{tag}B", $"{tag}B  SPK", $"{tag}C", $"SPK {tag}C" }, values);
    }

    [Fact]
    public void DescriptorsAreReadFromTheirXml()
    {
        string folder = Settings.NewFolder(), file = Path.Combine(folder, "ServicePack.xml"), versions = Path.Combine(folder, "VersaoLiberada.xml");
        // All eight Versao fields are read back as text, so the month keeps its leading zero,
        // "05".
        File.WriteAllText(file, @"<ServicePack><Versao><SPCompleto>SPK 7.2.10</SPCompleto><VersaoSPCompleto>7.2.10.3</VersaoSPCompleto><SP>SPK10</SP>
            <VersaoSP>10</VersaoSP><VersaoSPMes>05</VersaoSPMes><VersaoSPAno>2024</VersaoSPAno><BuildSP>3</BuildSP><ParametroSP>-a</ParametroSP></Versao>
            <PastaDestino><Pasta>Bin</Pasta></PastaDestino></ServicePack>");
        File.WriteAllText(versions, "<Versoes><VersaoLiberada><Versao>72</Versao></VersaoLiberada><VersaoLiberada><Versao>73</Versao></VersaoLiberada></Versoes>");

        var sp = clsServicePack.GetServicePack(file).Single();
        Assert.Equal(new[] { "SPK 7.2.10", "7.2.10.3", "SPK10", "10", "05", "2024", "3", "-a" },
            new[] { sp.SPCompleto, sp.VersaoSPCompleto, sp.SP, sp.VersaoSP, sp.VersaoSPMes, sp.VersaoSPAno, sp.BuildSP, sp.ParametroSP });
        // Versao is parsed to int, giving 72 and 73 in file order.
        Assert.Equal(new[] { 72, 73 }, clsVersaoLiberada.GetVersaoLiberada(versions).Select(v => v.Versao));
        Assert.Equal("Bin", clsPastaDestino.GetPastaDestino(file).Single().Pasta);

        File.WriteAllText(file, "<ServicePack><Versao><SP>SPK10</SP></Versao><PastaDestino /></ServicePack>");
        Assert.Throws<NullReferenceException>(() => clsServicePack.GetServicePack(file).ToList());
        Assert.Throws<NullReferenceException>(() => clsPastaDestino.GetPastaDestino(file).ToList());
    }

    [Fact]
    public void LoggerWritesLevelsAppendsOrStartsOverAndCanBeSilenced()
    {
        string log = Path.Combine(Path.GetTempPath(), "FilesDel.log");
        // The logger without an argument starts FilesDel.log over, with a "created" line first.
        // Passing true appends, which is why three lines follow. The later Warning call starts
        // over again, leaving two lines.
        new clsLogger().Info("primeira");
        new clsLogger(true).Error("segunda");
        var lines = File.ReadAllLines(log);
        Assert.Equal(3, lines.Length);
        Assert.EndsWith("FilesDel.log is created.", lines[0]);
        // Each entry is a millisecond timestamp, then the level in brackets, then the text.
        Assert.Matches(@"^\d{4}-\d\d-\d\d \d\d:\d\d:\d\d\.\d{3} \[INFO\] primeira$", lines[1]);
        Assert.EndsWith("[ERROR] segunda", lines[2]);

        new clsLogger().Warning("nova");
        Assert.Equal(2, File.ReadAllLines(log).Length);

        // With GeraLog off, nothing is written, even in append mode.
        var silent = new clsLogger(true) { GeraLog = false };
        silent.Fatal("nada");
        Assert.Equal(2, File.ReadAllLines(log).Length);
    }
}
