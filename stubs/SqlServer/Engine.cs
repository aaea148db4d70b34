// A plain stand-in for SQL Server, not the real product: it runs the T-SQL that the project sends,
// parsed by ScriptDom, on in-memory SQLite databases. Control flow, variables, cursors, procedures
// and the catalog (sys.objects) are run here; every row comes from SQLite.
using System.Globalization;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;
using Microsoft.SqlServer.TransactSql.ScriptDom;

class SqlError : Exception
{
    public readonly int Number;
    public SqlError(int number, string message) : base(message) { Number = number; }
}

class Database
{
    public string Name;
    public int Id;
    public SqliteConnection Conn;
    public readonly Dictionary<string, CreateProcedureStatement> Procs = new(StringComparer.OrdinalIgnoreCase);
}

// Turns a T-SQL fragment into SQLite's dialect token by token: [names], N'text', @variables,
// dbo. and sys. prefixes, TOP, UPDATE alias FROM, and case-insensitive comparisons.
class Sql : TSqlFragmentVisitor
{
    readonly string[] t;
    readonly int first;
    readonly HashSet<string> vars;
    readonly HashSet<TSqlFragment> union = new();

    Sql(TSqlFragment x, HashSet<string> vars)
    {
        first = x.FirstTokenIndex;
        this.vars = vars;
        t = new string[x.LastTokenIndex - first + 1];
        for (int i = 0; i < t.Length; i++)
        {
            var k = x.ScriptTokenStream[first + i];
            t[i] = k.TokenType switch
            {
                TSqlTokenType.SingleLineComment or TSqlTokenType.MultilineComment or TSqlTokenType.Semicolon => " ",
                TSqlTokenType.QuotedIdentifier when k.Text[0] == '[' => "\"" + k.Text[1..^1].Replace("]]", "]") + "\"",
                TSqlTokenType.UnicodeStringLiteral => k.Text[1..],
                TSqlTokenType.Variable => Var(k.Text),
                _ => k.Text
            };
        }
        x.Accept(this);
    }

    public static string Of(TSqlFragment x, HashSet<string> vars) => string.Concat(new Sql(x, vars).t);

    public static string Of(TSqlFragment x, out HashSet<string> vars) => Of(x, vars = new HashSet<string>());

    // @x becomes @X and @@IDENTITY becomes @_IDENTITY, both bound as SQLite parameters.
    string Var(string name)
    {
        name = name.StartsWith("@@") ? "@_" + name[2..].ToUpperInvariant() : name.ToUpperInvariant();
        vars.Add(name);
        return name;
    }

    void Set(int i, string s) => t[i - first] = s;
    void Append(int i, string s) => t[i - first] += s;
    void Clear(TSqlFragment x) { for (int i = x.FirstTokenIndex; i <= x.LastTokenIndex; i++) Set(i, ""); }

    public override void Visit(SchemaObjectName n)
    {
        if (n.SchemaIdentifier == null) return;
        for (int i = n.FirstTokenIndex; i < n.BaseIdentifier.FirstTokenIndex; i++) Set(i, "");
        if (n.SchemaIdentifier.Value.Equals("sys", StringComparison.OrdinalIgnoreCase))
            Set(n.BaseIdentifier.FirstTokenIndex, "sys_" + n.BaseIdentifier.Value);
    }

    public override void Visit(BinaryQueryExpression b) { union.Add(b.FirstQueryExpression); union.Add(b.SecondQueryExpression); }

    public override void Visit(QueryParenthesisExpression p) { if (union.Contains(p)) union.Add(p.QueryExpression); }

    // TOP n becomes LIMIT n; a branch of a UNION is wrapped so its LIMIT stays its own.
    public override void Visit(QuerySpecification q)
    {
        if (q.TopRowFilter == null) return;
        // TOP 10 PERCENT becomes LIMIT 10, a row count, where SQL Server returns ten percent of
        // the rows, and WITH TIES is dropped as well.
        string n = Of(q.TopRowFilter.Expression, vars);
        Clear(q.TopRowFilter);
        if (union.Contains(q))
        {
            Set(q.FirstTokenIndex, "SELECT * FROM (" + t[q.FirstTokenIndex - first]);
            Append(q.LastTokenIndex, " LIMIT " + n + ")");
        }
        else
            Append(q.LastTokenIndex, " LIMIT " + n);
    }

