using System;
using System.IO;
using NewUtil.Classes;

/// <summary>
/// Where the database tests find the SQL Server stand-in that test.sh starts, and fresh names
/// and folders for each test.
/// </summary>
static class Settings
{
    static string Get(string name, string value) => Environment.GetEnvironmentVariable(name) ?? value;

    public static readonly string DataSource = Get("SQL_DATASOURCE", "127.0.0.1,14330");
    public static readonly string Login = Get("SQL_LOGIN", "sa");
    public static readonly string Password = Get("SQL_PASSWORD", "Senha#123");
    public static readonly string DataBase = Get("SQL_DATABASE", "SERVICEPACK");
    // A second database that only the test of CheckLoggedUserDataBase connects to.
    public static readonly string EmptyDataBase = Get("SQL_EMPTY_DATABASE", "LXTESTE");

    public static string ConnectionString => new clsData().GetConnectionString(DataSource, Login, Password, DataBase);

    public static string NewName() => "T" + Guid.NewGuid().ToString("N");

    public static string NewFolder() => Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
}
