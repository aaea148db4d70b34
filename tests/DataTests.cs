/*
 * Runs the data-access helper against a live SQL Server. It covers sign-in through the user object
 * and the connection-string builder. It also covers parameterised non-query, table, scalar,
 * data-set, list and reader calls, the database list, and detecting sessions open on a database.
 * Server, login, password and database names come from Settings. The query test creates its own
 * uniquely named table, so runs do not collide. The list and reader helpers must leave the
 * connection they were handed closed once rows are read or the reader is closed.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Threading;
using Beltaro.NewServicePack.Classes;
using NewUtil.Classes;
using Xunit;

public class DataTests
{
    /// <summary>
    /// xUnit builds a new class instance for every test, so each test gets its own helper object.
    /// </summary>
    readonly clsData data = new clsData();

    [Fact]
    public void GetUserSignsInAndItsConnectionStringOpens()
    {
        var user = new User();
        user.GetUser(Settings.DataSource, Settings.Login, Settings.Password, Settings.DataBase);

        Assert.True(user.IsAuthentication);
        Assert.Equal(Settings.DataBase, user.DataBase);
        // Under Mono the Administrators role is root's.
        Assert.Equal(Environment.UserName == "root", user.IsAdministrator());
        // The connection string that GetUser stored must open on the requested database. The name
        // is compared ignoring case.
        using (var connection = data.GetSqlConnection(user.ConnectionString))
        {
            connection.Open();
            Assert.Equal(Settings.DataBase, connection.Database, ignoreCase: true);
        }
    }

    [Fact]
    public void AWrongPasswordOrDatabaseIsRefused()
    {
        var user = new User();
        // A bad password must throw with the server's login-failed text. It must also leave the
        // user unauthenticated with an empty connection string, so nothing from the failed sign-in
        // is left for later calls.
        var ex = Assert.ThrowsAny<Exception>(() => user.GetUser(Settings.DataSource, Settings.Login, "errada", Settings.DataBase));

        Assert.Contains($"Login failed for user '{Settings.Login}'.", ex.Message);
        Assert.False(user.IsAuthentication);
        Assert.Equal("", user.ConnectionString);
        // An unknown database surfaces as a SqlException. The call that follows passes no database
        // name and must succeed, so that argument is optional.
        Assert.Contains("Cannot open database", Assert.Throws<SqlException>(() => data.ConnectionAuthentication(Settings.DataSource, Settings.Login, Settings.Password, "NAOEXISTE")).Message);
        data.ConnectionAuthentication(Settings.DataSource, Settings.Login, Settings.Password);
    }

    [Fact]
    public void QueriesWithParametersReadBackWhatWasInserted()
    {
        string cs = Settings.ConnectionString, table = Settings.NewName();
        data.GetNonQuery(CommandType.Text, $"CREATE TABLE {table} (Id INT IDENTITY(1,1) PRIMARY KEY, Nome VARCHAR(50), Valor INT, Quando DATETIME)", cs);
        var when = new DateTime(2024, 5, 6, 7, 8, 9);
        // Two rows, ("um", 1) and ("dois", 2), go in with the same timestamp. The identity column
        // numbers them Id 1 and Id 2.
        foreach (var (nome, valor) in new[] { ("um", 1), ("dois", 2) })
            data.GetNonQuery(CommandType.Text, $"INSERT INTO {table} (Nome, Valor, Quando) VALUES (@Nome, @Valor, @Quando)",
                new[] { new SqlParameter("@Nome", nome), new SqlParameter("@Valor", valor), new SqlParameter("@Quando", when) }, cs);

        // The filter value "DOIS" finds the row stored as "dois", so the query relies on a
        // case-insensitive collation. The single row must come back as 2, "dois", 2 and the exact
        // DateTime.
        var row = data.GetDataTable(CommandType.Text, $"SELECT Id, Nome, Valor, Quando FROM {table} WHERE Nome = @Nome", new[] { new SqlParameter("@Nome", "DOIS") }, cs).Rows.Cast<DataRow>().Single();
        Assert.Equal(new object[] { 2, "dois", 2, when }, row.ItemArray);
        // SUM over Valor 1 and 2 gives 3, returned as a boxed int.
        Assert.Equal(3, data.GetScalar(CommandType.Text, $"SELECT SUM(Valor) FROM {table}", cs));

        // One batch with two SELECTs yields two tables. The first lists names alphabetically, so
        // "dois" comes before "um". The second counts rows with Valor > 1, which gives 1.
        var set = data.GetDataSet(CommandType.Text, $"SELECT Nome FROM {table} ORDER BY Nome; SELECT COUNT(*) AS Total FROM {table} WHERE Valor > @Valor", new[] { new SqlParameter("@Valor", 1) }, cs);
        Assert.Equal(2, set.Tables.Count);
        Assert.Equal("dois", set.Tables[0].Rows[0]["Nome"]);
        Assert.Equal(1, set.Tables[1].Rows[0]["Total"]);

        Assert.Equal(new[] { "um", "dois" }, data.GetTableList($"SELECT Nome FROM {table} ORDER BY Id", cs).Select(r => r["Nome"]));
        // The connection is created but not opened. The list and reader helpers must open it
        // themselves and close it again.
        var connection = data.GetSqlConnection(cs);
        Assert.Equal(new[] { "um", "dois" }, data.GetReaderList($"SELECT Nome FROM {table} ORDER BY Id", connection).Select(r => r["Nome"]));
        Assert.Equal(ConnectionState.Closed, connection.State);
        var reader = data.GetSqlDataReader($"SELECT COUNT(*) FROM {table}", connection);
        Assert.True(reader.Read());
        Assert.Equal(2, reader.GetInt32(0));
        // Closing the reader must also close the connection that the helper opened.
        reader.Close();
        Assert.Equal(ConnectionState.Closed, connection.State);
        // A missing table raises the server's SqlException instead of giving an empty or null
        // result.
        Assert.Contains("Invalid object name", Assert.Throws<SqlException>(() => data.GetScalar(CommandType.Text, "SELECT * FROM NaoExiste", cs)).Message);
    }

    [Fact]
    public void GetDataBaseListHoldsTheDatabase()
    {
        // The first column of each returned record is read as a database name.
        var names = data.GetDataBaseList(Settings.DataSource, Settings.Login, Settings.Password).Select(r => r.GetString(0)).ToList();
        Assert.Contains(Settings.DataBase, names, StringComparer.OrdinalIgnoreCase);
        Assert.Contains("master", names, StringComparer.OrdinalIgnoreCase);
    }

    [Fact]
    public void CheckLoggedUserDataBaseSeesAnOpenSession()
    {
        // Pooling is off on both connections, so closing one ends the server session. A pooled
        // session would stay visible and the final assertion would fail.
        string cs = Settings.ConnectionString + ";Pooling=false";
        using (var other = new SqlConnection(data.GetConnectionString(Settings.DataSource, Settings.Login, Settings.Password, Settings.EmptyDataBase) + ";Pooling=false"))
        {
            other.Open();
            // The name is passed lower-cased, so the session check must match database names
            // regardless of case.
            Assert.True(data.CheckLoggedUserDataBase(Settings.EmptyDataBase.ToLower(), cs));
        }
        // The server sees the closed connection a moment after the client closes it.
        bool logged = true;
        // Polls at most 50 times, 100 ms apart (about five seconds), and stops at the first check
        // that sees no session. The sleep sits in the increment, so it runs after each check.
        for (int i = 0; i < 50 && logged; i++, Thread.Sleep(100))
            logged = data.CheckLoggedUserDataBase(Settings.EmptyDataBase, cs);
        Assert.False(logged);
    }
}