    // UPDATE A SET A.X = … FROM T AS A becomes UPDATE T AS A SET X = ….
    public override void Visit(UpdateSpecification u)
    {
        if (u.FromClause?.TableReferences.Count == 1 && u.Target is NamedTableReference target
            && u.FromClause.TableReferences[0] is NamedTableReference source && source.Alias != null
            && source.Alias.Value.Equals(target.SchemaObject.BaseIdentifier.Value, StringComparison.OrdinalIgnoreCase))
        {
            Clear(target);
            Set(target.FirstTokenIndex, Of(source.SchemaObject, vars) + " AS " + source.Alias.Value);
            Clear(u.FromClause);
            foreach (var clause in u.SetClauses.OfType<AssignmentSetClause>())
                for (int i = clause.Column.FirstTokenIndex; i < clause.Column.MultiPartIdentifier.Identifiers[^1].FirstTokenIndex; i++) Set(i, "");
        }
    }

    // SQL Server's default collation ignores case and trailing spaces.
    public override void Visit(BooleanComparisonExpression b) => Append(b.SecondExpression.LastTokenIndex, " COLLATE CI");
}

// One connection's state, and the statements it runs.
class Session
{
    public readonly Server Server;
    public Database Db;
    public Tds Out = new();
    public int Spid;
    object identity;
    long fetchStatus = -1;
    int depth;
    readonly Dictionary<string, (SelectStatement select, List<object[]> rows, int next)> cursors = new(StringComparer.OrdinalIgnoreCase);

    public Session(Server server, Database db) { Server = server; Db = db; }

    // Statements inside a procedure or sp_executesql end on DONEINPROC, others on DONE.
    byte DoneToken => depth > 0 ? (byte)0xFF : (byte)0xFD;

    // Runs a batch; an error ends it with SQL Server's number and wording.
    public void Run(string text, Dictionary<string, object> vars, bool rpc)
    {
        lock (Server)
        {
            depth = rpc ? 1 : 0;
            try
            {
                var script = (TSqlScript)new TSql160Parser(true).Parse(new StringReader(text), out var errors);
                // Every parse error is reported as number 102 with ScriptDom's wording, where SQL
                // Server uses other numbers, such as 156, for some syntax errors.
                if (errors.Count > 0) throw new SqlError(102, errors[0].Message);
                foreach (var batch in script.Batches)
                    foreach (var statement in batch.Statements) Exec(statement, vars);
            }
            catch (Exception e)
            {
                // Any error ends the whole batch here, while for many errors, such as a duplicate
                // key, SQL Server ends only that statement and runs the rest. A SQLite message
                // that Translate does not recognise comes back as number 50000 with SQLite's text.
                var (n, m) = e is SqlError se ? (se.Number, se.Message) : Translate(e.Message);
                Out.Error(n, m);
                Out.Done(0xFD, 2, 0, 0);
            }
        }
    }

    // An RPC is sp_executesql: the statement, the declarations, then the parameters by name.
    public void Run(byte[] data, int at)
    {
        try
        {
            var args = Client.Rpc(data, at);
            Run((string)args[0].value, args.Skip(2).ToDictionary(a => a.name.ToUpperInvariant(), a => a.value), true);
        }
        catch (SqlError e) { Out.Error(e.Number, e.Message); }
    }

    static (int, string) Translate(string message)
    {
        var m = Regex.Match(message, @"no such (table|column): (?:\w+\.)?(\w+)|(?:table|view) ""?(\w+)""? already exists");
        if (m.Groups[1].Value == "table") return (208, $"Invalid object name '{m.Groups[2].Value}'.");
        if (m.Groups[1].Value == "column") return (207, $"Invalid column name '{m.Groups[2].Value}'.");
        if (m.Groups[3].Success) return (2714, $"There is already an object named '{m.Groups[3].Value}' in the database.");
        return (50000, message);
    }

