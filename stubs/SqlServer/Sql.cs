// Stand-in for Microsoft SQL Server (see Program.cs): the data and a small T-SQL evaluator. It
// takes CREATE LOGIN / DATABASE / TABLE, USE, INSERT ... VALUES and SELECT with DISTINCT, *,
// count(col), ISNULL(a, b) AS x, FROM with aliases, INNER JOIN ... ON, WHERE with =, >, AND, OR,
// parentheses, [NOT] IN (...) and @parameters, and sys.databases. Anything else is an error.
using System.Globalization;
using System.Text;

namespace SqlServerStandIn;

public enum SqlType { Int, SmallInt, TinyInt, Bit, NVarChar, VarBinary }

public record Column(string Name, SqlType Type, int Length);

public class Table
{
    public string Name;
    public List<Column> Columns = new List<Column>();
    public List<object[]> Rows = new List<object[]>();
}

public class Database
{
    public string Name;
    public Dictionary<string, Table> Tables = new Dictionary<string, Table>(StringComparer.OrdinalIgnoreCase);
}

public class Session
{
    public string Database = "master";
    public string LoginDatabase;
}

public class SqlError : Exception
{
    public SqlError(int number, byte cls, string message) : base(message)
    {
        Number = number;
        Class = cls;
    }

    public int Number { get; }
    public byte Class { get; }
}

public abstract record Result;
public record RowsResult(List<Column> Columns, List<object[]> Rows) : Result;
public record DatabaseChanged(string OldName, string NewName) : Result;
public record DoneResult : Result;
public record ErrorResult(SqlError Error) : Result;

public class Engine
{
    static readonly string[] SystemDatabases = { "master", "tempdb", "model", "msdb" };
    readonly List<Database> databases = new List<Database>();
    readonly Dictionary<string, string> logins = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

    public Engine()
    {
        foreach (string name in SystemDatabases)
        {
            databases.Add(new Database { Name = name });
        }
    }

    public void LoadScript(string script)
    {
        var session = new Session();
        foreach (Result result in Execute(session, script, new Dictionary<string, object>()))
        {
            if (result is ErrorResult error)
            {
                throw error.Error;
            }
        }
    }

    public bool CheckLogin(string user, string password)
    {
        return logins.TryGetValue(user, out string expected) && expected == password;
    }

    public string DatabaseName(string name)
    {
        return FindDatabase(name)?.Name;
    }

