-- Tables and procedure used by Beltaro.NewServicePack.Classes (clsFunctionsSP, NewUtil.Classes.clsData).
CREATE TABLE LxProcessoSP (
    Id                      INT IDENTITY(1,1) PRIMARY KEY,
    Data                    DATETIME,
    SP                      VARCHAR(200),
    Status                  INT,
    Usuario                 VARCHAR(30),
    CheckBox                VARCHAR(100),
    Versao                  INT,
    Build                   INT,
    VersaoERPQueExecutou    VARCHAR(10),
    UsuarioWindows          VARCHAR(30)
)
GO
CREATE TABLE LxProcessoSPItem (
    Id                      INT IDENTITY(1,1) PRIMARY KEY,
    IdLxProcessoSP          INT,
    Data                    DATETIME,
    Transacao               VARCHAR(800),
    IdLxTipoTransacao       INT,
    Status                  INT,
    Mensagem                VARCHAR(8000),
    VersaoERPQueExecutou    VARCHAR(10)
)
GO
-- Stands for the host database's own table of transactions.
CREATE TABLE TRANSACOES (
    CONTROL_SISTEMA         VARCHAR(200)
)
GO
-- The sessions open in a database; with @ProgramName only those of that program.
CREATE PROCEDURE LX_SHOWPROCESS
    @DBNAME         VARCHAR(128) = NULL,
    @ProgramName    VARCHAR(128) = NULL
AS
BEGIN
    SELECT  spid, DB_NAME(dbid) AS DBNAME, loginame, program_name
    FROM    sys.sysprocesses
    WHERE   (@DBNAME IS NULL OR DB_NAME(dbid) = @DBNAME)
    AND     (@ProgramName IS NULL OR program_name = @ProgramName)
END
GO