    void Exec(TSqlStatement s, Dictionary<string, object> vars)
    {
        switch (s)
        {
            case BeginEndBlockStatement b:
                Exec(b.StatementList, vars);
                break;
            case IfStatement i:
                if (Cond(i.Predicate, vars)) Exec(i.ThenStatement, vars);
                else if (i.ElseStatement != null) Exec(i.ElseStatement, vars);
                break;
            case WhileStatement w:
                while (Cond(w.Predicate, vars)) Exec(w.Statement, vars);
                break;
            case DeclareVariableStatement d:
                foreach (var v in d.Declarations)
                    vars[v.VariableName.Value.ToUpperInvariant()] = v.Value == null ? null : Eval(v.Value, vars);
                break;
            case SetVariableStatement sv:
                vars[sv.Variable.Name.ToUpperInvariant()] = Eval(sv.Expression, vars);
                break;
            case DeclareCursorStatement dc:
                cursors[dc.Name.Value] = (dc.CursorDefinition.Select, null, 0);
                break;
            case OpenCursorStatement oc:
                {
                    var c = Cursor(oc.Cursor);
                    using var r = Command(c.select, vars).ExecuteReader();
                    var rows = new List<object[]>();
                    while (r.Read()) { var row = new object[r.FieldCount]; r.GetValues(row); rows.Add(row); }
                    cursors[oc.Cursor.Name.Value] = (c.select, rows, 0);
                    break;
                }
            case FetchCursorStatement fc:
                {
                    var c = Cursor(fc.Cursor);
                    // The fetch direction is never read, so FETCH PRIOR, FIRST or ABSOLUTE all act
                    // as FETCH NEXT in this stub.
                    fetchStatus = c.next < c.rows.Count ? 0 : -1;
                    if (fetchStatus == 0)
                    {
                        for (int i = 0; i < fc.IntoVariables.Count; i++)
                            vars[fc.IntoVariables[i].Name.ToUpperInvariant()] = c.rows[c.next][i] is DBNull ? null : c.rows[c.next][i];
                        cursors[fc.Cursor.Name.Value] = (c.select, c.rows, c.next + 1);
                    }
                    break;
                }
            // CLOSE does nothing, so a closed cursor can still be fetched from, where SQL Server
            // reports that the cursor is not open.
            case CloseCursorStatement:
                break;
            case DeallocateCursorStatement dl:
                cursors.Remove(dl.Cursor.Name.Value);
                break;
            case ExecuteStatement e:
                Call(e, vars);
                break;
            case CreateTableStatement ct:
                Create(ct.SchemaObjectName, "U ", n => NonQuery($"CREATE TABLE \"{n}\" ({string.Join(", ", Columns(ct.Definition))})", vars));
                break;
            case CreateViewStatement cv:
                Create(cv.SchemaObjectName, "V ", n => NonQuery($"CREATE VIEW \"{n}\" AS " + Sql.Of(cv.SelectStatement, new()), vars));
                break;
            case CreateProcedureStatement cp:
                Create(cp.ProcedureReference.Name, "P ", n => Db.Procs[n] = cp);
                break;
            case CreateFunctionStatement cf:
                // A function or trigger is only recorded in sys_objects and its body never runs,
                // so a trigger never fires and the function cannot be called.
                Create(cf.Name, "FN", null);
                break;
            case CreateTriggerStatement tr:
                Create(tr.Name, "TR", null);
                break;
            case DropObjectsStatement drop:
                Drop(drop);
                break;
            case SelectStatement sel:
                {
                    using var r = Command(sel, vars).ExecuteReader();
                    Out.Rows(r);
                    Out.Done(DoneToken, 0x10, 0xC1, Out.LastRowCount);
                    break;
                }
            case InsertStatement or UpdateStatement or DeleteStatement:
                {
                    int n = Command(s, vars).ExecuteNonQuery();
                    // last_insert_rowid gives a value after an insert into any table, so
                    // @@IDENTITY is set even for a table without an identity column, where SQL
                    // Server gives NULL.
                    if (s is InsertStatement && n > 0) identity = Scalar("SELECT last_insert_rowid()", new(), vars);
                    Out.Done(DoneToken, 0x10, 0, n);
                    break;
                }
            // PRINT sends no message to the client, unlike SQL Server, and SET options have no
            // effect.
            case SetOnOffStatement or PrintStatement:
                break;
            default:
                // BEGIN TRANSACTION, RETURN, RAISERROR, TRY blocks and ALTER statements all land
                // here and fail with 40000, though SQL Server runs them.
                throw new SqlError(40000, $"The statement {s.GetType().Name} is not supported by this stand-in.");
        }
    }

