// Stand-in for Microsoft SQL Server, used because SQL Server cannot be had on these machines.
// This file: the interpreter. Batches and procedure bodies are parsed by ScriptDom and run statement by
// statement; queries and DML go through Translator.cs to SQLite, control flow and variables are run here.
using Microsoft.Data.Sqlite;
using Microsoft.SqlServer.TransactSql.ScriptDom;

namespace SqlServerStandIn;

public partial class Session
{
    const ushort DoneCount = 0x10, DoneError = 0x02;
    readonly Dictionary<int, (string decl, string text)> prepared = new();

    /// <summary>Runs a SQL batch (text); GO separates batches. Errors end the batch and go to the client.</summary>
    public void ExecuteBatchText(string text, TokenWriter w, bool script) => RunText(text, new Frame { Text = text }, w, false);

    void RunText(string text, Frame frame, TokenWriter w, bool nested)
    {
        // The whole text, every GO-separated batch included, is parsed before any of it runs, so a
        // syntax error anywhere stops all batches. SQL Server itself does not accept GO, which
        // client tools split on.
        var parsed = Server.Parse(text, out var errors);
        if (errors.Count > 0)
        {
            var e = errors[0];
            if (nested) throw new SqlError($"Incorrect syntax near line {e.Line}: {e.Message}", 102, 15);
            w.Error(102, 15, 1, $"Incorrect syntax (line {e.Line}, column {e.Column}): {e.Message}", null, e.Line);
            w.Done(DoneError, 0, 0); return;
        }
        foreach (var batch in parsed.Batches)
        {
            var f = batch == parsed.Batches[0] ? frame : new Frame { Text = text, InProc = frame.InProc, Depth = frame.Depth };
            f.Text = text;
            if (nested) { ExecList(batch.Statements, f, w); continue; }
            // Any error here ends the rest of the batch. In SQL Server many errors, such as a
            // constraint violation, end only the statement, and the batch goes on.
            try { ExecList(batch.Statements, f, w); }
            catch (SqlError e) { w.Error(e.Number, e.Class, 1, e.Message); w.Done(DoneError, 0, 0); return; }
            catch (Exception e) when (e is NotSupportedException or InvalidOperationException or FormatException or OverflowException or InvalidCastException)
            { w.Error(50000, 16, 1, e.Message); w.Done(DoneError, 0, 0); return; }
        }
    }

    /// <summary>An RPC request: sp_executesql or a stored procedure by name.</summary>
    public void ExecuteRpc(string name, List<RpcParam> ps, TokenWriter w)
    {
        var frame = new Frame { InProc = true, Depth = 1 };
        var outputs = new List<(int ordinal, RpcParam p, string var)>();
        try
        {
            string lname = name.ToLowerInvariant(); int first = 2; string text = null, decl = null; int handle = 0;
            switch (lname)
            {
                case "sp_executesql": text = Conv.ToStr(ps[0].Value) ?? ""; decl = ps.Count > 1 ? Conv.ToStr(ps[1].Value) : null; break;
                case "sp_prepare": case "sp_prepexec":
                    handle = prepared.Count + 1; prepared[handle] = (Conv.ToStr(ps[1].Value), Conv.ToStr(ps[2].Value));
                    if (lname == "sp_prepare") { w.ReturnStatus(0); w.ReturnValue(0, ps[0].Name, new TdsType { Code = 0x26, MaxLen = 4 }, (long)handle); w.Done(0, 0, 0, 0xFE); return; }
                    (decl, text) = prepared[handle]; first = 3; break;
                case "sp_execute":
                    if (!prepared.TryGetValue((int)(Conv.ToLong(ps[0].Value) ?? 0), out var pr)) throw new SqlError("Could not find prepared statement with handle " + ps[0].Value + ".", 8179);
                    (decl, text) = pr; first = 1; break;
                case "sp_unprepare": prepared.Remove((int)(Conv.ToLong(ps[0].Value) ?? 0)); w.Done(0, 0, 0, 0xFE); return;
            }
            if (text != null)
            {
                DeclareParams(decl, frame);
                for (int i = first; i < ps.Count; i++)
                {
                    var pn = string.IsNullOrEmpty(ps[i].Name) ? frame.Vars.Keys.ElementAt(i - first) : ps[i].Name.StartsWith('@') ? ps[i].Name : "@" + ps[i].Name;
                    if (!frame.Vars.TryGetValue(pn, out var v)) frame.Vars[pn] = v = new Var { Type = null };
                    v.Value = Conv.ToVar(ps[i].Value, v.Type);
                    if (ps[i].IsOutput) outputs.Add((i, ps[i], pn));
                }
                frame.Text = text;
                RunText(text, frame, w, true);
                w.ReturnStatus(0);
                if (lname == "sp_prepexec") w.ReturnValue(0, ps[0].Name, new TdsType { Code = 0x26, MaxLen = 4 }, (long)handle);
            }
            else
            {
                var args = new List<(string name, object value, bool output)>();
                foreach (var p in ps) args.Add((string.IsNullOrEmpty(p.Name) ? null : p.Name.StartsWith('@') ? p.Name : "@" + p.Name, p.Value, p.IsOutput));
                var (db, proc) = SplitName(name);
                var result = CallProcedure(db, proc, args, frame, w);
                w.ReturnStatus((int)result.ret);
                for (int i = 0; i < ps.Count; i++)
                    if (ps[i].IsOutput && result.outs.TryGetValue(i, out var v)) w.ReturnValue(i, args[i].name, OutType(ps[i].Type, v), v);
                w.Done(0, 0, 0, 0xFE);
                return;
            }
            foreach (var (ordinal, p, var) in outputs) w.ReturnValue(ordinal, var, OutType(p.Type, frame.Vars[var].Value), frame.Vars[var].Value);
            w.Done(0, 0, 0, 0xFE);
        }
        catch (SqlError e) { w.Error(e.Number, e.Class, 1, e.Message, name); w.Done(DoneError, 0, 0, 0xFE); }
        catch (Exception e) when (e is NotSupportedException or InvalidOperationException or FormatException or OverflowException or InvalidCastException or ArgumentException)
        { w.Error(50000, 16, 1, e.Message, name); w.Done(DoneError, 0, 0, 0xFE); }
    }

