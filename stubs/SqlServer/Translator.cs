// Stand-in for Microsoft SQL Server, used because SQL Server cannot be had on these machines.
// This file: translates one T-SQL statement (ScriptDom AST) into SQLite SQL. It resolves names
// ([db].dbo.T, dbo.T, T: databases are ATTACHed schemas), infers T-SQL types of expressions (for result
// columns, string + versus number +, and datetime comparisons), and maps T-SQL functions.
using System.Text;
using Microsoft.Data.Sqlite;
using Microsoft.SqlServer.TransactSql.ScriptDom;

namespace SqlServerStandIn;

/// <summary>
/// Turns one parsed T-SQL statement into SQLite SQL text plus bound parameters, tracking a rough
/// T-SQL type for each expression. Names resolve against attached database files. Each nested query
/// pushes a name scope, which is popped when that query returns. Results come from SQLite rather
/// than SQL Server, so output and errors can differ as noted below.
/// </summary>
public class Translator
{
    readonly Session S; readonly Frame F;
    public readonly List<SqliteParameter> Params = new();
    readonly Dictionary<string, string> varParams = new(StringComparer.OrdinalIgnoreCase);
    readonly List<List<Source>> scopes = new();
    string dbOverride;
    string Db => dbOverride ?? S.CurrentDb;

    class Source { public string Alias, Table; public List<Col> Cols; public TableInfo Info; public string Sql; }

    public Translator(Session s, Frame f) { S = s; F = f; }