    (SelectStatement select, List<object[]> rows, int next) Cursor(CursorId id) =>
        cursors.TryGetValue(id.Name.Value, out var c) ? c : throw new SqlError(16916, $"A cursor with the name '{id.Name.Value}' does not exist.");

    // A procedure runs with its own variables; its defaults fill the arguments not given.
    void Call(ExecuteStatement e, Dictionary<string, object> vars)
    {
        var call = (ExecutableProcedureReference)e.ExecuteSpecification.ExecutableEntity;
        var name = call.ProcedureReference.ProcedureReference.Name;
        var db = name.DatabaseIdentifier == null ? Db : Server.Find(name.DatabaseIdentifier.Value);
        string proc = name.BaseIdentifier.Value;
        if (!db.Procs.TryGetValue(proc, out var p) && !(proc.StartsWith("sp_", StringComparison.OrdinalIgnoreCase) && Server.Find("master").Procs.TryGetValue(proc, out p)))
            throw new SqlError(2812, $"Could not find stored procedure '{proc}'.");
        var args = new Dictionary<string, object>();
        for (int i = 0; i < call.Parameters.Count; i++)
        {
            var a = call.Parameters[i];
            string pn = (a.Variable?.Name ?? (i < p.Parameters.Count ? p.Parameters[i].VariableName.Value : "")).ToUpperInvariant();
            if (!p.Parameters.Any(x => x.VariableName.Value.Equals(pn, StringComparison.OrdinalIgnoreCase)))
                throw new SqlError(8145, $"{pn} is not a parameter for procedure {proc}.");
            args[pn] = Eval(a.ParameterValue, vars);
        }
        foreach (var pp in p.Parameters)
        {
            string pn = pp.VariableName.Value.ToUpperInvariant();
            if (args.ContainsKey(pn)) continue;
            if (pp.Value == null) throw new SqlError(201, $"Procedure or function '{proc}' expects parameter '{pp.VariableName.Value}', which was not supplied.");
            args[pn] = Eval(pp.Value, args);
        }
        var caller = Db;
        Db = db;
        depth++;
        try { Exec(p.StatementList, args); }
        finally { Db = caller; depth--; }
        // The return status sent is always 0.
        Out.ReturnStatus();
    }

    void Exec(StatementList list, Dictionary<string, object> vars)
    {
        foreach (var x in list.Statements) Exec(x, vars);
    }

    static IEnumerable<string> Columns(TableDefinition d)
    {
        foreach (var c in d.ColumnDefinitions)
        {
            string type = c.DataType?.Name.BaseIdentifier.Value.ToUpperInvariant() ?? "";
            // Only NOT NULL, PRIMARY KEY and UNIQUE carry over, while DEFAULT, CHECK and FOREIGN
            // KEY are dropped. A column left out of an insert therefore gets NULL instead of its
            // default (an error if it is NOT NULL), and varchar lengths are never enforced.
            string s = "\"" + c.ColumnIdentifier.Value + "\" " + (c.IdentityOptions != null ? "INTEGER PRIMARY KEY AUTOINCREMENT"
                : type.Contains("INT") || type == "BIT" ? "INTEGER" : type.Contains("DATE") ? "DATETIME"
                : type is "FLOAT" or "REAL" or "DECIMAL" or "NUMERIC" or "MONEY" ? "FLOAT" : "TEXT COLLATE CI");
            foreach (var k in c.Constraints)
                if (k is NullableConstraintDefinition { Nullable: false }) s += " NOT NULL";
                else if (k is UniqueConstraintDefinition u && c.IdentityOptions == null) s += u.IsPrimaryKey ? " PRIMARY KEY" : " UNIQUE";
            yield return s;
        }
        foreach (var u in d.TableConstraints.OfType<UniqueConstraintDefinition>())
            yield return (u.IsPrimaryKey ? "PRIMARY KEY (" : "UNIQUE (") + string.Join(", ", u.Columns.Select(x => "\"" + x.Column.MultiPartIdentifier.Identifiers[^1].Value + "\"")) + ")";
    }