    /// <summary>The parameter list of sp_executesql ("@a int, @b varchar(10) OUTPUT"), read as a procedure header.</summary>
    static void DeclareParams(string decl, Frame f)
    {
        if (string.IsNullOrWhiteSpace(decl)) return;
        var b = Server.Parse("CREATE PROCEDURE __p " + decl + " AS RETURN", out var errs);
        if (errs.Count > 0) throw new SqlError("Incorrect syntax in the parameter list of sp_executesql: " + errs[0].Message, 102, 15);
        foreach (var p in ((ProcedureStatementBody)b.Batches[0].Statements[0]).Parameters)
            f.Vars[p.VariableName.Value] = new Var { Type = TType.Of(p.DataType) };
    }

    static TdsType OutType(TdsType client, object v)
    {
        switch (client.Code)
        {
            case 0x26: case 0x68: case 0x6D: case 0x6F: case 0x24: case 0x6A: case 0x6C:
                return client.Code == 0x6C ? new TdsType { Code = 0x6A, MaxLen = 17, Prec = client.Prec, Scale = client.Scale } : client;
            case 0x30: return new TdsType { Code = 0x26, MaxLen = 1 };
            case 0x34: return new TdsType { Code = 0x26, MaxLen = 2 };
            case 0x38: return new TdsType { Code = 0x26, MaxLen = 4 };
            case 0x7F: return new TdsType { Code = 0x26, MaxLen = 8 };
            case 0x32: return new TdsType { Code = 0x68, MaxLen = 1 };
            case 0x3B: case 0x3E: return new TdsType { Code = 0x6D, MaxLen = 8 };
            case 0x6E: case 0x3C: case 0x7A: return new TdsType { Code = 0x6A, MaxLen = 17, Prec = 19, Scale = 4 };
            case 0x3A: case 0x3D: case 0x28: case 0x2A: case 0x2B: return new TdsType { Code = 0x6F, MaxLen = 8 };
            case 0xA5: case 0xAD: case 0x22: return TdsType.For(TType.VarBinary, v is byte[] b && b.Length > 8000 || client.Plp);
            default: return TdsType.For(TType.NVarChar, v is string s && s.Length > 4000 || client.Plp);
        }
    }

    public static (string db, string name) SplitName(string name)
    {
        var parts = new List<string>(); var cur = new System.Text.StringBuilder(); bool br = false;
        foreach (var ch in name.Trim())
        {
            if (ch == '[' && !br) br = true; else if (ch == ']' && br) br = false;
            else if (ch == '.' && !br) { parts.Add(cur.ToString()); cur.Clear(); }
            else cur.Append(ch);
        }
        parts.Add(cur.ToString());
        return (parts.Count >= 3 && parts[^3].Length > 0 ? parts[^3] : null, parts[^1]);
    }

