// A plain stand-in for SQL Server, not the real product. It speaks TDS on 127.0.0.1 to
// System.Data.SqlClient and keeps each database in an in-memory SQLite database.
// dotnet run --project stubs/SqlServer -- --port 14330 --login sa --password <pw>
//     --database SERVICEPACK --script Beltaro.NewServicePack.Classes/sql/ServicePack.sql [--database …]
// A --script runs, split on GO lines, in the --database given before it.
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

class Server
{
    readonly Dictionary<string, Database> dbs = new(StringComparer.OrdinalIgnoreCase);
    public string Login, Password;
    int spids = 50;

    public Database Find(string name) => dbs.TryGetValue(name, out var db) ? db : throw new SqlError(911, $"Database '{name}' does not exist. Make sure that the name is entered correctly.");

    public bool Exists(string name) => dbs.ContainsKey(name);

    public Database Create(string name)
    {
        var c = new SqliteConnection("Data Source=:memory:");
        c.Open();
        c.CreateCollation("CI", (a, b) => string.Compare(a.TrimEnd(), b.TrimEnd(), StringComparison.OrdinalIgnoreCase));
        // GETDATE gives text rather than a datetime value, and functions such as DATEADD and
        // DATEDIFF are not registered.
        c.CreateFunction("GETDATE", () => DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture));
        // Only the two-argument CHARINDEX is registered, so the form with a start position fails.
        c.CreateFunction("CHARINDEX", (string find, string text) => text == null || find == null ? (long?)null : text.IndexOf(find, StringComparison.OrdinalIgnoreCase) + 1);
        c.CreateFunction("DB_NAME", (long id) => dbs.Values.FirstOrDefault(d => d.Id == id)?.Name);
        // The count is read before the new entry is stored, so master gets id 1 and later
        // databases get 2, 3 and so on, where SQL Server numbers user databases from 5.
        var db = dbs[name] = new Database { Name = name, Id = dbs.Count + 1, Conn = c };
        Run(db, @"CREATE TABLE sys_schemas (schema_id INTEGER, name TEXT COLLATE CI);
            INSERT INTO sys_schemas VALUES (1, 'dbo'), (4, 'sys');
            CREATE TABLE sys_objects (name TEXT COLLATE CI, object_id INTEGER PRIMARY KEY AUTOINCREMENT, schema_id INTEGER, type TEXT, create_date DATETIME);
            CREATE TABLE sys_databases (name TEXT COLLATE CI, database_id INTEGER);
            CREATE TABLE sys_sysprocesses (spid INTEGER, dbid INTEGER, loginame TEXT COLLATE CI, program_name TEXT COLLATE CI);");
        foreach (var d in dbs.Values)
        {
            Run(d, "DELETE FROM sys_databases");
            foreach (var x in dbs.Values) Run(d, "INSERT INTO sys_databases VALUES ($n, $id)", ("$n", x.Name), ("$id", x.Id));
        }
        return db;
    }

    static void Run(Database db, string sql, params (string, object)[] args)
    {
        var c = db.Conn.CreateCommand();
        c.CommandText = sql;
        foreach (var (n, v) in args) c.Parameters.AddWithValue(n, v);
        c.ExecuteNonQuery();
    }

    // sys.sysprocesses has a row per open connection, in every database.
    public int Connect(Database db, string login, string program)
    {
        lock (this)
        {
            int spid = ++spids;
            foreach (var d in dbs.Values) Run(d, "INSERT INTO sys_sysprocesses VALUES ($s, $d, $l, $p)", ("$s", spid), ("$d", db.Id), ("$l", login), ("$p", program));
            return spid;
        }
    }

    public void Disconnect(int spid)
    {
        lock (this)
            foreach (var d in dbs.Values) Run(d, "DELETE FROM sys_sysprocesses WHERE spid = $s", ("$s", spid));
    }