    static string Id(string s) => Conv.Ident(s);
    static bool Eq(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
    static SqlError Unsupported(string what) => new($"{what} is not supported by the SQL Server stand-in.", 50000);

    string Param(object v) { var n = "$p" + Params.Count; Params.Add(new SqliteParameter(n, Conv.Bind(v))); return n; }
    string VarRef(string name)
    {
        if (!F.Vars.TryGetValue(name, out var v)) throw new SqlError($"Must declare the scalar variable \"{name}\".", 137, 15);
        if (!varParams.TryGetValue(name, out var p)) varParams[name] = p = Param(v.Value);
        return p;
    }

    // ------------------------------------------------------------------ queries
    public string Query(QueryExpression q, out List<Col> cols, IList<TType> coerce = null)
    {
        switch (q)
        {
            case QuerySpecification qs: return Spec(qs, out cols, coerce);
            case QueryParenthesisExpression p:
                {
                    var inner = Query(p.QueryExpression, out cols, coerce);
                    return p.OrderByClause == null ? inner : $"SELECT * FROM ({inner}){OrderBy(p.OrderByClause)}";
                }
            case BinaryQueryExpression b:
                {
                    var l = Member(b.FirstQueryExpression, out cols, coerce);
                    var r = Member(b.SecondQueryExpression, out var c2, coerce);
                    for (int i = 0; i < cols.Count && i < c2.Count; i++) cols[i].Type ??= c2[i].Type;
                    var op = b.BinaryQueryExpressionType switch
                    {
                        BinaryQueryExpressionType.Union => b.All ? "UNION ALL" : "UNION",
                        BinaryQueryExpressionType.Except => "EXCEPT", _ => "INTERSECT"
                    };
                    scopes.Add(new List<Source>());
                    try { return $"{l} {op} {r}{OrderBy(b.OrderByClause)}"; } finally { scopes.RemoveAt(scopes.Count - 1); }
                }
        }
        throw Unsupported(q.GetType().Name);
    }

    string Member(QueryExpression q, out List<Col> cols, IList<TType> coerce)
    {
        var s = Query(q, out cols, coerce);
        bool wrap = q is QueryParenthesisExpression || q is QuerySpecification qs && (qs.OrderByClause != null || qs.TopRowFilter != null || qs.OffsetClause != null);
        return wrap ? $"SELECT * FROM ({s})" : s;
    }

    List<Source> Top => scopes[^1];

    string Spec(QuerySpecification qs, out List<Col> cols, IList<TType> coerce)
    {
        scopes.Add(new List<Source>());
        try
        {
            var sb = new StringBuilder("SELECT ");
            if (qs.UniqueRowFilter == UniqueRowFilter.Distinct) sb.Append("DISTINCT ");
            string from = qs.FromClause == null ? null : string.Join(", ", qs.FromClause.TableReferences.Select(TableRef));
            cols = new List<Col>(); var items = new List<string>();
            foreach (var el in qs.SelectElements)
            {
                switch (el)
                {
                    case SelectStarExpression star:
                        {
                            var qual = star.Qualifier?.Identifiers.Last().Value; bool any = false;
                            foreach (var src in Top.Where(s => qual == null || Eq(s.Alias, qual) || Eq(s.Table, qual)))
                                foreach (var c in src.Cols) { any = true; items.Add($"{Id(src.Alias)}.{Id(c.Name)}"); cols.Add(new Col(c.Name, c.Type)); }
                            if (!any) throw new SqlError(qual == null ? "SELECT * without a FROM clause." : $"The object name '{qual}' is not valid.", 263);
                            break;
                        }
                    case SelectScalarExpression se:
                        {
                            var (sql, t) = Expr(se.Expression);
                            var name = se.ColumnName?.Value ?? (se.Expression is ColumnReferenceExpression cr && cr.ColumnType == ColumnType.Regular ? cr.MultiPartIdentifier.Identifiers.Last().Value : "");
                            if (coerce != null && cols.Count < coerce.Count) (sql, t) = (Coerce(se.Expression, sql, t, coerce[cols.Count]), coerce[cols.Count]);
                            items.Add(name.Length > 0 ? $"{sql} AS {Id(name)}" : sql);
                            cols.Add(new Col(name, t));
                            break;
                        }
                    case SelectSetVariable sv:
                        {
                            if (sv.AssignmentKind != AssignmentKind.Equals) throw Unsupported("compound assignment in SELECT");
                            var (sql, t) = Expr(sv.Expression);
                            items.Add(sql); cols.Add(new Col(sv.Variable.Name, t));
                            break;
                        }
                    default: throw Unsupported(el.GetType().Name);
                }
            }
            sb.Append(string.Join(", ", items));
            if (from != null) sb.Append(" FROM ").Append(from);
            if (qs.WhereClause?.SearchCondition != null) sb.Append(" WHERE ").Append(Bool(qs.WhereClause.SearchCondition));
            if (qs.GroupByClause != null)
                sb.Append(" GROUP BY ").Append(string.Join(", ", qs.GroupByClause.GroupingSpecifications.Select(g =>
                    g is ExpressionGroupingSpecification eg ? Expr(eg.Expression).sql : throw Unsupported("GROUP BY " + g.GetType().Name))));
            if (qs.HavingClause != null) sb.Append(" HAVING ").Append(Bool(qs.HavingClause.SearchCondition));
            sb.Append(OrderBy(qs.OrderByClause));
            if (qs.TopRowFilter != null)
            {
                if (qs.TopRowFilter.Percent) throw Unsupported("TOP ... PERCENT");
                // SQL Server honours TOP ... WITH TIES, but this emits a plain LIMIT, so WITH TIES
                // has no effect here.
                sb.Append(" LIMIT ").Append(Expr(qs.TopRowFilter.Expression).sql);
            }
            else if (qs.OffsetClause != null)
                sb.Append(" LIMIT ").Append(qs.OffsetClause.FetchExpression != null ? Expr(qs.OffsetClause.FetchExpression).sql : "-1").Append(" OFFSET ").Append(Expr(qs.OffsetClause.OffsetExpression).sql);
            return sb.ToString();
        }
        finally { scopes.RemoveAt(scopes.Count - 1); }
    }

    public (string sql, List<string> vars) SelectAssign(QuerySpecification qs)
    {
        var sql = Spec(qs, out var cols, null);
        return (sql, cols.Select(c => c.Name).ToList());
    }

    string OrderBy(OrderByClause ob) => ob == null ? "" : " ORDER BY " + string.Join(", ", ob.OrderByElements.Select(e =>
        Expr(e.Expression).sql + (e.SortOrder == SortOrder.Descending ? " DESC" : "")));

    string TableRef(TableReference t)
    {
        switch (t)
        {
            case NamedTableReference n:
                {
                    var so = n.SchemaObject; var alias = n.Alias?.Value ?? so.BaseIdentifier.Value;
                    var (sql, cols, info) = Resolve(so);
                    Top.Add(new Source { Alias = alias, Table = so.BaseIdentifier.Value, Cols = cols, Info = info, Sql = sql });
                    return $"{sql} AS {Id(alias)}";
                }
            case QualifiedJoin j:
                {
                    var a = TableRef(j.FirstTableReference); var b = TableRef(j.SecondTableReference);
                    var kind = j.QualifiedJoinType switch
                    {
                        QualifiedJoinType.Inner => "JOIN", QualifiedJoinType.LeftOuter => "LEFT JOIN",
                        QualifiedJoinType.RightOuter => "RIGHT JOIN", _ => "FULL JOIN"
                    };
                    return $"{a} {kind} {b} ON {Bool(j.SearchCondition)}";
                }
            case UnqualifiedJoin u when u.UnqualifiedJoinType == UnqualifiedJoinType.CrossJoin:
                return $"{TableRef(u.FirstTableReference)} CROSS JOIN {TableRef(u.SecondTableReference)}";
            case QueryDerivedTable d:
                {
                    var inner = Query(d.QueryExpression, out var cols);
                    Top.Add(new Source { Alias = d.Alias.Value, Table = d.Alias.Value, Cols = cols });
                    return $"({inner}) AS {Id(d.Alias.Value)}";
                }
            case JoinParenthesisTableReference p: return "(" + TableRef(p.Join) + ")";
        }
        throw Unsupported(t.GetType().Name);
    }

    /// <summary>SQL for a table, view or catalog view name, with its columns.</summary>
    (string sql, List<Col> cols, TableInfo info) Resolve(SchemaObjectName so)
    {
        var name = so.BaseIdentifier.Value; var schema = so.SchemaIdentifier?.Value;
        if (name.StartsWith('#'))
        {
            var cols = S.Query($"PRAGMA temp.table_info({Id(name)})").Select(r => new Col((string)r[1], TType.Parse((string)r[2]))).ToList();
            if (cols.Count == 0) throw new SqlError($"Invalid object name '{name}'.", 208);
            return ($"temp.{Id(name)}", cols, new TableInfo { Db = "temp", Name = name, Cols = cols });
        }
        var db = S.Attach(so.DatabaseIdentifier?.Value ?? Db);
        if (schema == null || Eq(schema, "dbo") || Eq(schema, "sys"))
        {
            var cat = Catalog(db, name);
            if (cat != null) return (cat.Value.sql, cat.Value.cols, null);
        }
        var info = S.GetTable(db, name) ?? throw new SqlError($"Invalid object name '{string.Join(".", so.Identifiers.Select(i => i.Value))}'.", 208);
        if (info.IsView)
        {
            var v = (ViewStatementBody)Server.Parse(info.ViewDef, out _).Batches[0].Statements[0];
            var tr = new Translator(S, new Frame()) { dbOverride = info.Db };
            return ("(" + tr.Query(v.SelectStatement.QueryExpression, out var cols) + ")", cols, info);
        }
        return ($"{Id(info.Db)}.{Id(info.Name)}", info.Cols, info);
    }

    (string sql, List<Col> cols)? Catalog(string db, string name)
    {
        var d = Id(db); var nv = new TType("nvarchar", 128); var ch = new TType("char", 2);
        switch (name.ToLowerInvariant())
        {
            case "sysdatabases":
            case "databases":
                // Ids here are the positions of the .db files in the directory listing, starting
                // at 1. SQL Server keeps stable ids, with its system databases numbered first.
                return ("(" + string.Join(" UNION ALL ", Directory.GetFiles(S.Server.DataDir, "*.db").Select((f, i) =>
                            $"SELECT {i + 1} AS database_id, {i + 1} AS dbid, {Conv.Quote(Path.GetFileNameWithoutExtension(f))} AS name")) + ")",
                    new List<Col> { new("database_id", TType.Int), new("dbid", TType.Int), new("name", nv) });
            case "sysobjects":
            case "objects":
                // Every row here has a fixed creation date, uid 1 and parent_obj 0, and every
                // table reports type 'U'. SQL Server fills these from real object metadata.
                return ($"(SELECT m.rowid AS id, m.name AS name, 'U' AS xtype, 'U' AS type, 1 AS uid, 0 AS parent_obj, '2000-01-01 00:00:00.000' AS crdate " +
                        $"FROM {d}.sqlite_master m WHERE m.type = 'table' AND m.name NOT LIKE 'sqlite!_%' ESCAPE '!' AND m.name NOT LIKE '!_!_%' ESCAPE '!' " +
                        $"UNION ALL SELECT 1000000 + o.rowid, o.name, o.type, o.type, 1, 0, '2000-01-01 00:00:00.000' FROM {d}.__objects o)",
                    new List<Col> { new("id", TType.Int), new("name", nv), new("xtype", ch), new("type", ch), new("uid", TType.Int), new("parent_obj", TType.Int), new("crdate", TType.DateTime) });
            case "syscolumns":
            case "columns":
                // In SQL Server, syscolumns.xtype is a numeric type id and length is a byte
                // length. Here xtype is SQLite's declared type text, length is always 0, and
                // sys.columns uses these old column names.
                return ($"(SELECT m.rowid AS id, p.name AS name, p.cid + 1 AS colid, p.type AS xtype, 0 AS length, 1 - p.\"notnull\" AS isnullable " +
                        $"FROM {d}.sqlite_master m JOIN pragma_table_info(m.name, {Conv.Quote(db)}) p WHERE m.type = 'table')",
                    new List<Col> { new("id", TType.Int), new("name", nv), new("colid", TType.Int), new("xtype", nv), new("length", TType.Int), new("isnullable", TType.Int) });
        }
        return null;
    }

    // ------------------------------------------------------------------ expressions
    public (string sql, TType t) Expr(ScalarExpression e)
    {
        switch (e)
        {
            // SQL Server types an integer literal beyond the int range as numeric, but here it
            // becomes bigint.
            case IntegerLiteral i: return (i.Value, long.TryParse(i.Value, out var l) && l is >= int.MinValue and <= int.MaxValue ? TType.Int : TType.BigInt);
            case NumericLiteral n:
                {
                    var v = n.Value; int dot = v.IndexOf('.');
                    return (v, new TType("decimal", 0, Math.Max(1, v.Count(char.IsDigit)), dot < 0 ? 0 : v.Length - dot - 1));
                }
            case RealLiteral r: return (r.Value, TType.Float);
            case MoneyLiteral m: return (m.Value.TrimStart('$', '¥'), new TType("money"));
            case StringLiteral s: return (Conv.Quote(s.Value), new TType(s.IsNational ? "nvarchar" : "varchar", Math.Max(1, s.Value.Length)));
            case NullLiteral: return ("NULL", null);
            case BinaryLiteral b: { var h = b.Value.Substring(2); if (h.Length % 2 == 1) h = "0" + h; return ($"X'{h}'", TType.VarBinary); }
            case VariableReference v: return (VarRef(v.Name), F.Vars[v.Name].Type);
            case GlobalVariableExpression g: return Global(g.Name);
            case ColumnReferenceExpression c: return Column(c);
            case ParenthesisExpression p: { var (s, t) = Expr(p.Expression); return ("(" + s + ")", t); }
            case UnaryExpression u:
                {
                    var (s, t) = Expr(u.Expression);
                    return u.UnaryExpressionType switch
                    {
                        UnaryExpressionType.Negative => ($"(-{s})", t), UnaryExpressionType.Positive => (s, t), _ => ($"(~{s})", t)
                    };
                }
            case BinaryExpression b: return Binary(b);
            case FunctionCall fc: return Func(fc);
            case LeftFunctionCall lf: return ($"tsleft({Expr(lf.Parameters[0]).sql}, {Expr(lf.Parameters[1]).sql})", StrType(Expr(lf.Parameters[0]).t));
            case RightFunctionCall rf: return ($"tsright({Expr(rf.Parameters[0]).sql}, {Expr(rf.Parameters[1]).sql})", StrType(Expr(rf.Parameters[0]).t));
            // CAST and TRY_CAST translate alike, as do CONVERT and TRY_CONVERT. For an int target,
            // SQL Server raises an error on 'abc' (or gives NULL with TRY_), while SQLite's CAST
            // gives 0.
            case CastCall cc: return Convert(TType.Of(cc.DataType), cc.Parameter, null);
            case ConvertCall cv: return Convert(TType.Of(cv.DataType), cv.Parameter, cv.Style);
            case TryCastCall tc: return Convert(TType.Of(tc.DataType), tc.Parameter, null);
            case TryConvertCall tv: return Convert(TType.Of(tv.DataType), tv.Parameter, tv.Style);
            case SearchedCaseExpression sc:
                {
                    var sb = new StringBuilder("CASE"); TType t = null;
                    foreach (var w in sc.WhenClauses) { var (x, xt) = Expr(w.ThenExpression); t ??= xt; sb.Append($" WHEN {Bool(w.WhenExpression)} THEN {x}"); }
                    if (sc.ElseExpression != null) { var (x, xt) = Expr(sc.ElseExpression); t ??= xt; sb.Append($" ELSE {x}"); }
                    return (sb.Append(" END").ToString(), t);
                }
            case SimpleCaseExpression sc:
                {
                    var (input, it) = Expr(sc.InputExpression);
                    var sb = new StringBuilder($"CASE {input}{(it?.IsString == true ? " COLLATE NOCASE" : "")}"); TType t = null;
                    foreach (var w in sc.WhenClauses) { var (x, xt) = Expr(w.ThenExpression); t ??= xt; sb.Append($" WHEN {Expr(w.WhenExpression).sql} THEN {x}"); }
                    if (sc.ElseExpression != null) { var (x, xt) = Expr(sc.ElseExpression); t ??= xt; sb.Append($" ELSE {x}"); }
                    return (sb.Append(" END").ToString(), t);
                }
            case CoalesceExpression co:
                {
                    var xs = co.Expressions.Select(Expr).ToList();
                    return ($"coalesce({string.Join(", ", xs.Select(x => x.sql))})", xs.Select(x => x.t).FirstOrDefault(t => t != null));
                }
            case NullIfExpression ni: { var (a, t) = Expr(ni.FirstExpression); return ($"nullif({a}, {Expr(ni.SecondExpression).sql})", t); }
            case IIfCall ii: { var (a, t) = Expr(ii.ThenExpression); var (b, t2) = Expr(ii.ElseExpression); return ($"(CASE WHEN {Bool(ii.Predicate)} THEN {a} ELSE {b} END)", t ?? t2); }
            case ScalarSubquery sq: { var q = Query(sq.QueryExpression, out var cols); return ($"({q})", cols.Count > 0 ? cols[0].Type : null); }
            case ParameterlessCall pc:
                // Only CURRENT_TIMESTAMP is computed. Every other parameterless call, such as
                // SYSTEM_USER, yields 'dbo' here, while SQL Server returns the login or user name.
                return pc.ParameterlessCallType == ParameterlessCallType.CurrentTimestamp ? ("tsnow()", TType.DateTime) : ("'dbo'", TType.NVarChar);
        }
        throw Unsupported(e.GetType().Name);
    }

    static TType StrType(TType t) => t?.Name is "nvarchar" or "nchar" or "ntext" ? TType.NVarChar : TType.VarChar;

    (string, TType) Global(string name)
    {
        switch (name.ToUpperInvariant())
        {
            // @@IDENTITY and SCOPE_IDENTITY read the same session value here. In SQL Server,
            // @@IDENTITY also sees identities made by triggers and can differ.
            case "@@IDENTITY": return (Param(S.Identity), TType.Decimal38);
            case "@@ROWCOUNT": return (S.RowCount.ToString(), TType.Int);
            // Both are always 0 here. SQL Server gives the last statement's error number and the
            // last cursor fetch status, which is -1 past the last row.
            case "@@ERROR": case "@@FETCH_STATUS": return ("0", TType.Int);
            case "@@TRANCOUNT": return (S.TranCount.ToString(), TType.Int);
            case "@@SPID": return (S.Spid.ToString(), TType.Int);
            case "@@VERSION": return ("'Microsoft SQL Server (SQLite stand-in)'", TType.NVarChar);
            case "@@SERVERNAME": return ("'SQLSTANDIN'", TType.NVarChar);
        }
        throw Unsupported(name);
    }

    (string, TType) Column(ColumnReferenceExpression c)
    {
        if (c.ColumnType == ColumnType.Wildcard) return ("*", null);
        if (c.ColumnType != ColumnType.Regular) throw Unsupported(c.ColumnType.ToString());
        var ids = c.MultiPartIdentifier.Identifiers.Select(i => i.Value).ToList();
        string name = ids[^1], qual = ids.Count > 1 ? ids[^2] : null; bool qualFound = false;
        for (int s = scopes.Count - 1; s >= 0; s--)
            foreach (var src in scopes[s])
            {
                if (qual != null && !Eq(src.Alias, qual) && !Eq(src.Table, qual)) continue;
                qualFound = true;
                var col = src.Cols.FirstOrDefault(x => Eq(x.Name, name));
                if (col != null) return ($"{Id(src.Alias)}.{Id(col.Name)}", col.Type);
            }
        if (qual != null && qualFound) throw new SqlError($"Invalid column name '{name}'.", 207);
        return ((qual != null ? Id(qual) + "." : "") + Id(name), null);
    }

    static TType Promote(TType a, TType b)
    {
        if (a == null || b == null) return a ?? b;
        if (a.Name is "float" or "real" || b.Name is "float" or "real") return TType.Float;
        if (!a.IsInt && a.IsNumeric && a.Name != "bit" || !b.IsInt && b.IsNumeric && b.Name != "bit")
            return new TType("decimal", 0, 38, Math.Max(a.IsInt ? 0 : a.Name.Contains("money") ? 4 : a.S, b.IsInt ? 0 : b.Name.Contains("money") ? 4 : b.S));
        return a.Name == "bigint" || b.Name == "bigint" ? TType.BigInt : TType.Int;
    }

    (string, TType) Binary(BinaryExpression b)
    {
        var (a, ta) = Expr(b.FirstExpression); var (c, tc) = Expr(b.SecondExpression);
        bool sa = ta?.IsString == true, sc = tc?.IsString == true, na = ta?.IsNumeric == true, nc = tc?.IsNumeric == true;
        switch (b.BinaryExpressionType)
        {
            case BinaryExpressionType.Add:
                if ((sa && (sc || tc == null && b.SecondExpression is NullLiteral)) || (sc && ta == null && b.FirstExpression is NullLiteral))
                    return ($"({a} || {c})", ta?.Name == "nvarchar" || tc?.Name == "nvarchar" ? TType.NVarChar : TType.VarChar);
                if (ta?.IsDate == true && nc) return ($"tsdateadd('day', {c}, {a})", TType.DateTime);
                if (tc?.IsDate == true && na) return ($"tsdateadd('day', {a}, {c})", TType.DateTime);
                if ((na || sa) && (nc || sc)) return ($"({a} + {c})", Promote(na ? ta : null, nc ? tc : null));
                return ($"tsadd({a}, {c})", ta ?? tc);
            case BinaryExpressionType.Subtract:
                if (ta?.IsDate == true && nc) return ($"tsdateadd('day', -({c}), {a})", TType.DateTime);
                return ($"({a} - {c})", Promote(ta, tc));
            case BinaryExpressionType.Multiply: return ($"({a} * {c})", Promote(ta, tc));
            case BinaryExpressionType.Divide:
                var pt = Promote(ta, tc);
                return (pt != null && !pt.IsInt ? $"(CAST({a} AS REAL) / {c})" : $"({a} / {c})", pt);
            case BinaryExpressionType.Modulo: return ($"({a} % {c})", Promote(ta, tc));
            case BinaryExpressionType.BitwiseAnd: return ($"({a} & {c})", Promote(ta, tc));
            case BinaryExpressionType.BitwiseOr: return ($"({a} | {c})", Promote(ta, tc));
            case BinaryExpressionType.BitwiseXor: return ($"(({a} | {c}) - ({a} & {c}))", Promote(ta, tc));
        }
        throw Unsupported(b.BinaryExpressionType.ToString());
    }

    static string DatePartName(ScalarExpression e) => Functions.Norm(e switch
    {
        ColumnReferenceExpression c => c.MultiPartIdentifier.Identifiers.Last().Value,
        IdentifierLiteral i => i.Value,
        StringLiteral s => s.Value,
        _ => throw Unsupported("datepart " + e.GetType().Name)
    });

    /// <summary>An expression made to be a datetime in the canonical text form.</summary>
    string ToDate(ScalarExpression e, string sql, TType t)
    {
        if (t?.IsDate == true) return sql;
        if (e is StringLiteral sl && Conv.ParseDate(sl.Value) is DateTime d) return Conv.Quote(Conv.Canon(d));
        return $"dt({sql})";
    }

    string Coerce(ScalarExpression e, string sql, TType from, TType to)
    {
        if (to == null) return sql;
        if (to.IsDate) return ToDate(e, sql, from);
        if (to.Name == "bit" && from?.Name != "bit" && e is not IntegerLiteral && e is not NullLiteral) return $"tsbit({sql})";
        return sql;
    }

    (string, TType) Func(FunctionCall fc)
    {
        var name = fc.FunctionName.Value.ToUpperInvariant(); var ps = fc.Parameters;
        if (fc.CallTarget != null) throw Unsupported("user function " + name);
        (string sql, TType t) A(int i) => Expr(ps[i]);
        string Args() => string.Join(", ", ps.Select(p => Expr(p).sql));
        if (fc.OverClause != null)
        {
            var over = new List<string>();
            if (fc.OverClause.Partitions.Count > 0) over.Add("PARTITION BY " + string.Join(", ", fc.OverClause.Partitions.Select(p => Expr(p).sql)));
            if (fc.OverClause.OrderByClause != null) over.Add(OrderBy(fc.OverClause.OrderByClause).Trim());
            var inner = name is "ROW_NUMBER" or "RANK" or "DENSE_RANK" ? $"{name.ToLowerInvariant()}()" : Func(new FunctionCall { FunctionName = fc.FunctionName, Parameters = { }, UniqueRowFilter = fc.UniqueRowFilter }.With(ps)).Item1;
            return ($"{inner} OVER ({string.Join(" ", over)})", name is "ROW_NUMBER" or "RANK" or "DENSE_RANK" ? TType.BigInt : ps.Count > 0 ? A(0).t : TType.Int);
        }
        switch (name)
        {
            case "GETDATE": case "SYSDATETIME": case "CURRENT_TIMESTAMP": return ("tsnow()", TType.DateTime);
            case "GETUTCDATE": case "SYSUTCDATETIME": return ("tsutcnow()", TType.DateTime);
            case "ISNULL":
                {
                    var (a, ta) = A(0); var (b, tb) = A(1);
                    if (ta?.IsDate == true) b = ToDate(ps[1], b, tb);
                    return ($"ifnull({a}, {b})", ta ?? tb);
                }
            case "COALESCE": return ($"coalesce({Args()})", ps.Select(p => Expr(p).t).FirstOrDefault(t => t != null));
            case "LEN": return ($"length(rtrim(CAST({A(0).sql} AS TEXT)))", TType.Int);
            case "DATALENGTH": return ($"tsdatalength({A(0).sql})", TType.Int);
            // SQLite's substr counts a negative start from the end, so SUBSTRING('abc', -1, 3)
            // gives 'c' here but 'a' in SQL Server.
            case "SUBSTRING": return ($"substr({A(0).sql}, {A(1).sql}, {A(2).sql})", StrType(A(0).t));
            case "REPLACE": return ($"tsreplace({Args()})", StrType(A(0).t));
            case "CHARINDEX": return ($"tscharindex({Args()})", TType.Int);
            case "UPPER": return ($"tsupper({A(0).sql})", StrType(A(0).t));
            case "LOWER": return ($"tslower({A(0).sql})", StrType(A(0).t));
            case "LTRIM": case "RTRIM": case "TRIM": return ($"{name.ToLowerInvariant()}({A(0).sql})", StrType(A(0).t));
            case "ABS": case "SIGN": return ($"{name.ToLowerInvariant()}({A(0).sql})", A(0).t);
            // SQLite's round takes a negative digit count as 0, so ROUND(1234, -2) gives 1234.0
            // here but 1200 in SQL Server.
            case "ROUND": return ($"round({A(0).sql}, {A(1).sql})", A(0).t);
            case "FLOOR": case "CEILING": return ($"ts{name.ToLowerInvariant()}({A(0).sql})", A(0).t);
            // SQL Server's POWER returns the type of its first argument (int for POWER(2, 3)), but
            // here the result is always typed float.
            case "POWER": return ($"tspower({Args()})", TType.Float);
            case "SQRT": return ($"tspower({A(0).sql}, 0.5)", TType.Float);
            case "DATEADD": { var (d, td) = A(2); return ($"tsdateadd('{DatePartName(ps[0])}', {A(1).sql}, {ToDate(ps[2], d, td)})", TType.DateTime); }
            case "DATEDIFF": return ($"tsdatediff('{DatePartName(ps[0])}', {A(1).sql}, {A(2).sql})", TType.Int);
            case "DATEPART": return ($"tsdatepart('{DatePartName(ps[0])}', {A(1).sql})", TType.Int);
            case "DATENAME": return ($"tsdatename('{DatePartName(ps[0])}', {A(1).sql})", TType.NVarChar);
            case "YEAR": case "MONTH": case "DAY": return ($"tsdatepart('{name.ToLowerInvariant()}', {A(0).sql})", TType.Int);
            case "NEWID": return ("tsnewid()", TType.Guid);
            case "SCOPE_IDENTITY": return (Param(S.Identity), TType.Decimal38);
            case "IDENT_CURRENT":
                {
                    var (db, t) = Session.SplitName(((StringLiteral)ps[0]).Value);
                    // sqlite_sequence has a row only after the first insert or a seed other than
                    // 1. For an empty table this gives NULL with seed 1, or 99 with seed 100,
                    // where SQL Server gives the seed.
                    return ($"(SELECT seq FROM {Id(S.Attach(db ?? Db))}.sqlite_sequence WHERE name = {Conv.Quote(t)} COLLATE NOCASE)", TType.Decimal38);
                }
            case "COUNT": case "COUNT_BIG":
                {
                    var arg = ps.Count == 1 && ps[0] is ColumnReferenceExpression { ColumnType: ColumnType.Wildcard } ? "*" : (fc.UniqueRowFilter == UniqueRowFilter.Distinct ? "DISTINCT " : "") + A(0).sql;
                    return ($"count({arg})", name == "COUNT" ? TType.Int : TType.BigInt);
                }
            case "SUM": case "MIN": case "MAX": case "AVG":
                {
                    var (a, t) = A(0); var d = fc.UniqueRowFilter == UniqueRowFilter.Distinct ? "DISTINCT " : "";
                    if (name == "AVG" && t?.IsInt == true) return ($"CAST(avg({d}{a}) AS INTEGER)", t);
                    if (name == "SUM" && t != null && t.IsNumeric && !t.IsInt && t.Name is not ("float" or "real")) t = new TType("decimal", 0, 38, t.Name.Contains("money") ? 4 : t.S);
                    // SUM becomes SQLite's total(), which gives 0.0 over no rows or only NULLs.
                    // SQL Server's SUM gives NULL then.
                    return ($"{(name == "SUM" ? "total" : name.ToLowerInvariant())}({d}{a})", t);
                }
            case "DB_NAME": return (Conv.Quote(Db), TType.NVarChar);
            case "DB_ID":
                {
                    // DB_ID() here is fixed at 1 whatever the current database. SQL Server returns
                    // the current database's id.
                    if (ps.Count == 0) return ("1", TType.Int);
                    if (ps[0] is not StringLiteral dl) throw Unsupported("DB_ID of an expression");
                    // The id comes from a .NET string hash, which is randomised per process. It
                    // can therefore change between runs and does not match database_id from
                    // sys.databases here.
                    return (S.Server.FindDatabase(dl.Value) != null ? Math.Abs(S.Server.FindDatabase(dl.Value).ToLowerInvariant().GetHashCode() % 30000 + 5).ToString() : "NULL", TType.Int);
                }
            // OBJECTPROPERTY always gives 1 here. SQL Server returns the property's value, or NULL
            // for an unknown object or property.
            case "OBJECTPROPERTY": return ("1", TType.Int);
            case "OBJECT_ID":
                {
                    if (ps[0] is not StringLiteral sl) throw Unsupported("OBJECT_ID of an expression");
                    var (db, t) = Session.SplitName(sl.Value);
                    var cat = Catalog(S.Attach(db ?? Db), "sysobjects").Value.sql;
                    return ($"(SELECT id FROM {cat} WHERE name = {Conv.Quote(t)} COLLATE NOCASE)", TType.Int);
                }
            case "ISNUMERIC": return ($"tsisnumeric({A(0).sql})", TType.Int);
            case "REPLICATE": return ($"tsreplicate({Args()})", StrType(A(0).t));
            case "SPACE": return ($"tsreplicate(' ', {A(0).sql})", TType.VarChar);
            case "CONCAT": return ($"tsconcat({Args()})", TType.NVarChar);
            case "CHAR": case "NCHAR": return ($"char({A(0).sql})", TType.NVarChar);
            case "ASCII": case "UNICODE": return ($"unicode({A(0).sql})", TType.Int);
        }
        // SQL Server rejects an unknown function name. Here the name goes lowercased to SQLite,
        // which errors in its own words or runs its own function of that name.
        return ($"{name.ToLowerInvariant()}({Args()})", null);
    }

    (string, TType) Convert(TType target, ScalarExpression x, ScalarExpression style)
    {
        var (s, t) = Expr(x);
        if (target.IsString)
        {
            int len = target.Len == 0 ? 30 : Math.Max(0, target.Len);
            var tt = target.Len == 0 ? target with { Len = 30 } : target;
            if (t?.IsDate == true || t == null && style != null)
                return ($"tsfmt({s}, {(style != null ? Expr(style).sql : "0")}, {len})", tt);
            int scale = t != null && t.IsNumeric && !t.IsInt && t.Name is not ("float" or "real") ? (t.Name.Contains("money") ? 2 : t.S) : -1;
            return ($"tsstr({s}, {scale}, {len})", tt);
        }
        if (target.IsInt) return ($"CAST({s} AS INTEGER)", target);
        if (target.Name == "bit") return ($"tsbit({s})", target);
        if (target.IsNumeric && target.Name is not ("float" or "real"))
            return ($"round(CAST({s} AS REAL), {(target.Name.Contains("money") ? 4 : target.S)})", target);
        if (target.Name is "float" or "real") return ($"CAST({s} AS REAL)", target);
        if (target.IsDate)
        {
            var d = ToDate(x, s, t);
            return (target.Name == "date" ? $"tsdate({d})" : d, target);
        }
        if (target.IsBinary) return ($"CAST({s} AS BLOB)", target);
        return (s, target);
    }

    // ------------------------------------------------------------------ predicates
    public string Bool(BooleanExpression b)
    {
        switch (b)
        {
            case BooleanBinaryExpression bb:
                return $"({Bool(bb.FirstExpression)} {(bb.BinaryExpressionType == BooleanBinaryExpressionType.And ? "AND" : "OR")} {Bool(bb.SecondExpression)})";
            case BooleanNotExpression n: return $"NOT ({Bool(n.Expression)})";
            case BooleanParenthesisExpression p: return $"({Bool(p.Expression)})";
            case BooleanComparisonExpression c:
                {
                    var op = c.ComparisonType switch
                    {
                        BooleanComparisonType.Equals => "=", BooleanComparisonType.GreaterThan => ">", BooleanComparisonType.LessThan => "<",
                        BooleanComparisonType.GreaterThanOrEqualTo or BooleanComparisonType.NotLessThan => ">=",
                        BooleanComparisonType.LessThanOrEqualTo or BooleanComparisonType.NotGreaterThan => "<=",
                        BooleanComparisonType.NotEqualToBrackets or BooleanComparisonType.NotEqualToExclamation => "<>",
                        _ => throw Unsupported("comparison " + c.ComparisonType)
                    };
                    var (l, r, coll) = Operands(c.FirstExpression, c.SecondExpression);
                    return $"{l}{coll} {op} {r}";
                }
            case BooleanIsNullExpression n: return $"{Expr(n.Expression).sql} IS {(n.IsNot ? "NOT " : "")}NULL";
            case InPredicate ip:
                {
                    var (a, ta) = Expr(ip.Expression);
                    string items = ip.Subquery != null ? Query(ip.Subquery.QueryExpression, out _)
                        : string.Join(", ", ip.Values.Select(v => { var (s, t) = Expr(v); return ta?.IsDate == true ? ToDate(v, s, t) : s; }));
                    return $"{a}{(ta == null || ta.IsString ? " COLLATE NOCASE" : "")} {(ip.NotDefined ? "NOT " : "")}IN ({items})";
                }
            case LikePredicate lp:
                // SQLite's LIKE knows only % and _, so T-SQL bracket classes such as [a-c] match
                // as literal text.
                return $"{Expr(lp.FirstExpression).sql} {(lp.NotDefined ? "NOT " : "")}LIKE {Expr(lp.SecondExpression).sql}" +
                       (lp.EscapeExpression != null ? $" ESCAPE {Expr(lp.EscapeExpression).sql}" : "");
            case ExistsPredicate ep: return $"EXISTS ({Query(ep.Subquery.QueryExpression, out _)})";
            case BooleanTernaryExpression bt:
                {
                    var (a, lo, coll) = Operands(bt.FirstExpression, bt.SecondExpression);
                    var (_, hi, _) = Operands(bt.FirstExpression, bt.ThirdExpression);
                    return $"{a}{coll} {(bt.TernaryExpressionType == BooleanTernaryExpressionType.NotBetween ? "NOT " : "")}BETWEEN {lo} AND {hi}";
                }
        }
        throw Unsupported(b.GetType().Name);
    }

    /// <summary>Both sides of a comparison: datetimes normalised, text compared case-insensitively, string vs number as numbers.</summary>
    (string, string, string) Operands(ScalarExpression x, ScalarExpression y)
    {
        var (a, ta) = Expr(x); var (b, tb) = Expr(y);
        if (ta?.IsDate == true && tb?.IsDate != true) b = ToDate(y, b, tb);
        else if (tb?.IsDate == true && ta?.IsDate != true) a = ToDate(x, a, ta);
        bool na = ta?.IsNumeric == true, nb = tb?.IsNumeric == true;
        if (na && tb?.IsString == true && y is not ColumnReferenceExpression) b = $"CAST({b} AS NUMERIC)";
        if (nb && ta?.IsString == true && x is not ColumnReferenceExpression) a = $"CAST({a} AS NUMERIC)";
        bool text = !(na || nb || ta?.IsDate == true || tb?.IsDate == true || ta?.IsBinary == true || tb?.IsBinary == true);
        return (a, b, text ? " COLLATE NOCASE" : "");
    }

    // ------------------------------------------------------------------ data modification
    public (string sql, bool identity) Dml(DataModificationStatement st)
    {
        if (st.WithCtesAndXmlNamespaces != null) throw Unsupported("WITH (common table expressions)");
        switch (st)
        {
            case InsertStatement i: return Insert(i.InsertSpecification);
            case UpdateStatement u: return (Update(u.UpdateSpecification), false);
            case DeleteStatement d: return (Delete(d.DeleteSpecification), false);
        }
        throw Unsupported(st.GetType().Name);
    }

    (TableInfo info, string sql) Target(TableReference t)
    {
        if (t is not NamedTableReference n) throw Unsupported("this DML target");
        var (sql, _, info) = Resolve(n.SchemaObject);
        if (info == null || info.IsView) throw Unsupported("changing a view or catalog view");
        return (info, sql);
    }

    (string, bool) Insert(InsertSpecification s)
    {
        if (s.OutputClause != null || s.OutputIntoClause != null) throw Unsupported("OUTPUT");
        var (info, table) = Target(s.Target);
        var cols = s.Columns.Count > 0
            ? s.Columns.Select(c => info.Find(c.MultiPartIdentifier.Identifiers.Last().Value) ?? throw new SqlError($"Invalid column name '{c.MultiPartIdentifier.Identifiers.Last().Value}'.", 207)).ToList()
            : info.Cols.Where(c => !Eq(c.Name, info.Identity)).ToList();
        var head = $"INSERT INTO {table} ({string.Join(", ", cols.Select(c => Id(c.Name)))}) ";
        switch (s.InsertSource)
        {
            case ValuesInsertSource v when v.IsDefaultValues: return ($"INSERT INTO {table} DEFAULT VALUES", info.Identity != null);
            case ValuesInsertSource v:
                {
                    scopes.Add(new List<Source>());
                    var rows = v.RowValues.Select(r =>
                    {
                        if (r.ColumnValues.Count != cols.Count) throw new SqlError("There are fewer columns in the INSERT statement than values specified in the VALUES clause, or the reverse.", 109, 15);
                        return "(" + string.Join(", ", r.ColumnValues.Select((e, k) =>
                        {
                            if (e is DefaultLiteral) throw Unsupported("DEFAULT in VALUES");
                            var (sql, t) = Expr(e); return Coerce(e, sql, t, cols[k].Type);
                        })) + ")";
                    }).ToList();
                    scopes.RemoveAt(scopes.Count - 1);
                    return (head + "VALUES " + string.Join(", ", rows), info.Identity != null);
                }
            case SelectInsertSource ss:
                return (head + Query(ss.Select, out _, cols.Select(c => c.Type).ToList()), info.Identity != null);
        }
        throw Unsupported("INSERT ... EXEC");
    }

    string SetClauses(IList<SetClause> sets, TableInfo info) => string.Join(", ", sets.Select(sc =>
    {
        if (sc is not AssignmentSetClause a || a.Column == null) throw Unsupported("this SET clause");
        var cname = a.Column.MultiPartIdentifier.Identifiers.Last().Value;
        var col = info.Find(cname) ?? throw new SqlError($"Invalid column name '{cname}'.", 207);
        ScalarExpression e = a.NewValue;
        if (a.AssignmentKind != AssignmentKind.Equals)
            e = new BinaryExpression
            {
                FirstExpression = a.Column, SecondExpression = new ParenthesisExpression { Expression = a.NewValue },
                BinaryExpressionType = a.AssignmentKind switch
                {
                    AssignmentKind.AddEquals => BinaryExpressionType.Add, AssignmentKind.SubtractEquals => BinaryExpressionType.Subtract,
                    AssignmentKind.MultiplyEquals => BinaryExpressionType.Multiply, _ => BinaryExpressionType.Divide
                }
            };
        var (sql, t) = Expr(e);
        return $"{Id(col.Name)} = {Coerce(e, sql, t, col.Type)}";
    }));

    /// <summary>Finds the DML target among the FROM sources (UPDATE a SET .. FROM T a JOIN ..).</summary>
    (Source src, string from, string where) FromTarget(TableReference target, FromClause fromClause, WhereClause wc)
    {
        var n = (NamedTableReference)target; var tn = n.SchemaObject.BaseIdentifier.Value;
        var from = string.Join(", ", fromClause.TableReferences.Select(TableRef));
        var src = Top.FirstOrDefault(s => Eq(s.Alias, tn)) ?? Top.FirstOrDefault(s => Eq(s.Table, tn) && s.Info != null)
            ?? throw new SqlError($"The object '{tn}' is not among the FROM tables.", 208);
        if (src.Info == null || src.Info.IsView) throw Unsupported("changing a view");
        return (src, from, wc?.SearchCondition != null ? Bool(wc.SearchCondition) : "1=1");
    }

    string Limit(TopRowFilter top, string table, string alias, string where)
    {
        if (top == null) return where.Length > 0 ? " WHERE " + where : "";
        return $" WHERE rowid IN (SELECT {Id(alias)}.rowid FROM {table} AS {Id(alias)}{(where.Length > 0 ? " WHERE " + where : "")} LIMIT {Expr(top.Expression).sql})";
    }

    string Update(UpdateSpecification s)
    {
        if (s.OutputClause != null || s.OutputIntoClause != null) throw Unsupported("OUTPUT");
        scopes.Add(new List<Source>());
        try
        {
            if (s.FromClause == null)
            {
                var (info, table) = Target(s.Target);
                Top.Add(new Source { Alias = info.Name, Table = info.Name, Cols = info.Cols, Info = info });
                var sets = SetClauses(s.SetClauses, info);
                var where = s.WhereClause?.SearchCondition != null ? Bool(s.WhereClause.SearchCondition) : "";
                return $"UPDATE {table} AS {Id(info.Name)} SET {sets}{Limit(s.TopRowFilter, table, info.Name, where)}";
            }
            var (src, from, w) = FromTarget(s.Target, s.FromClause, s.WhereClause);
            if (s.TopRowFilter != null) throw Unsupported("UPDATE TOP with FROM");
            var parts = s.SetClauses.Select(sc =>
            {
                var one = SetClauses(new List<SetClause> { sc }, src.Info); int eq = one.IndexOf(" = ");
                return $"{one[..eq]} = (SELECT {one[(eq + 3)..]} FROM {from} WHERE ({w}) AND {Id(src.Alias)}.rowid = \"__u\".rowid)";
            });
            return $"UPDATE {src.Sql} AS \"__u\" SET {string.Join(", ", parts)} WHERE \"__u\".rowid IN (SELECT {Id(src.Alias)}.rowid FROM {from} WHERE {w})";
        }
        finally { scopes.RemoveAt(scopes.Count - 1); }
    }

    string Delete(DeleteSpecification s)
    {
        if (s.OutputClause != null || s.OutputIntoClause != null) throw Unsupported("OUTPUT");
        scopes.Add(new List<Source>());
        try
        {
            if (s.FromClause == null)
            {
                var (info, table) = Target(s.Target);
                Top.Add(new Source { Alias = info.Name, Table = info.Name, Cols = info.Cols, Info = info });
                var where = s.WhereClause?.SearchCondition != null ? Bool(s.WhereClause.SearchCondition) : "";
                return $"DELETE FROM {table} AS {Id(info.Name)}{Limit(s.TopRowFilter, table, info.Name, where)}";
            }
            var (src, from, w) = FromTarget(s.Target, s.FromClause, s.WhereClause);
            return $"DELETE FROM {src.Sql} WHERE rowid IN (SELECT {Id(src.Alias)}.rowid FROM {from} WHERE {w}{(s.TopRowFilter != null ? " LIMIT " + Expr(s.TopRowFilter.Expression).sql : "")})";
        }
        finally { scopes.RemoveAt(scopes.Count - 1); }
    }

    // ------------------------------------------------------------------ schema
    public IEnumerable<string> Ddl(TSqlStatement st)
    {
        switch (st)
        {
            case CreateTableStatement c: return CreateTable(c);
            case AlterTableAddTableElementStatement a: return AlterAdd(a);
            case DropTableStatement d:
                return d.Objects.Select(o =>
                {
                    if (o.BaseIdentifier.Value.StartsWith('#')) return $"DROP TABLE {(d.IsIfExists ? "IF EXISTS " : "")}temp.{Id(o.BaseIdentifier.Value)}";
                    var info = S.GetTable(o.DatabaseIdentifier?.Value ?? Db, o.BaseIdentifier.Value);
                    if (info == null || info.IsView)
                        return d.IsIfExists ? "SELECT 1" : throw new SqlError($"Cannot drop the table '{o.BaseIdentifier.Value}', because it does not exist or you do not have permission.", 3701, 11);
                    return $"DROP TABLE {Id(info.Db)}.{Id(info.Name)}";
                }).ToList();
            case CreateIndexStatement ci:
                {
                    var (info, _) = Target(new NamedTableReference { SchemaObject = ci.OnName });
                    var cols = string.Join(", ", ci.Columns.Select(c => Id(c.Column.MultiPartIdentifier.Identifiers.Last().Value) + (c.SortOrder == SortOrder.Descending ? " DESC" : "")));
                    // IF NOT EXISTS makes a duplicate index name a silent no-op, where SQL Server
                    // raises an error.
                    return new[] { $"CREATE {(ci.Unique ? "UNIQUE " : "")}INDEX IF NOT EXISTS {Id(info.Db)}.{Id(ci.Name.Value)} ON {Id(info.Name)} ({cols})" };
                }
            // SQL Server's TRUNCATE TABLE resets the identity to its seed. This DELETE leaves
            // sqlite_sequence alone, so new identities continue from the last value.
            case TruncateTableStatement t: { var (_, table) = Target(new NamedTableReference { SchemaObject = t.TableName }); return new[] { $"DELETE FROM {table}" }; }
            case AlterTableDropTableElementStatement ad:
                {
                    var (_, table) = Target(new NamedTableReference { SchemaObject = ad.SchemaObjectName });
                    return ad.AlterTableDropTableElements.Where(e => e.TableElementType == TableElementType.Column)
                        .Select(e => $"ALTER TABLE {table} DROP COLUMN {Id(e.Name.Value)}").ToList();
                }
        }
        throw Unsupported(st.GetType().Name);
    }

    List<string> CreateTable(CreateTableStatement c)
    {
        var n = c.SchemaObjectName; var name = n.BaseIdentifier.Value; bool temp = name.StartsWith('#');
        var db = temp ? "temp" : S.Attach(n.DatabaseIdentifier?.Value ?? Db);
        if (!temp && S.GetTable(db, name) != null) throw new SqlError($"There is already an object named '{name}' in the database.", 2714);
        var def = c.Definition;
        var identity = def.ColumnDefinitions.FirstOrDefault(cd => cd.IdentityOptions != null);
        var lines = def.ColumnDefinitions.Select(cd => ColumnDef(cd, identity, false)).ToList();
        foreach (var tc in def.TableConstraints.OfType<UniqueConstraintDefinition>())
        {
            var names = tc.Columns.Select(cw => cw.Column.MultiPartIdentifier.Identifiers.Last().Value).ToList();
            if (identity != null && tc.IsPrimaryKey && names.Count == 1 && Eq(names[0], identity.ColumnIdentifier.Value)) continue;
            lines.Add($"{(tc.IsPrimaryKey && identity == null ? "PRIMARY KEY" : "UNIQUE")} ({string.Join(", ", names.Select(Id))})");
        }
        var res = new List<string> { $"CREATE TABLE {(temp ? "temp" : Id(db))}.{Id(name)} ({string.Join(", ", lines)})" };
        var seed = identity?.IdentityOptions.IdentitySeed;
        if (seed != null && Conv.ToLong(Expr(seed).sql) is long sv && sv != 1)
            res.Add($"INSERT INTO {(temp ? "temp" : Id(db))}.sqlite_sequence(name, seq) VALUES ({Conv.Quote(name)}, {sv - 1})");
        return res;
    }

    string ColumnDef(ColumnDefinition cd, ColumnDefinition identity, bool alter)
    {
        if (cd.DataType == null) throw Unsupported("computed column");
        var t = TType.Of(cd.DataType);
        var sb = new StringBuilder(Id(cd.ColumnIdentifier.Value)).Append(' ');
        var unique = cd.Constraints.OfType<UniqueConstraintDefinition>().FirstOrDefault();
        // The identity column always becomes the primary key, and only its seed is read, so an
        // increment other than 1 still counts by 1 here.
        if (cd == identity) sb.Append("INTEGER PRIMARY KEY AUTOINCREMENT");
        else
        {
            sb.Append(t.Decl());
            if (unique != null && !alter) sb.Append(unique.IsPrimaryKey && identity == null ? " PRIMARY KEY" : " UNIQUE");
        }
        if (cd.Constraints.OfType<NullableConstraintDefinition>().Any(x => !x.Nullable)) sb.Append(" NOT NULL");
        if (cd.DefaultConstraint != null) sb.Append(" DEFAULT ").Append(DefaultSql(cd.DefaultConstraint.Expression, t));
        // NOCASE folds only ASCII letters, so 'É' and 'é' compare unequal here, unlike under SQL
        // Server's default case-insensitive collation.
        if (t.IsString) sb.Append(" COLLATE NOCASE");
        return sb.ToString();
    }

    string DefaultSql(ScalarExpression e, TType t)
    {
        while (e is ParenthesisExpression p) e = p.Expression;
        switch (e)
        {
            case StringLiteral s: return Conv.Quote(t.IsDate && Conv.ParseDate(s.Value) is DateTime d ? Conv.Canon(d) : s.Value);
            case IntegerLiteral or NumericLiteral or RealLiteral: return ((Literal)e).Value;
            case UnaryExpression { UnaryExpressionType: UnaryExpressionType.Negative, Expression: Literal l }: return "-" + l.Value;
            case NullLiteral: return "NULL";
            case ParameterlessCall { ParameterlessCallType: ParameterlessCallType.CurrentTimestamp }:
            case FunctionCall f when f.FunctionName.Value.ToUpperInvariant() is "GETDATE" or "SYSDATETIME":
                return "(strftime('%Y-%m-%d %H:%M:%f','now','localtime'))";
            case FunctionCall f when f.FunctionName.Value.ToUpperInvariant() is "GETUTCDATE" or "SYSUTCDATETIME":
                return "(strftime('%Y-%m-%d %H:%M:%f','now'))";
            case FunctionCall f when f.FunctionName.Value.ToUpperInvariant() == "NEWID":
                return "(upper(hex(randomblob(4))||'-'||hex(randomblob(2))||'-'||hex(randomblob(2))||'-'||hex(randomblob(2))||'-'||hex(randomblob(6))))";
        }
        return "(" + Expr(e).sql + ")";
    }

    /// <summary>One statement per column, made lazily: each sees the table as the previous one left it.</summary>
    IEnumerable<string> AlterAdd(AlterTableAddTableElementStatement a)
    {
        foreach (var cd in a.Definition.ColumnDefinitions)
        {
            var (info, table) = Target(new NamedTableReference { SchemaObject = a.SchemaObjectName });
            if (info.Find(cd.ColumnIdentifier.Value) != null)
                throw new SqlError($"Column names in each table must be unique. Column name '{cd.ColumnIdentifier.Value}' in table '{info.Name}' is specified more than once.", 2705);
            var def = ColumnDef(cd, null, true);
            if (!def.Contains("DEFAULT (")) yield return $"ALTER TABLE {table} ADD COLUMN {def}";
            else
            {
                // SQLite cannot ADD a column whose default is an expression: rebuild the table with it.
                var d = Id(info.Db);
                var create = (string)S.Query($"SELECT sql FROM {d}.sqlite_master WHERE type='table' AND name = $n", new[] { new SqliteParameter("$n", info.Name) })[0][0];
                int open = create.IndexOf('('), close = create.LastIndexOf(')');
                var tmp = Id(info.Name + "__rebuild"); var cols = string.Join(", ", info.Cols.Select(c => Id(c.Name)));
                yield return $"CREATE TABLE {d}.{tmp} ({create.Substring(open + 1, close - open - 1)}, {def})";
                yield return $"INSERT INTO {d}.{tmp} ({cols}) SELECT {cols} FROM {table}";
                yield return $"DROP TABLE {table}";
                yield return $"ALTER TABLE {d}.{tmp} RENAME TO {Id(info.Name)}";
            }
            S.SchemaChanged();
        }
    }
}

static class FragmentExtensions
{
    public static FunctionCall With(this FunctionCall f, IList<ScalarExpression> ps) { foreach (var p in ps) f.Parameters.Add(p); return f; }
}