    /// <summary>Runs a stored procedure: binds arguments (by name or position), returns status and OUTPUT values by argument index.</summary>
    (long ret, Dictionary<int, object> outs) CallProcedure(string db, string name, List<(string name, object value, bool output)> args, Frame caller, TokenWriter w)
    {
        db ??= CurrentDb;
        var def = GetObject(db, name, "P") ?? throw new SqlError($"Could not find stored procedure '{name}'.", 2812);
        var body = (ProcedureStatementBody)Server.Parse(def, out _).Batches[0].Statements[0];
        var f = new Frame { InProc = true, Depth = caller.Depth + 1, Text = def };
        var paramIndex = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        for (int i = 0; i < body.Parameters.Count; i++)
        {
            var p = body.Parameters[i]; var pn = p.VariableName.Value; paramIndex[pn] = i;
            var v = new Var { Type = TType.Of(p.DataType) };
            if (p.Value != null) v.Value = Conv.ToVar(Eval(p.Value, f).value, v.Type);
            f.Vars[pn] = v;
        }
        var outMap = new Dictionary<int, string>();
        for (int i = 0; i < args.Count; i++)
        {
            var a = args[i];
            string pn = a.name ?? (i < body.Parameters.Count ? body.Parameters[i].VariableName.Value : throw new SqlError($"Procedure or function {name} has too many arguments specified.", 8144));
            if (!f.Vars.TryGetValue(pn, out var v)) throw new SqlError($"{pn} is not a parameter for procedure {name}.", 8145);
            if (a.value is not DefaultMarker) v.Value = Conv.ToVar(a.value, v.Type);
            if (a.output) outMap[i] = pn;
        }
        foreach (var p in body.Parameters)
            if (p.Value == null && !args.Any(a => string.Equals(a.name, p.VariableName.Value, StringComparison.OrdinalIgnoreCase)) && args.Count(a => a.name == null) <= paramIndex[p.VariableName.Value])
                throw new SqlError($"Procedure or function '{name}' expects parameter '{p.VariableName.Value}', which was not supplied.", 201);
        var (savedDb, savedNoCount) = (CurrentDb, NoCount); CurrentDb = Attach(db);
        try { ExecList(body.StatementList?.Statements ?? new List<TSqlStatement>(), f, w); }
        finally { (CurrentDb, NoCount) = (savedDb, savedNoCount); } // a procedure's USE and SET NOCOUNT end with it
        return (f.ReturnValue, outMap.ToDictionary(kv => kv.Key, kv => f.Vars[kv.Value].Value));
    }
    public sealed class DefaultMarker { public static readonly DefaultMarker Value = new(); }

    Flow ExecList(IEnumerable<TSqlStatement> list, Frame f, TokenWriter w)
    {
        foreach (var st in list) { var r = Exec(st, f, w); if (r != Flow.Next) return r; }
        return Flow.Next;
    }

    void Done(Frame f, TokenWriter w, ushort cmd, long count) =>
        w.Done(NoCount ? (ushort)0 : DoneCount, cmd, count, f.InProc ? (byte)0xFF : (byte)0xFD);

    public (object value, TType type) Eval(ScalarExpression e, Frame f)
    {
        var tr = new Translator(this, f);
        var (sql, t) = tr.Expr(e);
        var rows = Query("SELECT " + sql, tr.Params);
        return (rows[0][0], t ?? Conv.TypeOfValue(rows[0][0]));
    }
    bool EvalBool(BooleanExpression b, Frame f)
    {
        var tr = new Translator(this, f);
        var sql = tr.Bool(b);
        return (long)Query($"SELECT CASE WHEN {sql} THEN 1 ELSE 0 END", tr.Params)[0][0] == 1;
    }
    void Assign(Frame f, string name, object value)
    {
        if (!f.Vars.TryGetValue(name, out var v)) throw new SqlError($"Must declare the scalar variable \"{name}\".", 137, 15);
        v.Value = Conv.ToVar(value, v.Type);
    }
    string Source(TSqlFragment x, Frame f) => f.Text.Substring(x.StartOffset, x.FragmentLength);