    static void Main(string[] args)
    {
        var server = new Server();
        int port = 14330;
        Session setup = null;
        var master = server.Create("master");
        new Session(server, master).Run("CREATE PROCEDURE sp_MShasdbaccess AS SELECT name AS dbname FROM sys.databases ORDER BY name", new(), false);
        for (int i = 0; i + 1 < args.Length; i += 2)
        {
            switch (args[i])
            {
                case "--port": port = int.Parse(args[i + 1]); break;
                case "--login": server.Login = args[i + 1]; break;
                case "--password": server.Password = args[i + 1]; break;
                case "--database": setup = new Session(server, server.Create(args[i + 1])); break;
                case "--script":
                    foreach (var batch in Regex.Split(File.ReadAllText(args[i + 1]), @"^\s*GO\s*$", RegexOptions.Multiline | RegexOptions.IgnoreCase))
                    {
                        if (string.IsNullOrWhiteSpace(batch)) continue;
                        setup.Out = new Tds();
                        setup.Run(batch, new(), false);
                        if (setup.Out.ErrorText != null) { Console.Error.WriteLine(args[i + 1] + ": " + setup.Out.ErrorText); Environment.Exit(1); }
                    }
                    break;
            }
        }
        var listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        Console.WriteLine($"SQL Server stand-in listening on 127.0.0.1:{port}");
        while (true)
        {
            var client = listener.AcceptTcpClient();
            new Thread(() =>
            {
                try { new Client(server, client.GetStream()).Serve(); }
                catch (IOException) { }
                catch (Exception e) { Console.Error.WriteLine(e); }
                finally { client.Close(); }
            }).Start();
        }
    }
}

// The token stream of one response.
class Tds
{
    readonly MemoryStream m = new();
    public readonly BinaryWriter W;
    int lastDone = -1;
    byte lastKind;
    public int LastRowCount;
    public string ErrorText;
    public static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };

    public Tds() { W = new BinaryWriter(m); }

    public void BVarChar(string s) { W.Write((byte)s.Length); W.Write(Encoding.Unicode.GetBytes(s)); }

    public void Done(byte kind, ushort status, ushort command, long count)
    {
        lastDone = (int)m.Position;
        lastKind = kind;
        W.Write(kind); W.Write((ushort)(status | 1)); W.Write(command); W.Write(count);
    }

    public void ReturnStatus() { W.Write((byte)0x79); W.Write(0); Done(0xFE, 0, 0, 0); }

    public void Error(int number, string message, byte severity = 16)
    {
        ErrorText ??= message;
        W.Write((byte)0xAA);
        W.Write((ushort)(4 + 1 + 1 + 2 + message.Length * 2 + 1 + 2 * 6 + 1 + 4));
        W.Write(number); W.Write((byte)1); W.Write(severity);
        W.Write((ushort)message.Length); W.Write(Encoding.Unicode.GetBytes(message));
        BVarChar("LOCAL\\"); W.Write((byte)0); W.Write(1);
    }

    public void EnvChange(byte type, string value, string old)
    {
        W.Write((byte)0xE3); W.Write((ushort)(3 + 2 * (value.Length + old.Length)));
        W.Write(type); BVarChar(value); BVarChar(old);
    }

    // The last DONE of a response has no MORE bit; a batch ends on a DONE, an RPC on a DONEPROC.
    public byte[] Finish(bool rpc)
    {
        if (rpc) ReturnStatus();
        else if (lastKind != 0xFD) Done(0xFD, 0, 0, 0);
        var data = m.ToArray();
        data[lastDone + 1] &= 0xFE;
        return data;
    }

    // Columns are int, bigint, float, datetime or nvarchar(max), chosen from the declared type and
    // the values that SQLite holds.
    public void Rows(SqliteDataReader r)
    {
        int n = r.FieldCount;
        var declared = Enumerable.Range(0, n).Select(i => { try { return r.GetDataTypeName(i).ToUpperInvariant(); } catch (Exception) { return ""; } }).ToArray();
        var rows = new List<object[]>();
        while (r.Read()) { var row = new object[n]; r.GetValues(row); rows.Add(row); }
        var types = new char[n];
        W.Write((byte)0x81); W.Write((ushort)n);
        for (int i = 0; i < n; i++)
        {
            var values = rows.Select(x => x[i]).Where(v => v is not DBNull).ToList();
            // Only int, bigint, float, datetime and nvarchar(max) columns go out. A BIT or DECIMAL
            // column arrives as int or float, so SqlDataReader.GetBoolean or GetDecimal on it
            // throws InvalidCastException, which it would not against SQL Server.
            types[i] = declared[i].Contains("DATE") ? 'D'
                : values.Count == 0 ? (declared[i].Contains("INT") ? 'I' : declared[i].Contains("FLOA") ? 'F' : 'S')
                : values.All(v => v is long l && l == (int)l) ? 'I' : values.All(v => v is long) ? 'L'
                : values.All(v => v is long or double) ? 'F' : 'S';
            W.Write(0); W.Write((ushort)1);
            switch (types[i])
            {
                case 'I': W.Write((byte)0x26); W.Write((byte)4); break;
                case 'L': W.Write((byte)0x26); W.Write((byte)8); break;
                case 'F': W.Write((byte)0x6D); W.Write((byte)8); break;
                case 'D': W.Write((byte)0x6F); W.Write((byte)8); break;
                default: W.Write((byte)0xE7); W.Write((ushort)0xFFFF); W.Write(Collation); break;
            }
            string name = r.GetName(i);
            BVarChar(name.Length > 128 ? name[..128] : name);
        }
        foreach (var row in rows)
        {
            W.Write((byte)0xD1);
            for (int i = 0; i < n; i++)
            {
                var v = row[i];
                if (v is DBNull) { if (types[i] == 'S') W.Write(ulong.MaxValue); else W.Write((byte)0); continue; }
                switch (types[i])
                {
                    case 'I': W.Write((byte)4); W.Write(Convert.ToInt32(v)); break;
                    case 'L': W.Write((byte)8); W.Write(Convert.ToInt64(v)); break;
                    case 'F': W.Write((byte)8); W.Write(Convert.ToDouble(v)); break;
                    case 'D':
                        var d = Convert.ToDateTime(v, CultureInfo.InvariantCulture);
                        W.Write((byte)8); W.Write((d.Date - new DateTime(1900, 1, 1)).Days); W.Write((uint)Math.Round(d.TimeOfDay.TotalMilliseconds * 0.3));
                        break;
                    default:
                        var b = Encoding.Unicode.GetBytes(Convert.ToString(v, CultureInfo.InvariantCulture));
                        W.Write((ulong)b.Length);
                        if (b.Length > 0) { W.Write(b.Length); W.Write(b); }
                        W.Write(0);
                        break;
                }
            }
        }
        LastRowCount = rows.Count;
    }
}