    string ObjectType(string name) => Scalar("SELECT type FROM sys_objects WHERE name = @N", new() { "@N" }, new() { ["@N"] = name }) as string;

    void Create(SchemaObjectName name, string type, Action<string> make)
    {
        string n = name.BaseIdentifier.Value;
        if (ObjectType(n) != null) throw new SqlError(2714, $"There is already an object named '{n}' in the database.");
        make?.Invoke(n);
        Scalar("INSERT INTO sys_objects (name, schema_id, type, create_date) VALUES (@N, 1, @T, GETDATE())", new() { "@N", "@T" }, new() { ["@N"] = n, ["@T"] = type });
    }

    void Drop(DropObjectsStatement drop)
    {
        var (kind, type) = drop switch
        {
            DropTableStatement => ("table", "U "),
            DropViewStatement => ("view", "V "),
            DropProcedureStatement => ("procedure", "P "),
            DropFunctionStatement => ("function", "FN"),
            DropTriggerStatement => ("trigger", "TR"),
            _ => throw new SqlError(40000, $"The statement {drop.GetType().Name} is not supported by this stand-in.")
        };
        foreach (var o in drop.Objects)
        {
            string n = o.BaseIdentifier.Value;
            if (ObjectType(n) != type)
            {
                if (drop.IsIfExists) continue;
                throw new SqlError(3701, $"Cannot drop the {kind} '{n}', because it does not exist or you do not have permission.");
            }
            if (type is "U " or "V ") NonQuery($"DROP {kind.ToUpperInvariant()} \"{n}\"", new());
            Db.Procs.Remove(n);
            Scalar("DELETE FROM sys_objects WHERE name = @N", new() { "@N" }, new() { ["@N"] = n });
        }
    }

    object Eval(ScalarExpression e, Dictionary<string, object> vars) => Scalar("SELECT " + Sql.Of(e, out var used), used, vars);

    // ScriptDom leaves the EXISTS keyword out of an EXISTS predicate's own tokens.
    bool Cond(BooleanExpression b, Dictionary<string, object> vars) =>
        Convert.ToInt64(Scalar("SELECT CASE WHEN " + (b is ExistsPredicate && b.ScriptTokenStream[b.FirstTokenIndex].TokenType != TSqlTokenType.Exists ? "EXISTS " : "")
            + Sql.Of(b, out var used) + " THEN 1 ELSE 0 END", used, vars)) == 1;

    SqliteCommand Command(TSqlFragment f, Dictionary<string, object> vars) => Command(Sql.Of(f, out var used), used, vars);

    // The variables that the statement names are bound as parameters: @@ ones from the session.
    SqliteCommand Command(string sql, HashSet<string> used, Dictionary<string, object> vars)
    {
        var c = Db.Conn.CreateCommand();
        c.CommandText = sql;
        foreach (var v in used)
        {
            object value = v switch
            {
                "@_IDENTITY" => identity,
                "@_FETCH_STATUS" => fetchStatus,
                _ => vars.TryGetValue(v, out var x) ? x : throw new SqlError(137, $"Must declare the scalar variable \"{v}\".")
            };
            c.Parameters.AddWithValue(v, value is DateTime d ? d.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture) : value ?? DBNull.Value);
        }
        return c;
    }

    object Scalar(string sql, HashSet<string> used, Dictionary<string, object> vars)
    {
        var v = Command(sql, used, vars).ExecuteScalar();
        return v is DBNull ? null : v;
    }

    int NonQuery(string sql, Dictionary<string, object> vars) => Command(sql, new(), vars).ExecuteNonQuery();
}