    Flow Exec(TSqlStatement st, Frame f, TokenWriter w)
    {
        BeginStatement();
        switch (st)
        {
            case SelectStatement s:
                {
                    if (s.Into != null) throw new NotSupportedException("SELECT ... INTO is not supported by the stand-in.");
                    var tr = new Translator(this, f);
                    if (s.QueryExpression is QuerySpecification qs && qs.SelectElements.Any(e => e is SelectSetVariable))
                    {
                        var (sql, vars) = tr.SelectAssign(qs);
                        var rows = Query(sql, tr.Params);
                        foreach (var row in rows) for (int i = 0; i < vars.Count; i++) Assign(f, vars[i], row[i]);
                        RowCount = rows.Count; return Flow.Next;
                    }
                    var q = tr.Query(s.QueryExpression, out var cols);
                    var rs = new ResultSet { Rows = Query(q, tr.Params) };
                    for (int i = 0; i < cols.Count; i++)
                        rs.Columns.Add(new Col(cols[i].Name, cols[i].Type ?? rs.Rows.Select(r => Conv.TypeOfValue(r[i])).Where(t => t != null)
                            .Aggregate((TType)null, (a, b) => a == null || a == TType.Int && b == TType.BigInt || a.IsInt && b == TType.Float ? b : a) ?? TType.Int));
                    w.ResultSet(rs);
                    RowCount = rs.Rows.Count; Done(f, w, 0xC1, rs.Rows.Count);
                    return Flow.Next;
                }
            case InsertStatement or UpdateStatement or DeleteStatement:
                {
                    var tr = new Translator(this, f);
                    var (sql, identityTable) = tr.Dml((DataModificationStatement)st);
                    int n = Run(sql, tr.Params);
                    RowCount = n;
                    if (identityTable && n > 0) Identity = Query("SELECT last_insert_rowid()")[0][0];
                    Done(f, w, st is InsertStatement ? (ushort)0xC3 : st is DeleteStatement ? (ushort)0xC4 : (ushort)0xC5, n);
                    return Flow.Next;
                }
            case CreateTableStatement or AlterTableAddTableElementStatement or DropTableStatement or CreateIndexStatement or TruncateTableStatement or AlterTableDropTableElementStatement:
                {
                    var tr = new Translator(this, f);
                    foreach (var sql in tr.Ddl(st)) Run(sql);
                    SchemaChanged(); return Flow.Next;
                }
            // Other ALTER TABLE forms and DROP INDEX do nothing here, while SQL Server applies
            // them, so the SQLite schema keeps its earlier shape.
            case AlterTableStatement or DropIndexStatement: return Flow.Next; // constraints, column changes: kept as they are
            case ViewStatementBody v:
                StoreObject(v.SchemaObjectName, "V", Source(v, f), v is CreateViewStatement); return Flow.Next;
            case ProcedureStatementBody p:
                StoreObject(p.ProcedureReference.Name, "P", Source(p, f), p is CreateProcedureStatement); return Flow.Next;
            case DropObjectsStatement d when d is DropViewStatement or DropProcedureStatement:
                foreach (var o in d.Objects)
                {
                    var db = Attach(o.DatabaseIdentifier?.Value ?? CurrentDb);
                    int n = Run($"DELETE FROM {Conv.Ident(db)}.__objects WHERE name = $n", new[] { new SqliteParameter("$n", o.BaseIdentifier.Value) });
                    if (n == 0 && !d.IsIfExists) throw new SqlError($"Cannot drop '{o.BaseIdentifier.Value}', because it does not exist.", 3701, 11);
                }
                SchemaChanged(); return Flow.Next;
            case CreateDatabaseStatement c:
                if (Server.FindDatabase(c.DatabaseName.Value) != null) throw new SqlError($"Database '{c.DatabaseName.Value}' already exists. Choose a different database name.", 1801);
                Server.EnsureDatabase(c.DatabaseName.Value); return Flow.Next;
            case DropDatabaseStatement dd:
                foreach (var dbn in dd.Databases)
                {
                    var name = Server.FindDatabase(dbn.Value);
                    if (name == null) { if (dd.IsIfExists) continue; throw new SqlError($"Cannot drop the database '{dbn.Value}', because it does not exist.", 3701); }
                    if (attached.Remove(name)) Run($"DETACH DATABASE {Conv.Ident(name)}");
                    SqliteConnection.ClearAllPools();
                    foreach (var suffix in new[] { "", "-wal", "-shm" }) File.Delete(Server.PathOf(name) + suffix);
                }
                SchemaChanged(); return Flow.Next;
            case UseStatement u:
                {
                    var old = CurrentDb; CurrentDb = Attach(u.DatabaseName.Value);
                    w.EnvChange(1, CurrentDb, old); return Flow.Next;
                }
            case DeclareVariableStatement d:
                foreach (var el in d.Declarations)
                {
                    var v = new Var { Type = TType.Of(el.DataType) };
                    f.Vars[el.VariableName.Value] = v;
                    if (el.Value != null) v.Value = Conv.ToVar(Eval(el.Value, f).value, v.Type);
                }
                return Flow.Next;
            case SetVariableStatement sv:
                {
                    if (sv.Expression == null) throw new NotSupportedException("this SET form is not supported by the stand-in.");
                    var name = sv.Variable.Name;
                    ScalarExpression e = sv.Expression;
                    if (sv.AssignmentKind != AssignmentKind.Equals)
                        e = new BinaryExpression
                        {
                            FirstExpression = sv.Variable, SecondExpression = new ParenthesisExpression { Expression = sv.Expression },
                            BinaryExpressionType = sv.AssignmentKind switch
                            {
                                AssignmentKind.AddEquals => BinaryExpressionType.Add, AssignmentKind.SubtractEquals => BinaryExpressionType.Subtract,
                                AssignmentKind.MultiplyEquals => BinaryExpressionType.Multiply, AssignmentKind.DivideEquals => BinaryExpressionType.Divide,
                                _ => BinaryExpressionType.Modulo
                            }
                        };
                    Assign(f, name, Eval(e, f).value);
                    return Flow.Next;
                }
            case IfStatement i:
                if (EvalBool(i.Predicate, f)) return Exec(i.ThenStatement, f, w);
                return i.ElseStatement != null ? Exec(i.ElseStatement, f, w) : Flow.Next;
            case WhileStatement wh:
                for (int guard = 0; EvalBool(wh.Predicate, f); guard++)
                {
                    // SQL Server sets no limit on loop passes; here a loop that has run a million
                    // times fails with an error.
                    if (guard > 1_000_000) throw new SqlError("WHILE loop ran too long in the stand-in.");
                    var r = Exec(wh.Statement, f, w);
                    if (r == Flow.Break) break;
                    if (r == Flow.Return) return r;
                }
                return Flow.Next;
            case BeginEndBlockStatement b: return ExecList(b.StatementList.Statements, f, w);
            case BreakStatement: return Flow.Break;
            case ContinueStatement: return Flow.Continue;
            case ReturnStatement r:
                f.ReturnValue = r.Expression != null ? Conv.ToLong(Eval(r.Expression, f).value) ?? 0 : 0;
                return Flow.Return;
            case ExecuteStatement e: ExecStatement(e, f, w); return Flow.Next;
            case PredicateSetStatement ps:
                // Only NOCOUNT is honoured here. Any other option this statement sets, which SQL
                // Server would apply, is ignored.
                if ((ps.Options & SetOptions.NoCount) != 0) NoCount = ps.IsOn;
                return Flow.Next;
            // These SET forms, among them IDENTITY_INSERT, ROWCOUNT and transaction isolation
            // level, are accepted with no effect, unlike SQL Server.
            case SetOnOffStatement or SetIdentityInsertStatement or SetTransactionIsolationLevelStatement or SetCommandStatement or SetRowCountStatement: return Flow.Next;
            case PrintStatement p: w.Info(0, Conv.ToStr(Eval(p.Expression, f).value) ?? ""); return Flow.Next;
            case RaiseErrorStatement re:
                {
                    // The first argument is always read as message text, so a message number does
                    // not look up a stored message as it does in SQL Server. The state argument is
                    // ignored.
                    var msg = Conv.ToStr(Eval(re.FirstParameter, f).value) ?? "";
                    var args = re.OptionalParameters.Select(a => Eval(a, f).value).ToArray();
                    // Each format code is replaced by the plain text of the next argument. Width,
                    // precision and flags, which SQL Server honours, are dropped.
                    int ai = 0; msg = System.Text.RegularExpressions.Regex.Replace(msg, "%[-+ 0#]*\\d*[sdiuxX]", _ => ai < args.Length ? Conv.ToStr(args[ai++]) : "");
                    var sev = Conv.ToLong(Eval(re.SecondParameter, f).value) ?? 16;
                    // Severity above 10 becomes an error that ends the batch unless caught, and it
                    // is capped at 16. In SQL Server, RAISERROR of severity 11 to 18 lets the
                    // batch go on, and higher severities keep their value.
                    if (sev > 10) throw new SqlError(msg, 50000, (byte)Math.Min(sev, 16));
                    w.Info(50000, msg); return Flow.Next;
                }
            case ThrowStatement th:
                // lastError stays set after its CATCH block ends, so here a bare THROW outside a
                // CATCH block rethrows it. SQL Server rejects a THROW without arguments outside a
                // CATCH block.
                if (th.Message == null) throw lastError ?? new SqlError("THROW without a caught error.");
                // The state argument of THROW is not used.
                throw new SqlError(Conv.ToStr(Eval(th.Message, f).value), (int)(Conv.ToLong(Eval(th.ErrorNumber, f).value) ?? 50000));
            case TryCatchStatement tc:
                try { return ExecList(tc.TryStatements.Statements, f, w); }
                catch (SqlError e) { lastError = e; return ExecList(tc.CatchStatements.Statements, f, w); }
            case BeginTransactionStatement: BeginTran(); return Flow.Next;
            case CommitTransactionStatement: CommitTran(); return Flow.Next;
            case RollbackTransactionStatement: RollbackTran(); return Flow.Next;
            case GoToStatement or LabelStatement: throw new NotSupportedException("GOTO is not supported by the stand-in.");
        }
        throw new NotSupportedException($"{st.GetType().Name} is not supported by the SQL Server stand-in.");
    }
    SqlError lastError;