// One client connection: PRELOGIN, LOGIN7, then SQL batches and sp_executesql calls.
class Client
{
    readonly Server server;
    readonly Stream s;
    int packetSize = 4096;

    public Client(Server server, Stream s) { this.server = server; this.s = s; }

    byte[] ReadN(int n)
    {
        var b = new byte[n];
        for (int o = 0; o < n;) { int k = s.Read(b, o, n - o); if (k == 0) throw new IOException(); o += k; }
        return b;
    }

    (byte type, byte[] data) Read()
    {
        var ms = new MemoryStream();
        while (true)
        {
            var h = ReadN(8);
            ms.Write(ReadN((h[2] << 8 | h[3]) - 8));
            if ((h[1] & 1) != 0) return (h[0], ms.ToArray());
        }
    }

    void Send(byte[] data)
    {
        for (int off = 0, id = 1; ; id++)
        {
            int n = Math.Min(packetSize - 8, data.Length - off);
            bool last = off + n >= data.Length;
            s.Write(new byte[] { 4, (byte)(last ? 1 : 0), (byte)((n + 8) >> 8), (byte)(n + 8), 0, 0, (byte)id, 0 });
            s.Write(data, off, n);
            off += n;
            if (last) break;
        }
    }

    public void Serve()
    {
        Read();
        // PRELOGIN: VERSION, then ENCRYPTION = not supported, so no TLS follows.
        Send(new byte[] { 0, 0, 11, 0, 6, 1, 0, 17, 0, 1, 0xFF, 16, 0, 0, 0, 0, 0, 2 });
        var (_, d) = Read();
        string Text(int at) => Encoding.Unicode.GetString(d, BitConverter.ToUInt16(d, at), BitConverter.ToUInt16(d, at + 2) * 2);
        packetSize = Math.Clamp(BitConverter.ToInt32(d, 8), 512, 32767);
        string login = Text(40), program = Text(48), database = Text(68);
        var pw = new byte[BitConverter.ToUInt16(d, 46) * 2];
        for (int i = 0; i < pw.Length; i++) { int b = d[BitConverter.ToUInt16(d, 44) + i] ^ 0xA5; pw[i] = (byte)((b << 4 | b >> 4) & 0xFF); }
        if (database == "") database = "master";
        var t = new Tds();
        if (login != server.Login || Encoding.Unicode.GetString(pw) != server.Password)
            t.Error(18456, $"Login failed for user '{login}'.", 14);
        else if (!server.Exists(database))
            t.Error(4060, $"Cannot open database \"{database}\" requested by the login. The login failed.", 11);
        if (t.ErrorText != null) { t.Done(0xFD, 2, 0, 0); Send(t.Finish(false)); return; }
        var session = new Session(server, server.Find(database));
        t.EnvChange(1, session.Db.Name, "master");
        t.W.Write((byte)0xE3); t.W.Write((ushort)8); t.W.Write((byte)7); t.W.Write((byte)5); t.W.Write(Tds.Collation); t.W.Write((byte)0);
        t.EnvChange(4, packetSize.ToString(), "4096");
        t.W.Write((byte)0xAD); t.W.Write((ushort)(1 + 4 + 1 + 2 * 10 + 4)); t.W.Write((byte)1);
        t.W.Write(new[] { d[7], d[6], d[5], d[4] }); t.BVarChar("SQL Server"); t.W.Write(new byte[] { 16, 0, 0, 0 });
        t.Done(0xFD, 0, 0, 0);
        Send(t.Finish(false));
        session.Spid = server.Connect(session.Db, login, program);
        try
        {
            while (true)
            {
                var (type, data) = Read();
                session.Out = new Tds();
                int headers = BitConverter.ToInt32(data, 0);
                if (type == 1)
                    session.Run(Encoding.Unicode.GetString(data, headers, data.Length - headers), new(), false);
                else if (type == 3)
                    session.Run(data, headers);
                else
                    session.Out.Done(0xFD, type == 6 ? (ushort)0x20 : (ushort)0, 0, 0);
                Send(session.Out.Finish(type == 3));
            }
        }
        finally { server.Disconnect(session.Spid); }
    }