    Database FindDatabase(string name)
    {
        return databases.FirstOrDefault(d => d.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Runs a batch; the first failing statement ends it with an ErrorResult.
    /// </summary>
    public List<Result> Execute(Session session, string sql, Dictionary<string, object> parameters)
    {
        var results = new List<Result>();
        try
        {
            var statements = new Parser(sql).Statements();
            foreach (Statement statement in statements)
            {
                results.Add(Run(session, statement, parameters));
            }
        }
        catch (SqlError e)
        {
            results.Add(new ErrorResult(e));
        }
        return results;
    }

    Result Run(Session session, Statement statement, Dictionary<string, object> parameters)
    {
        switch (statement)
        {
            case UseStatement use:
            {
                Database database = FindDatabase(use.Database)
                    ?? throw new SqlError(911, 16, $"Database '{use.Database}' does not exist. Make sure that the name is entered correctly.");
                string old = session.Database;
                session.Database = database.Name;
                return new DatabaseChanged(old, database.Name);
            }
            case CreateLogin login:
                // This stub silently gives an existing login the new password, whereas SQL Server
                // rejects CREATE LOGIN for a name that already exists.
                logins[login.Name] = login.Password;
                return new DoneResult();
            case CreateDatabase create:
                if (FindDatabase(create.Name) != null)
                {
                    throw new SqlError(1801, 16, $"Database '{create.Name}' already exists. Choose a different database name.");
                }
                databases.Add(new Database { Name = create.Name });
                return new DoneResult();
            case CreateTable create:
            {
                Database database = FindDatabase(session.Database);
                if (database.Tables.ContainsKey(create.Name))
                {
                    throw new SqlError(2714, 16, $"There is already an object named '{create.Name}' in the database.");
                }
                database.Tables[create.Name] = new Table { Name = create.Name, Columns = create.Columns };
                return new DoneResult();
            }
            case InsertStatement insert:
                return Insert(session, insert, parameters);
            case SelectStatement select:
                return Select(session, select, parameters);
            default:
                throw new SqlError(102, 15, "Incorrect syntax.");
        }
    }

    Table FindTable(Session session, List<string> name)
    {
        string written = string.Join(".", name);
        if (name.Count >= 2 && name[^2].Equals("sys", StringComparison.OrdinalIgnoreCase)
            && name[^1].Equals("databases", StringComparison.OrdinalIgnoreCase))
        {
            var table = new Table { Name = "databases" };
            table.Columns.Add(new Column("name", SqlType.NVarChar, 128));
            table.Columns.Add(new Column("collation_name", SqlType.NVarChar, 128));
            foreach (Database database in databases)
            {
                // Every database here reports the same collation, and the view has only these two
                // columns; SQL Server's sys.databases gives each database its own collation and
                // has many more columns.
                table.Rows.Add(new object[] { database.Name, "SQL_Latin1_General_CP1_CI_AS" });
            }
            return table;
        }
        // The first part of a two-part name is ignored, so any.t finds table t in the session
        // database; SQL Server resolves that part as a schema and fails when it does not exist.
        Database owner = name.Count == 3 ? FindDatabase(name[0]) : FindDatabase(session.Database);
        if (owner == null || !owner.Tables.TryGetValue(name[^1], out Table found))
        {
            throw new SqlError(208, 16, $"Invalid object name '{written}'.");
        }
        return found;
    }

    Result Insert(Session session, InsertStatement insert, Dictionary<string, object> parameters)
    {
        Table table = FindTable(session, insert.Table);
        var positions = insert.Columns.Count == 0
            ? Enumerable.Range(0, table.Columns.Count).ToList()
            : insert.Columns.Select(c => ColumnIndex(table, c)).ToList();
        var empty = new Scope(new List<Binding>(), parameters);
        foreach (List<Expr> values in insert.Rows)
        {
            if (values.Count != positions.Count)
            {
                throw new SqlError(110, 15, "There are fewer columns in the INSERT statement than values specified in the VALUES clause.");
            }
            var row = new object[table.Columns.Count];
            for (int i = 0; i < values.Count; i++)
            {
                Column column = table.Columns[positions[i]];
                // Declared lengths are not checked, so a 20-character string goes whole into an
                // nvarchar(10) column, where SQL Server fails the insert with a truncation error.
                // Columns left out of the column list stay null, with no NOT NULL check.
                row[positions[i]] = Convert(values[i].Evaluate(empty, null), column.Type);
            }
            table.Rows.Add(row);
        }
        return new DoneResult();
    }

    static int ColumnIndex(Table table, string name)
    {
        int index = table.Columns.FindIndex(c => c.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
        if (index < 0)
        {
            throw new SqlError(207, 16, $"Invalid column name '{name}'.");
        }
        return index;
    }

    Result Select(Session session, SelectStatement select, Dictionary<string, object> parameters)
    {
        // FROM and JOINs: each binding row holds one row per table reference.
        var bindings = new List<Binding>();
        var rows = new List<object[][]> { new object[0][] };
        foreach (var (reference, on) in select.From)
        {
            var binding = new Binding(reference.Alias ?? reference.Name[^1], FindTable(session, reference.Name));
            bindings.Add(binding);
            var scope = new Scope(bindings, parameters);
            var joined = new List<object[][]>();
            foreach (object[][] left in rows)
            {
                foreach (object[] right in binding.Table.Rows)
                {
                    object[][] combined = left.Append(right).ToArray();
                    if (on == null || on.Test(scope, combined) == true)
                    {
                        joined.Add(combined);
                    }
                }
            }
            rows = joined;
        }
        var where = new Scope(bindings, parameters);
        if (select.Where != null)
        {
            rows = rows.Where(r => select.Where.Test(where, r) == true).ToList();
        }

        // Projection
        var items = select.Items;
        if (items == null)
        {
            items = bindings.SelectMany(b => b.Table.Columns.Select(c => new SelectItem(new ColumnRef(b.Name, c.Name), c.Name))).ToList();
        }
        var columns = items.Select((item, i) => new Column(item.Alias ?? item.Expr.DefaultName ?? "", item.Expr.TypeOf(where), 0)).ToList();
        var output = new List<object[]>();
        if (items.Any(i => i.Expr is CountExpr))
        {
            if (!items.All(i => i.Expr is CountExpr))
            {
                throw new SqlError(8120, 16, "Column is invalid in the select list because it is not contained in either an aggregate function or the GROUP BY clause.");
            }
            output.Add(items.Select(i => (object)(long)((CountExpr)i.Expr).Count(where, rows)).ToArray());
        }
        else
        {
            output = rows.Select(r => items.Select(i => i.Expr.Evaluate(where, r)).ToArray()).ToList();
        }
        if (select.Distinct)
        {
            var seen = new HashSet<string>();
            // Strings are uppercased for the key but keep their trailing spaces, so 'a' and 'a '
            // stay two rows. SQL Server's DISTINCT treats them as equal, as Compare does.
            output = output.Where(r => seen.Add(string.Join("\u0001", r.Select(Key)))).ToList();
        }
        return new RowsResult(columns, output);
    }

    static string Key(object value) => value switch
    {
        null => "\u0000",
        string s => "s" + s.ToUpperInvariant(),
        byte[] b => "b" + System.Convert.ToHexString(b),
        bool b => "n" + (b ? 1 : 0),
        _ => "n" + value
    };

    public static object Convert(object value, SqlType type)
    {
        if (value == null)
        {
            return null;
        }
        switch (type)
        {
            case SqlType.NVarChar:
                return value is byte[] ? throw Conversion(value, type) : value is bool b ? (b ? "1" : "0") : value.ToString();
            case SqlType.VarBinary:
                return value as byte[] ?? throw Conversion(value, type);
            case SqlType.Bit:
                return ToNumber(value, type) != 0;
            default:
                long number = ToNumber(value, type);
                long max = type == SqlType.TinyInt ? byte.MaxValue : type == SqlType.SmallInt ? short.MaxValue : int.MaxValue;
                long min = type == SqlType.TinyInt ? 0 : type == SqlType.SmallInt ? short.MinValue : int.MinValue;
                if (number < min || number > max)
                {
                    throw new SqlError(220, 16, $"Arithmetic overflow error for data type {type.ToString().ToLowerInvariant()}, value = {number}.");
                }
                return number;
        }
    }

    static long ToNumber(object value, SqlType type)
    {
        switch (value)
        {
            case long l: return l;
            case bool b: return b ? 1 : 0;
            case string s when long.TryParse(s.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out long parsed): return parsed;
            default: throw Conversion(value, type);
        }
    }

    static SqlError Conversion(object value, SqlType type)
    {
        return new SqlError(245, 16, $"Conversion failed when converting the value '{value}' to data type {type.ToString().ToLowerInvariant()}.");
    }

    /// <summary>
    /// Compares two values as SQL Server does with a case-insensitive collation; null when either
    /// is NULL.
    /// </summary>
    public static int? Compare(object left, object right)
    {
        if (left == null || right == null)
        {
            return null;
        }
        if (left is string ls && right is string rs)
        {
            return string.Compare(ls.TrimEnd(), rs.TrimEnd(), StringComparison.InvariantCultureIgnoreCase);
        }
        if (left is byte[] lb && right is byte[] rb)
        {
            return lb.AsSpan().SequenceCompareTo(rb);
        }
        return ToNumber(left, SqlType.Int).CompareTo(ToNumber(right, SqlType.Int));
    }
}

public record Binding(string Name, Table Table);

public record Scope(List<Binding> Bindings, Dictionary<string, object> Parameters);

// ---- statements ----

public abstract record Statement;
public record UseStatement(string Database) : Statement;
public record CreateLogin(string Name, string Password) : Statement;
public record CreateDatabase(string Name) : Statement;
public record CreateTable(string Name, List<Column> Columns) : Statement;
public record InsertStatement(List<string> Table, List<string> Columns, List<List<Expr>> Rows) : Statement;
public record TableReference(List<string> Name, string Alias);
public record SelectItem(Expr Expr, string Alias);
public record SelectStatement(bool Distinct, List<SelectItem> Items, List<(TableReference Table, Expr On)> From, Expr Where) : Statement;

// ---- expressions ----

public abstract class Expr
{
    public abstract object Evaluate(Scope scope, object[][] row);
    public abstract SqlType TypeOf(Scope scope);
    public virtual string DefaultName => null;

    /// <summary>
    /// The expression as a condition: true, false or unknown (null).
    /// </summary>
    public virtual bool? Test(Scope scope, object[][] row)
    {
        throw new SqlError(4145, 15, "An expression of non-boolean type specified in a context where a condition is expected.");
    }
}

class Literal : Expr
{
    readonly object value;
    readonly SqlType type;
    public Literal(object value, SqlType type) { this.value = value; this.type = type; }
    public override object Evaluate(Scope scope, object[][] row) => value;
    public override SqlType TypeOf(Scope scope) => type;
}

class Parameter : Expr
{
    readonly string name;
    public Parameter(string name) { this.name = name; }

    public override object Evaluate(Scope scope, object[][] row)
    {
        if (!scope.Parameters.TryGetValue(name, out object value))
        {
            throw new SqlError(137, 15, $"Must declare the scalar variable \"{name}\".");
        }
        return value;
    }

    public override SqlType TypeOf(Scope scope) => Evaluate(scope, null) switch
    {
        string => SqlType.NVarChar,
        byte[] => SqlType.VarBinary,
        bool => SqlType.Bit,
        _ => SqlType.Int
    };
}

class ColumnRef : Expr
{
    readonly string qualifier;
    readonly string name;
    public ColumnRef(string qualifier, string name) { this.qualifier = qualifier; this.name = name; }
    public override string DefaultName => name;

    (int binding, int column) Resolve(Scope scope)
    {
        var matches = new List<(int, int)>();
        for (int b = 0; b < scope.Bindings.Count; b++)
        {
            Binding binding = scope.Bindings[b];
            if (qualifier != null && !binding.Name.Equals(qualifier, StringComparison.OrdinalIgnoreCase)
                && !binding.Table.Name.Equals(qualifier, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }
            int c = binding.Table.Columns.FindIndex(col => col.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
            if (c >= 0)
            {
                matches.Add((b, c));
            }
        }
        string written = qualifier == null ? name : qualifier + "." + name;
        if (matches.Count == 0)
        {
            throw new SqlError(qualifier == null ? 207 : 4104, 16, qualifier == null
                ? $"Invalid column name '{name}'."
                : $"The multi-part identifier \"{written}\" could not be bound.");
        }
        if (matches.Count > 1)
        {
            throw new SqlError(209, 16, $"Ambiguous column name '{written}'.");
        }
        return matches[0];
    }

    public override object Evaluate(Scope scope, object[][] row)
    {
        var (b, c) = Resolve(scope);
        return row[b][c];
    }

    public override SqlType TypeOf(Scope scope)
    {
        var (b, c) = Resolve(scope);
        return scope.Bindings[b].Table.Columns[c].Type;
    }
}

class IsNullExpr : Expr
{
    readonly Expr value, replacement;
    public IsNullExpr(Expr value, Expr replacement) { this.value = value; this.replacement = replacement; }
    public override object Evaluate(Scope scope, object[][] row) =>
        Engine.Convert(value.Evaluate(scope, row) ?? replacement.Evaluate(scope, row), TypeOf(scope));
    public override SqlType TypeOf(Scope scope) => value.TypeOf(scope);
}

class CountExpr : Expr
{
    readonly Expr argument; // null for count(*)
    public CountExpr(Expr argument) { this.argument = argument; }
    public override object Evaluate(Scope scope, object[][] row) => throw new SqlError(8120, 16, "count is not allowed here.");
    public override SqlType TypeOf(Scope scope) => SqlType.Int;
    public int Count(Scope scope, List<object[][]> rows) => rows.Count(r => argument == null || argument.Evaluate(scope, r) != null);
}

/// <summary>
/// A condition used as a value is a bit.
/// </summary>
abstract class Condition : Expr
{
    public override object Evaluate(Scope scope, object[][] row) => Test(scope, row);
    public override SqlType TypeOf(Scope scope) => SqlType.Bit;
}

class Comparison : Condition
{
    readonly string op;
    readonly Expr left, right;
    public Comparison(string op, Expr left, Expr right) { this.op = op; this.left = left; this.right = right; }

    public override bool? Test(Scope scope, object[][] row)
    {
        int? result = Engine.Compare(left.Evaluate(scope, row), right.Evaluate(scope, row));
        if (result == null)
        {
            return null;
        }
        return op == "=" ? result == 0 : result > 0;
    }
}

class Logical : Condition
{
    readonly bool isAnd;
    readonly Expr left, right;
    public Logical(bool isAnd, Expr left, Expr right) { this.isAnd = isAnd; this.left = left; this.right = right; }

    public override bool? Test(Scope scope, object[][] row)
    {
        bool? l = left.Test(scope, row), r = right.Test(scope, row);
        return isAnd ? (l == false || r == false ? false : l == true && r == true ? true : null)
                     : (l == true || r == true ? true : l == false && r == false ? false : null);
    }
}

class InList : Condition
{
    readonly Expr value;
    readonly List<Expr> list;
    readonly bool negated;
    public InList(Expr value, List<Expr> list, bool negated) { this.value = value; this.list = list; this.negated = negated; }

    public override bool? Test(Scope scope, object[][] row)
    {
        object v = value.Evaluate(scope, row);
        bool unknown = false;
        foreach (Expr item in list)
        {
            int? c = Engine.Compare(v, item.Evaluate(scope, row));
            if (c == 0)
            {
                return !negated;
            }
            unknown |= c == null;
        }
        return unknown ? null : negated;
    }
}

// ---- parsing ----

enum TokenKind { Word, Name, String, Number, Hex, Parameter, Symbol, End }

record Token(TokenKind Kind, string Text);

class Parser
{
    readonly List<Token> tokens = new List<Token>();
    int pos;

    public Parser(string sql)
    {
        int i = 0;
        while (i < sql.Length)
        {
            char c = sql[i];
            if (char.IsWhiteSpace(c))
            {
                i++;
            }
            else if (c == '-' && i + 1 < sql.Length && sql[i + 1] == '-')
            {
                while (i < sql.Length && sql[i] != '\n') i++;
            }
            else if (c == '/' && i + 1 < sql.Length && sql[i + 1] == '*')
            {
                int end = sql.IndexOf("*/", i + 2, StringComparison.Ordinal);
                i = end < 0 ? sql.Length : end + 2;
            }
            else if (c == '[')
            {
                // The name ends at the first ], so the ]] escape that SQL Server accepts inside
                // brackets is not supported: [a]]b] yields the name a followed by stray tokens,
                // not the name a]b.
                int end = sql.IndexOf(']', i);
                if (end < 0) throw Syntax(sql.Substring(i));
                tokens.Add(new Token(TokenKind.Name, sql.Substring(i + 1, end - i - 1)));
                i = end + 1;
            }
            else if (c == '\'' || ((c == 'N' || c == 'n') && i + 1 < sql.Length && sql[i + 1] == '\''))
            {
                i += c == '\'' ? 1 : 2;
                var text = new StringBuilder();
                while (true)
                {
                    if (i >= sql.Length) throw new SqlError(105, 15, "Unclosed quotation mark after the character string.");
                    if (sql[i] == '\'')
                    {
                        if (i + 1 < sql.Length && sql[i + 1] == '\'') { text.Append('\''); i += 2; continue; }
                        i++;
                        break;
                    }
                    text.Append(sql[i++]);
                }
                tokens.Add(new Token(TokenKind.String, text.ToString()));
            }
            else if (c == '0' && i + 1 < sql.Length && (sql[i + 1] == 'x' || sql[i + 1] == 'X'))
            {
                int start = i += 2;
                while (i < sql.Length && Uri.IsHexDigit(sql[i])) i++;
                tokens.Add(new Token(TokenKind.Hex, sql.Substring(start, i - start)));
            }
            else if (char.IsDigit(c))
            {
                int start = i;
                while (i < sql.Length && char.IsDigit(sql[i])) i++;
                tokens.Add(new Token(TokenKind.Number, sql.Substring(start, i - start)));
            }
            else if (char.IsLetter(c) || c == '_' || c == '@' || c == '#')
            {
                int start = i++;
                while (i < sql.Length && (char.IsLetterOrDigit(sql[i]) || sql[i] == '_' || sql[i] == '@' || sql[i] == '#' || sql[i] == '$')) i++;
                string word = sql.Substring(start, i - start);
                tokens.Add(new Token(c == '@' ? TokenKind.Parameter : TokenKind.Word, word));
            }
            else
            {
                string two = i + 1 < sql.Length ? sql.Substring(i, 2) : "";
                string symbol = two == "<>" || two == ">=" || two == "<=" || two == "!=" ? two : c.ToString();
                tokens.Add(new Token(TokenKind.Symbol, symbol));
                i += symbol.Length;
            }
        }
        tokens.Add(new Token(TokenKind.End, ""));
    }

    Token Peek => tokens[pos];

    static SqlError Syntax(string near) => new SqlError(102, 15, $"Incorrect syntax near '{near}'.");

    bool IsWord(string word, int offset = 0) =>
        tokens[Math.Min(pos + offset, tokens.Count - 1)] is { Kind: TokenKind.Word } t && t.Text.Equals(word, StringComparison.OrdinalIgnoreCase);

    bool IsSymbol(string symbol) => Peek.Kind == TokenKind.Symbol && Peek.Text == symbol;

    bool Accept(string word)
    {
        if (IsWord(word) || IsSymbol(word))
        {
            pos++;
            return true;
        }
        return false;
    }

    void Expect(string word)
    {
        if (!Accept(word)) throw Syntax(Peek.Kind == TokenKind.End ? word : Peek.Text);
    }

    static readonly HashSet<string> Reserved = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "select", "from", "where", "inner", "join", "on", "and", "or", "not", "in", "as", "distinct",
        "use", "create", "insert", "into", "values", "go", "null", "is"
    };

    string Identifier()
    {
        Token t = Peek;
        if (t.Kind == TokenKind.Name || (t.Kind == TokenKind.Word && !Reserved.Contains(t.Text)))
        {
            pos++;
            return t.Text;
        }
        throw Syntax(t.Kind == TokenKind.End ? "end of batch" : t.Text);
    }

    List<string> MultipartName()
    {
        var parts = new List<string> { Identifier() };
        while (Accept("."))
        {
            parts.Add(Identifier());
        }
        return parts;
    }

    public List<Statement> Statements()
    {
        var statements = new List<Statement>();
        while (Peek.Kind != TokenKind.End)
        {
            // GO is skipped as a separator wherever it appears. SQL Server itself reports GO as a
            // syntax error, because client tools split batches on it before sending them.
            if (Accept(";") || Accept("go"))
            {
                continue;
            }
            statements.Add(Statement());
        }
        return statements;
    }

    Statement Statement()
    {
        if (Accept("use"))
        {
            return new UseStatement(Identifier());
        }
        if (Accept("select"))
        {
            return Select();
        }
        if (Accept("insert"))
        {
            Accept("into");
            var table = MultipartName();
            var columns = new List<string>();
            if (Accept("("))
            {
                do columns.Add(Identifier()); while (Accept(","));
                Expect(")");
            }
            Expect("values");
            var rows = new List<List<Expr>>();
            do
            {
                Expect("(");
                var values = new List<Expr>();
                do values.Add(Value()); while (Accept(","));
                Expect(")");
                rows.Add(values);
            }
            while (Accept(","));
            return new InsertStatement(table, columns, rows);
        }
        if (Accept("create"))
        {
            if (Accept("login"))
            {
                string name = Identifier();
                Expect("with");
                Expect("password");
                Expect("=");
                if (Peek.Kind != TokenKind.String) throw Syntax(Peek.Text);
                return new CreateLogin(name, tokens[pos++].Text);
            }
            if (Accept("database"))
            {
                return new CreateDatabase(Identifier());
            }
            if (Accept("table"))
            {
                // Only the last part of the name is kept, so CREATE TABLE otherdb.dbo.t creates t
                // in the session's current database, whereas SQL Server creates it in otherdb.
                string name = MultipartName()[^1];
                var columns = new List<Column>();
                Expect("(");
                do columns.Add(ColumnDefinition()); while (Accept(","));
                Expect(")");
                return new CreateTable(name, columns);
            }
        }
        throw Syntax(Peek.Text);
    }

    Column ColumnDefinition()
    {
        string name = Identifier();
        string typeName = Identifier().ToLowerInvariant();
        int length = 0;
        if (Accept("("))
        {
            if (Accept("max")) length = -1;
            else if (Peek.Kind == TokenKind.Number) length = int.Parse(tokens[pos++].Text);
            else throw Syntax(Peek.Text);
            Expect(")");
        }
        SqlType type = typeName switch
        {
            "int" => SqlType.Int,
            "smallint" => SqlType.SmallInt,
            "tinyint" => SqlType.TinyInt,
            "bit" => SqlType.Bit,
            "nvarchar" => SqlType.NVarChar,
            "varbinary" => SqlType.VarBinary,
            _ => throw new SqlError(2715, 16, $"Column, parameter, or variable #1: Cannot find data type {typeName}.")
        };
        // NULL, NOT NULL and PRIMARY KEY are accepted and not enforced.
        while (true)
        {
            if (Accept("not")) Expect("null");
            else if (Accept("null")) { }
            else if (Accept("primary")) Expect("key");
            else break;
        }
        return new Column(name, type, length);
    }

    SelectStatement Select()
    {
        bool distinct = Accept("distinct");
        List<SelectItem> items = null;
        if (!Accept("*"))
        {
            items = new List<SelectItem>();
            do
            {
                Expr expr = Value();
                string alias = null;
                if (Accept("as") || Peek.Kind == TokenKind.Name || (Peek.Kind == TokenKind.Word && !Reserved.Contains(Peek.Text)))
                {
                    alias = Identifier();
                }
                items.Add(new SelectItem(expr, alias));
            }
            while (Accept(","));
        }
        var from = new List<(TableReference, Expr)>();
        if (Accept("from"))
        {
            from.Add((TableReference(), null));
            while (IsWord("inner") || IsWord("join"))
            {
                Accept("inner");
                Expect("join");
                TableReference table = TableReference();
                Expect("on");
                from.Add((table, Condition()));
            }
        }
        Expr where = Accept("where") ? Condition() : null;
        return new SelectStatement(distinct, items, from, where);
    }

    TableReference TableReference()
    {
        var name = MultipartName();
        string alias = null;
        if (Accept("as") || Peek.Kind == TokenKind.Name || (Peek.Kind == TokenKind.Word && !Reserved.Contains(Peek.Text)))
        {
            alias = Identifier();
        }
        return new TableReference(name, alias);
    }

    Expr Condition()
    {
        Expr left = Conjunction();
        while (Accept("or"))
        {
            left = new Logical(false, left, Conjunction());
        }
        return left;
    }

    Expr Conjunction()
    {
        Expr left = Predicate();
        while (Accept("and"))
        {
            left = new Logical(true, left, Predicate());
        }
        return left;
    }

    Expr Predicate()
    {
        if (Accept("("))
        {
            Expr inner = Condition();
            Expect(")");
            return inner;
        }
        Expr left = Value();
        // Only = and > are accepted. The tokenizer forms <>, >=, <= and !=, but these, along with
        // <, IS NULL and IS NOT NULL, which SQL Server takes, all end in a syntax error here.
        if (Accept("=")) return new Comparison("=", left, Value());
        if (Accept(">")) return new Comparison(">", left, Value());
        bool negated = Accept("not");
        if (Accept("in"))
        {
            Expect("(");
            var list = new List<Expr>();
            do list.Add(Value()); while (Accept(","));
            Expect(")");
            return new InList(left, list, negated);
        }
        throw Syntax(Peek.Kind == TokenKind.End ? "end of batch" : Peek.Text);
    }

    Expr Value()
    {
        Token t = Peek;
        switch (t.Kind)
        {
            case TokenKind.String:
                pos++;
                return new Literal(t.Text, SqlType.NVarChar);
            case TokenKind.Number:
                pos++;
                return new Literal(long.Parse(t.Text, CultureInfo.InvariantCulture), SqlType.Int);
            case TokenKind.Hex:
                pos++;
                return new Literal(System.Convert.FromHexString(t.Text.Length % 2 == 1 ? "0" + t.Text : t.Text), SqlType.VarBinary);
            case TokenKind.Parameter:
                pos++;
                return new Parameter(t.Text);
        }
        if (IsSymbol("-") && tokens[pos + 1].Kind == TokenKind.Number)
        {
            pos += 2;
            return new Literal(-long.Parse(tokens[pos - 1].Text, CultureInfo.InvariantCulture), SqlType.Int);
        }
        if (Accept("null"))
        {
            return new Literal(null, SqlType.Int);
        }
        if ((IsWord("isnull") || IsWord("count")) && tokens[pos + 1].Text == "(")
        {
            bool count = IsWord("count");
            pos += 2;
            if (count)
            {
                Expr argument = Accept("*") ? null : Value();
                Expect(")");
                return new CountExpr(argument);
            }
            Expr value = Value();
            Expect(",");
            Expr replacement = Value();
            Expect(")");
            return new IsNullExpr(value, replacement);
        }
        var name = MultipartName();
        return name.Count == 1 ? new ColumnRef(null, name[0]) : new ColumnRef(name[^2], name[^1]);
    }
}