    void StoreObject(SchemaObjectName n, string type, string text, bool create)
    {
        var db = Attach(n.DatabaseIdentifier?.Value ?? CurrentDb);
        var name = n.BaseIdentifier.Value;
        bool exists = GetObject(db, name, type) != null;
        if (create && exists) throw new SqlError($"There is already an object named '{name}' in the database.", 2714);
        if (!create && !exists && !text.TrimStart().StartsWith("create", StringComparison.OrdinalIgnoreCase))
            throw new SqlError($"Invalid object name '{name}'.", 208);
        Run($"INSERT OR REPLACE INTO {Conv.Ident(db)}.__objects(name, type, definition) VALUES ($n, $t, $d)",
            new[] { new SqliteParameter("$n", name), new SqliteParameter("$t", type), new SqliteParameter("$d", text) });
        SchemaChanged();
    }

    void ExecStatement(ExecuteStatement e, Frame f, TokenWriter w)
    {
        var spec = e.ExecuteSpecification;
        if (spec.ExecutableEntity is ExecutableStringList sl)
        {
            var text = string.Concat(sl.Strings.Select(s => Conv.ToStr(Eval(s, f).value)));
            RunText(text, new Frame { Text = text, InProc = true, Depth = f.Depth + 1 }, w, true);
            return;
        }
        var pr = (ExecutableProcedureReference)spec.ExecutableEntity;
        var n = pr.ProcedureReference.ProcedureReference.Name;
        var args = new List<(string, object, bool)>();
        foreach (var p in pr.Parameters)
        {
            object v = p.ParameterValue is DefaultLiteral ? DefaultMarker.Value : Eval(p.ParameterValue, f).value;
            args.Add((p.Variable?.Name, v, p.IsOutput));
        }
        if (n.BaseIdentifier.Value.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase))
        {
            var inner = new Frame { InProc = true, Depth = f.Depth + 1 };
            if (args.Count > 1) DeclareParams(Conv.ToStr(args[1].Item2), inner);
            for (int i = 2; i < args.Count; i++)
            {
                var pn = args[i].Item1 ?? inner.Vars.Keys.ElementAt(i - 2);
                if (!inner.Vars.TryGetValue(pn, out var v)) inner.Vars[pn] = v = new Var();
                v.Value = Conv.ToVar(args[i].Item2, v.Type);
            }
            var text = Conv.ToStr(args[0].Item2); inner.Text = text;
            RunText(text, inner, w, true);
            for (int i = 2; i < args.Count; i++)
                if (args[i].Item3 && pr.Parameters[i].ParameterValue is VariableReference vr) Assign(f, vr.Name, inner.Vars[args[i].Item1].Value);
            return;
        }
        var (ret, outs) = CallProcedure(n.DatabaseIdentifier?.Value, n.BaseIdentifier.Value, args, f, w);
        foreach (var kv in outs)
            if (pr.Parameters[kv.Key].ParameterValue is VariableReference vr) Assign(f, vr.Name, kv.Value);
        if (spec.Variable != null) Assign(f, spec.Variable.Name, ret);
        if (f.Depth == 0) { w.ReturnStatus((int)ret); w.Done(0, 0, 0, 0xFE); }
    }
}