    public static List<(string name, object value)> Rpc(byte[] d, int p)
    {
        int nameLength = BitConverter.ToUInt16(d, p);
        // The procedure name is skipped unread, so an RPC to any procedure, not just
        // sp_executesql, runs as sp_executesql with its first parameter taken as the statement
        // text.
        p += nameLength == 0xFFFF ? 4 : 2 + nameLength * 2;
        p += 2;
        var args = new List<(string, object)>();
        while (p < d.Length)
        {
            string name = Encoding.Unicode.GetString(d, p + 1, d[p] * 2);
            p += 1 + d[p] * 2 + 1;
            byte type = d[p++];
            object value;
            // Only int, bit, float, datetime and the char and varchar kinds are read. A decimal,
            // date, uniqueidentifier or binary parameter fails with 8016, where SQL Server accepts
            // it.
            if (type is 0x26 or 0x68 or 0x6D or 0x6F)
            {
                int n = d[p + 1];
                p += 2;
                value = n == 0 ? null : type switch
                {
                    0x26 => (object)(n switch { 1 => d[p], 2 => BitConverter.ToInt16(d, p), 4 => BitConverter.ToInt32(d, p), _ => BitConverter.ToInt64(d, p) }),
                    0x68 => d[p] != 0 ? 1L : 0L,
                    0x6D => n == 4 ? BitConverter.ToSingle(d, p) : BitConverter.ToDouble(d, p),
                    _ => n == 4 ? new DateTime(1900, 1, 1).AddDays(BitConverter.ToUInt16(d, p)).AddMinutes(BitConverter.ToUInt16(d, p + 2))
                        : new DateTime(1900, 1, 1).AddDays(BitConverter.ToInt32(d, p)).AddMilliseconds(Math.Round(BitConverter.ToUInt32(d, p + 4) / 0.3))
                };
                p += n;
            }
            else if (type is 0xA7 or 0xAF or 0xE7 or 0xEF)
            {
                int max = BitConverter.ToUInt16(d, p);
                p += 7;
                var bytes = new MemoryStream();
                bool isNull;
                if (max == 0xFFFF)
                {
                    isNull = BitConverter.ToUInt64(d, p) == ulong.MaxValue;
                    p += 8;
                    for (int n; !isNull && (n = BitConverter.ToInt32(d, p)) > 0; p += n) { p += 4; bytes.Write(d, p, n); }
                    if (!isNull) p += 4;
                }
                else
                {
                    int n = BitConverter.ToUInt16(d, p);
                    isNull = n == 0xFFFF;
                    p += 2;
                    if (!isNull) { bytes.Write(d, p, n); p += n; }
                }
                value = isNull ? null : (type is 0xE7 or 0xEF ? Encoding.Unicode : Encoding.Latin1).GetString(bytes.ToArray());
            }
            else
                throw new SqlError(8016, $"The parameter type 0x{type:X2} of {name} is not supported by this stand-in.");
            args.Add((name, value));
        }
        return args;
    }
}
