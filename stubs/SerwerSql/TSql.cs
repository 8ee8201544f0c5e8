// Zastępczy serwer SQL (stand-in for SQL Server): T-SQL, które wysyła projekt, tłumaczone na SQLite i wykonywane.
// Jedno połączenie SQLite dla wszystkich sesji (dostęp pod blokadą); transakcje sesji cofane dziennikiem wyzwalaczy.
using System.Globalization;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;
using Microsoft.SqlServer.TransactSql.ScriptDom;
using SQLitePCL;
using static SerwerSql.Silnik;

namespace SerwerSql;

/// <summary>Błąd zwracany klientowi jako token ERROR (numer jak w SQL Server).</summary>
sealed class BladSql(int numer, string tekst) : Exception(tekst)
{
    public int Numer { get; } = numer;
}

/// <summary>Odbiorca wyników wsadu (protokół TDS albo wykonanie skryptu).</summary>
interface IWyjscie
{
    void Wynik(string[] nazwy, Typ[] typy, List<object[]> wiersze);
    void Zrobione(long ile, ushort polecenie);
    void Blad(int numer, string tekst);
}

/// <summary>Typ w nazewnictwie T-SQL: nazwa, długość znaków (-1 = max), precyzja i skala (liczby całkowite: cyfry).</summary>
sealed record Typ(string Nazwa, int Dlugosc = 0, byte Precyzja = 0, byte Skala = 0)
{
    public static readonly Typ Int = new("int", 0, 10), BigInt = new("bigint", 0, 19), TinyInt = new("tinyint", 0, 3), Bit = new("bit", 0, 1),
        DataCzas = new("datetime"), DataCzas2 = new("datetime2"), Tekst = new("nvarchar", 4000), TekstMax = new("nvarchar", -1),
        Identyfikator = new("decimal", 0, 38, 0);
    static readonly string[] Kolejnosc = { "datetime2", "datetime", "decimal", "bigint", "int", "tinyint", "bit" };

    public bool Tekstowy => Nazwa is "nvarchar" or "varchar";
    public bool Liczbowy => Nazwa == "decimal" || Bajty > 0;
    public bool Data => Nazwa is "datetime" or "datetime2";
    /// <summary>Rozmiar liczby całkowitej w bajtach (0 = inny typ).</summary>
    public int Bajty => Nazwa switch { "bigint" => 8, "int" => 4, "tinyint" or "bit" => 1, _ => 0 };

    /// <summary>Typ z tekstu: "nvarchar(100)", "decimal(18,4)", "varchar(max)", "INTEGER" (deklaracja SQLite).</summary>
    public static Typ Z(string tekst)
    {
        var m = Regex.Match(tekst ?? "", @"^\s*\[?(\w+)\]?\s*(?:\(\s*(-?\w+)\s*(?:,\s*(\d+)\s*)?\))?");
        if (!m.Success) return null;
        string n = m.Groups[1].Value.ToLowerInvariant(), a = m.Groups[2].Value.ToLowerInvariant(), b = m.Groups[3].Value;
        return n switch
        {
            "decimal" => new(n, 0, a == "" ? (byte)18 : byte.Parse(a), b == "" ? (byte)0 : byte.Parse(b)),
            "nvarchar" or "varchar" => new(n, a is "max" or "-1" ? -1 : a == "" ? 1 : int.Parse(a)),
            "int" or "integer" => Int, "bigint" => BigInt, "tinyint" => TinyInt, "bit" => Bit, "datetime" => DataCzas, "datetime2" => DataCzas2, _ => new(n)
        };
    }

    /// <summary>Deklaracja kolumny w SQLite (max zapisywane jako -1).</summary>
    public string Deklaracja => Nazwa + (Nazwa == "decimal" ? $"({Precyzja},{Skala})" : Dlugosc != 0 ? $"({Dlugosc})" : "");

    /// <summary>Typ wyniku wyrażenia z dwóch gałęzi (pierwszeństwo typów SQL Server); tekst + tekst to tekst.</summary>
    public static Typ Wyzszy(Typ a, Typ b)
    {
        if (a == null || b == null) return a ?? b;
        if (a.Tekstowy && b.Tekstowy)
            return new(a.Nazwa == "varchar" && b.Nazwa == "varchar" ? "varchar" : "nvarchar", a.Dlugosc == -1 || b.Dlugosc == -1 ? -1 : Math.Max(a.Dlugosc, b.Dlugosc));
        int ia = Array.IndexOf(Kolejnosc, a.Nazwa), ib = Array.IndexOf(Kolejnosc, b.Nazwa);
        if (ia < 0) return b;
        if (ib < 0) return a;
        if (a.Nazwa == "decimal" && b.Nazwa == "decimal") return new("decimal", 0, 38, Math.Max(a.Skala, b.Skala));
        return ia <= ib ? a : b;
    }
}

sealed class Zmienna(Typ typ, object wartosc)
{
    public Typ Typ = typ;
    public object Wartosc = wartosc;
}

/// <summary>Stan jednego połączenia klienta.</summary>
sealed class Sesja
{
    public Dictionary<string, Zmienna> Zmienne = new(StringComparer.OrdinalIgnoreCase);
    public long Tx, RowCount;
    public long? Tozsamosc;
    public IWyjscie Wyjscie;
}

/// <summary>Silnik: baza SQLite, katalog typów kolumn, procedury i funkcje ze skryptów.</summary>
sealed class Silnik : IDisposable
{
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    readonly SqliteConnection pol;
    readonly sqlite3 db;
    public readonly Dictionary<string, Dictionary<string, Typ>> Kolumny = new(StringComparer.OrdinalIgnoreCase);
    readonly Dictionary<string, string> tozsamosci = new(StringComparer.OrdinalIgnoreCase);
    readonly Dictionary<string, ProcedureStatementBody> procedury = new(StringComparer.OrdinalIgnoreCase);
    public readonly Dictionary<string, FunctionStatementBody> Funkcje = new(StringComparer.OrdinalIgnoreCase);
    Sesja biezaca;
    long ostatniaTx;

    public Silnik(string plik)
    {
        pol = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = plik ?? ":memory:", Pooling = false }.ToString());
        pol.Open();
        db = pol.Handle;
        Funkcje_();
        foreach (var s in new[] { "PRAGMA journal_mode=WAL", "PRAGMA synchronous=OFF", "PRAGMA trusted_schema=ON",
            "CREATE TABLE IF NOT EXISTS __obiekty (nazwa TEXT PRIMARY KEY COLLATE NOCASE, tsql TEXT)", "CREATE TEMP TABLE __cofnij (tx INTEGER, sql TEXT)" })
            Uruchom(s);
        biezaca = new Sesja();
        foreach (var r in Uruchom("SELECT name FROM sqlite_master WHERE type = 'table' AND substr(name, 1, 2) <> '__' AND name NOT LIKE 'sqlite%'"))
        {
            var t = (string)r[0];
            var kol = Kolumny[t] = new(StringComparer.OrdinalIgnoreCase);
            foreach (var c in Uruchom($"PRAGMA table_info({Q(t)})"))
            {
                kol[(string)c[1]] = Typ.Z((string)c[2]);
                if ((long)c[5] == 1 && "INTEGER".Equals(c[2] as string, StringComparison.OrdinalIgnoreCase)) tozsamosci[t] = (string)c[1];
            }
            Wyzwalacze(t);
        }
        foreach (var r in Uruchom("SELECT tsql FROM __obiekty ORDER BY rowid"))
            foreach (var st in Parsuj((string)r[0]).Batches.SelectMany(b => b.Statements)) Zarejestruj(st, false);
        biezaca = null;
    }

    public void Dispose() => pol.Dispose();

    public static string Q(string nazwa) => "\"" + nazwa.Replace("\"", "\"\"") + "\"";
    static bool Pusta(object o) => o is null or DBNull;
    static string S(object o) => Convert.ToString(o, Inv);

    // ---------------------------------------------------------------- funkcje T-SQL zarejestrowane w SQLite
    void Funkcje_()
    {
        pol.CreateCollation("PL", (a, b) => string.Compare(a.TrimEnd(' '), b.TrimEnd(' '), StringComparison.OrdinalIgnoreCase));
        pol.CreateFunction("__tx", () => biezaca?.Tx ?? 0L);
        foreach (var n in new[] { "getdate", "sysdatetime" }) pol.CreateFunction(n, () => Tekst(DateTime.Now));
        pol.CreateFunction("sysutcdatetime", () => Tekst(DateTime.UtcNow));
        // Only day, hour, minute and second units (with their short forms) are handled; SQL Server
        // also accepts year, quarter, month, week, millisecond and more, which here end in error
        // 50000.
        pol.CreateFunction("dateadd", (string j, object n, object d) => Pusta(n) || Pusta(d) ? null : Tekst(Czas(d).AddTicks(Convert.ToInt64(n, Inv) * Tyk(j))));
        pol.CreateFunction("datediff", (string j, object a, object b) => Pusta(a) || Pusta(b) ? (object)null : Czas(b).Ticks / Tyk(j) - Czas(a).Ticks / Tyk(j));
        pol.CreateFunction("rzutuj_date", (object d) => Pusta(d) ? null : Tekst(Czas(d)));
        pol.CreateFunction("len", (object s) => Pusta(s) ? (object)null : (long)S(s).TrimEnd(' ').Length);
        pol.CreateFunction("upper", (object s) => Pusta(s) ? null : S(s).ToUpperInvariant());
        // REPLACE bez rozróżniania wielkości liter, jak przy kolacji CI.
        pol.CreateFunction("replace", (object s, object a, object b) => Pusta(s) || Pusta(a) || Pusta(b) ? null
            : S(a) == "" ? S(s) : S(s).Replace(S(a), S(b), StringComparison.OrdinalIgnoreCase));
    }

    public static string Tekst(DateTime d) => d.ToString("yyyy-MM-dd HH:mm:ss.fffffff", Inv);
    static DateTime Czas(object o) => o is string s ? DateTime.Parse(s, Inv) : throw new BladSql(241, "Conversion failed when converting date and/or time from character string.");

    /// <summary>Tyknięcia jednostki DATEADD/DATEDIFF; DATEDIFF liczy przekroczone granice jednostki, jak SQL Server.</summary>
    static long Tyk(string j) => j.ToLowerInvariant() switch
    {
        "day" or "dd" or "d" => TimeSpan.TicksPerDay, "hour" or "hh" => TimeSpan.TicksPerHour, "minute" or "mi" or "n" => TimeSpan.TicksPerMinute,
        "second" or "ss" or "s" => TimeSpan.TicksPerSecond, _ => throw new BladSql(50000, "Nieobsługiwana jednostka czasu " + j)
    };

    // ---------------------------------------------------------------- wartości
    /// <summary>Wartość SQLite (long, double, string) → wartość .NET typu kolumny.</summary>
    public static object Konwertuj(object v, Typ t)
    {
        if (Pusta(v)) return null;
        try
        {
            decimal D() => v switch { long l => l, double d => (decimal)d, _ => decimal.Parse(S(v).Trim(), NumberStyles.Float, Inv) };
            return t.Nazwa switch
            {
                "int" => (int)D(), "bigint" => (long)D(), "tinyint" => (byte)D(),
                "bit" => v is string s ? s.Trim() is "1" || s.Trim().Equals("true", StringComparison.OrdinalIgnoreCase) : D() != 0,
                "decimal" => Math.Round(D(), Math.Min(t.Skala, (byte)28)),
                "datetime" or "datetime2" => Czas(v),
                _ => S(v)
            };
        }
        catch (Exception e) when (e is FormatException or OverflowException)
        {
            // An out-of-range value also lands here as error 245, whereas SQL Server reports it as
            // an arithmetic overflow, error 8115.
            throw new BladSql(245, $"Conversion failed when converting the value '{v}' to data type {t.Nazwa}.");
        }
    }

    /// <summary>Wartość .NET → wartość zapisywana w SQLite (typ t, jeśli znany, wymusza konwersję).</summary>
    public static object Przechowaj(object v, Typ t)
    {
        // Decimals are stored as double, so only about 15 to 17 significant digits survive, unlike
        // SQL Server's exact decimal of up to 38 digits.
        if (t != null) v = Konwertuj(v, t);
        return v switch
        {
            null or DBNull => null, bool b => b ? 1L : 0L, byte or int or long => Convert.ToInt64(v), decimal m => (double)m, DateTime d => Tekst(d), _ => v
        };
    }

    // ---------------------------------------------------------------- SQLite
    BladSql BladSqlite() => new(50000, raw.sqlite3_errmsg(db).utf8_to_string());

    sqlite3_stmt Przygotuj(string sql)
    {
        if (raw.sqlite3_prepare_v2(db, sql, out var st) != raw.SQLITE_OK) throw BladSqlite();
        for (int i = 1; i <= raw.sqlite3_bind_parameter_count(st); i++)
        {
            var n = raw.sqlite3_bind_parameter_name(st, i).utf8_to_string();
            if (!biezaca.Zmienne.TryGetValue(n, out var z)) { st.Dispose(); throw new BladSql(137, $"Must declare the scalar variable \"{n}\"."); }
            _ = z.Wartosc switch
            {
                long l => raw.sqlite3_bind_int64(st, i, l), double d => raw.sqlite3_bind_double(st, i, d), string s => raw.sqlite3_bind_text(st, i, s),
                _ => raw.sqlite3_bind_null(st, i)
            };
        }
        return st;
    }

    List<object[]> Czytaj(sqlite3_stmt st)
    {
        var wiersze = new List<object[]>();
        int rc, n = raw.sqlite3_column_count(st);
        while ((rc = raw.sqlite3_step(st)) == raw.SQLITE_ROW)
        {
            var w = new object[n];
            for (int i = 0; i < n; i++)
                w[i] = raw.sqlite3_column_type(st, i) switch
                {
                    raw.SQLITE_INTEGER => raw.sqlite3_column_int64(st, i), raw.SQLITE_FLOAT => raw.sqlite3_column_double(st, i),
                    raw.SQLITE_TEXT => raw.sqlite3_column_text(st, i).utf8_to_string(), _ => null
                };
            wiersze.Add(w);
        }
        // Every SQLite failure, including unique-key, NOT NULL and length CHECK violations, comes
        // back as error 50000 with SQLite's text, not with SQL Server's numbers, such as 2627 for
        // a duplicate key or 515 for NULL in a NOT NULL column.
        if (rc != raw.SQLITE_DONE) throw BladSqlite();
        return wiersze;
    }

    List<object[]> Uruchom(string sql)
    {
        using var st = Przygotuj(sql);
        return Czytaj(st);
    }

    object Skalar(string sql) => Uruchom("SELECT " + sql).FirstOrDefault()?[0];

    // ---------------------------------------------------------------- wsady
    TSqlScript Parsuj(string sql)
    {
        var f = (TSqlScript)new TSql160Parser(true).Parse(new StringReader(sql), out var bledy);
        if (bledy.Count > 0) throw new BladSql(102, $"Incorrect syntax near line {bledy[0].Line}: {bledy[0].Message}");
        return f;
    }

    /// <summary>Wykonuje wsad (albo skrypt z GO) w sesji; parametry RPC stają się zmiennymi wsadu.</summary>
    public void Wykonaj(Sesja s, string sql, IWyjscie w, IEnumerable<(string nazwa, Typ typ, object wartosc)> parametry = null)
    {
        // All sessions share one SQLite connection and run one request at a time under this lock.
        // As a result, one session reads another's uncommitted changes and nothing ever waits on
        // row locks, unlike SQL Server under its default READ COMMITTED level.
        lock (this)
        {
            biezaca = s;
            s.Wyjscie = w;
            // The first error ends the whole request, including any later GO batches; in SQL
            // Server, a statement-level error such as a constraint violation lets the batch
            // continue with the next statement.
            try
            {
                foreach (var b in Parsuj(sql).Batches)
                {
                    s.Zmienne = new(StringComparer.OrdinalIgnoreCase);
                    foreach (var p in parametry ?? []) s.Zmienne[p.nazwa] = new Zmienna(p.typ, Przechowaj(p.wartosc, null));
                    foreach (var st in b.Statements) Instr(st);
                }
            }
            catch (Exception e) { w.Blad((e as BladSql)?.Numer ?? 50000, e.Message); }
            finally { biezaca = null; }
        }
    }

    void Instr(TSqlStatement st)
    {
        var s = biezaca;
        switch (st)
        {
            case SelectStatement sel: Zapytanie(sel); break;
            case InsertStatement or UpdateStatement or DeleteStatement: Zmiana(st); break;
            case IfStatement i:
                if (Equals(Skalar("CASE WHEN " + new Tlumacz(this, s, i.Predicate).E(i.Predicate) + " THEN 1 ELSE 0 END"), 1L)) Instr(i.ThenStatement);
                else if (i.ElseStatement != null) Instr(i.ElseStatement);
                break;
            case DeclareVariableStatement d:
                foreach (var e in d.Declarations) s.Zmienne[e.VariableName.Value] = new Zmienna(TypZ(e.DataType), e.Value == null ? null : Wartosc(e.Value, TypZ(e.DataType)));
                break;
            // SET FMTONLY od SqlClient (CommandBehavior.SchemaOnly) otacza tylko SELECT TOP 0, który i tak nie daje wierszy.
            case PredicateSetStatement or CreateSchemaStatement: break;
            case ExecuteStatement e: Wywolaj(e); break;
            // Statements not matched above that are not DDL, for example BEGIN TRANSACTION,
            // COMMIT, WHILE or a BEGIN...END block, raise error 50000 here, whereas SQL Server
            // runs them; SET options such as NOCOUNT, and CREATE SCHEMA, are accepted and do
            // nothing.
            default: Zarejestruj(st, true); break;
        }
    }

    object Wartosc(ScalarExpression e, Typ t) => Przechowaj(Skalar(new Tlumacz(this, biezaca, e).E(e)), t);

    public static Typ TypZ(DataTypeReference d) => d is ParameterizedDataTypeReference p
        ? Typ.Z(p.Name.BaseIdentifier.Value + (p.Parameters.Count > 0 ? "(" + string.Join(",", p.Parameters.Select(x => x is MaxLiteral ? "max" : x.Value)) + ")" : ""))
        : Typ.Z(d.Name.BaseIdentifier.Value);

    public Zmienna Zmienna(string nazwa) => biezaca?.Zmienne.GetValueOrDefault(nazwa);

    void Zapytanie(SelectStatement sel)
    {
        var t = new Tlumacz(this, biezaca, sel);
        using var st = Przygotuj(t.E(sel));
        Wynik(st, (sel.QueryExpression as QuerySpecification)?.SelectElements, t, 0xC1);
    }

    void Zmiana(TSqlStatement st)
    {
        var s = biezaca;
        var t = new Tlumacz(this, s, st);
        using var p = Przygotuj(t.E(st));
        var wyj = (st as InsertStatement)?.InsertSpecification.OutputClause;
        if (raw.sqlite3_column_count(p) > 0) Wynik(p, wyj?.SelectColumns, t, 0);
        else Czytaj(p);
        s.RowCount = raw.sqlite3_changes(db);
        if (st is InsertStatement i && i.InsertSpecification.Target is NamedTableReference n && tozsamosci.ContainsKey(n.SchemaObject.BaseIdentifier.Value))
            s.Tozsamosc = raw.sqlite3_last_insert_rowid(db);
        s.Wyjscie.Zrobione(s.RowCount, st switch { InsertStatement => 0xC3, DeleteStatement => 0xC4, _ => 0xC5 });
    }

    /// <summary>Czyta wynik i wysyła go z typami SQL Server: typ deklarowany, wywnioskowany z wyrażenia albo z wartości.</summary>
    void Wynik(sqlite3_stmt st, IList<SelectElement> elementy, Tlumacz t, ushort polecenie)
    {
        var s = biezaca;
        int n = raw.sqlite3_column_count(st);
        var nazwy = new string[n];
        var typy = new Typ[n];
        bool wyrazenia = elementy != null && elementy.Count == n && elementy.All(e => e is SelectScalarExpression);
        for (int i = 0; i < n; i++)
        {
            nazwy[i] = raw.sqlite3_column_name(st, i).utf8_to_string();
            var x = wyrazenia ? (SelectScalarExpression)elementy[i] : null;
            typy[i] = Typ.Z(raw.sqlite3_column_decltype(st, i).utf8_to_string()) ?? (x != null ? t.Typuj(x.Expression) : null) ?? t.TypKolumny(null, nazwy[i]);
            if (x is { ColumnName: null, Expression: not ColumnReferenceExpression }) nazwy[i] = "";
        }
        var wiersze = Czytaj(st);
        for (int i = 0; i < n; i++)
        {
            var v = wiersze.Select(w => w[i]).FirstOrDefault(x => x != null);
            typy[i] ??= v switch
            {
                long l => l is >= int.MinValue and <= int.MaxValue ? Typ.Int : Typ.BigInt, double => new Typ("decimal", 0, 38, 10),
                string => wiersze.Any(w => (w[i] as string)?.Length > 4000) ? Typ.TekstMax : Typ.Tekst, _ => Typ.Int
            };
            foreach (var w in wiersze) w[i] = Konwertuj(w[i], typy[i]);
        }
        s.Wyjscie.Wynik(nazwy, typy, wiersze);
        if (polecenie == 0xC1)
        {
            s.RowCount = wiersze.Count;
            s.Wyjscie.Zrobione(wiersze.Count, polecenie);
        }
    }

    /// <summary>EXEC procedury ze skryptu z argumentami pozycyjnymi.</summary>
    void Wywolaj(ExecuteStatement e)
    {
        var s = biezaca;
        var r = e.ExecuteSpecification.ExecutableEntity as ExecutableProcedureReference;
        var nazwa = r?.ProcedureReference.ProcedureReference?.Name.BaseIdentifier.Value ?? throw new BladSql(50000, "Obsługiwane jest tylko EXEC procedury.");
        if (!procedury.TryGetValue(nazwa, out var p)) throw new BladSql(2812, $"Could not find stored procedure '{nazwa}'.");
        var nowe = new Dictionary<string, Zmienna>(StringComparer.OrdinalIgnoreCase);
        // Arguments bind by position only, so names in EXEC p @x = 1 are ignored; missing
        // arguments become NULL and declared defaults are not used, whereas SQL Server binds by
        // name, applies defaults and raises error 201 for a missing parameter that has no default.
        for (int i = 0; i < p.Parameters.Count; i++)
            nowe[p.Parameters[i].VariableName.Value] = new Zmienna(TypZ(p.Parameters[i].DataType), i < r.Parameters.Count ? Wartosc(r.Parameters[i].ParameterValue, TypZ(p.Parameters[i].DataType)) : null);
        var stare = s.Zmienne;
        s.Zmienne = nowe;
        try { foreach (var x in p.StatementList.Statements) Instr(x); }
        finally { s.Zmienne = stare; }
    }

    /// <summary>Funkcja skalarna ze skryptu wstawiana w miejsce wywołania (treść: BEGIN RETURN wyrażenie END).</summary>
    public string Wstaw(string nazwa, List<string> argumenty)
    {
        var f = Funkcje[nazwa];
        // Only the expression of the first RETURN is inlined, and any other statements in the
        // function body are skipped, whereas SQL Server executes the whole body.
        var ret = f.StatementList.Statements.SelectMany(x => x is BeginEndBlockStatement b ? b.StatementList.Statements : [x]).OfType<ReturnStatement>().First();
        var podst = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        for (int i = 0; i < f.Parameters.Count; i++) podst[f.Parameters[i].VariableName.Value] = "(" + argumenty[i] + ")";
        return "(" + new Tlumacz(this, biezaca, ret.Expression, podst).E(ret.Expression) + ")";
    }

    // ---------------------------------------------------------------- DDL
    void Zarejestruj(TSqlStatement st, bool nowy)
    {
        var tekst = st.ScriptTokenStream == null ? null : string.Concat(st.ScriptTokenStream.Skip(st.FirstTokenIndex).Take(st.LastTokenIndex - st.FirstTokenIndex + 1).Select(x => x.Text));
        string nazwa;
        switch (st)
        {
            case CreateTableStatement t: Tabela(t); return;
            case CreateIndexStatement i:
                var tab = i.OnName.BaseIdentifier.Value;
                Uruchom($"CREATE {(i.Unique ? "UNIQUE " : "")}INDEX {Q(tab + "_" + i.Name.Value)} ON {Q(tab)} ("
                    + string.Join(", ", i.Columns.Select(c => Q(c.Column.MultiPartIdentifier.Identifiers[^1].Value) + (c.SortOrder == SortOrder.Descending ? " DESC" : ""))) + ")");
                return;
            case ViewStatementBody v:
                nazwa = v.SchemaObjectName.BaseIdentifier.Value;
                var tl = new Tlumacz(this, biezaca, v.SelectStatement);
                if (nowy)
                {
                    Uruchom($"DROP VIEW IF EXISTS {Q(nazwa)}");
                    Uruchom($"CREATE VIEW {Q(nazwa)} AS {tl.E(v.SelectStatement)}");
                }
                using (var p = Przygotuj($"SELECT * FROM {Q(nazwa)} LIMIT 0"))
                {
                    var el = ((QuerySpecification)v.SelectStatement.QueryExpression).SelectElements;
                    var kol = Kolumny[nazwa] = new(StringComparer.OrdinalIgnoreCase);
                    for (int i = 0; i < raw.sqlite3_column_count(p); i++)
                        kol[raw.sqlite3_column_name(p, i).utf8_to_string()] = Typ.Z(raw.sqlite3_column_decltype(p, i).utf8_to_string())
                            ?? (el.Count == raw.sqlite3_column_count(p) && el[i] is SelectScalarExpression x ? tl.Typuj(x.Expression) : null);
                }
                break;
            case ProcedureStatementBody p: procedury[nazwa = p.ProcedureReference.Name.BaseIdentifier.Value] = p; break;
            case FunctionStatementBody f: Funkcje[nazwa = f.Name.BaseIdentifier.Value] = f; break;
            default: throw new BladSql(50000, "Nieobsługiwana instrukcja: " + st.GetType().Name);
        }
        if (nowy) Uruchom($"INSERT OR REPLACE INTO __obiekty VALUES ('{nazwa.Replace("'", "''")}', '{tekst.Replace("'", "''")}')");
    }

    void Tabela(CreateTableStatement t)
    {
        var nazwa = t.SchemaObjectName.BaseIdentifier.Value;
        var kol = new Dictionary<string, Typ>(StringComparer.OrdinalIgnoreCase);
        var czesci = new List<string>();
        string tozsamosc = null;
        var tl = new Tlumacz(this, biezaca, t);
        foreach (var c in t.Definition.ColumnDefinitions)
        {
            var typ = kol[c.ColumnIdentifier.Value] = TypZ(c.DataType);
            var d = Q(c.ColumnIdentifier.Value) + " ";
            if (c.IdentityOptions != null)
            {
                tozsamosc = c.ColumnIdentifier.Value;
                // IDENTITY seed and increment are ignored, and the column always becomes the
                // SQLite primary key, counting from 1 in steps of 1; SQL Server honours
                // IDENTITY(seed, increment) and makes the column a key only when it is declared as
                // one.
                czesci.Add(d + "INTEGER PRIMARY KEY AUTOINCREMENT");
                continue;
            }
            d += typ.Deklaracja;
            foreach (var k in c.Constraints)
                d += k switch { NullableConstraintDefinition { Nullable: false } => " NOT NULL", UniqueConstraintDefinition u => u.IsPrimaryKey ? " PRIMARY KEY" : " UNIQUE", _ => "" };
            if (c.DefaultConstraint != null) d += " DEFAULT (" + tl.E(c.DefaultConstraint.Expression) + ")";
            if (typ.Tekstowy) d += " COLLATE PL" + (typ.Dlugosc > 0 ? $" CONSTRAINT {Q(nazwa + "." + c.ColumnIdentifier.Value)} CHECK (length({Q(c.ColumnIdentifier.Value)}) <= {typ.Dlugosc})" : "");
            czesci.Add(d);
        }
        foreach (var k in t.Definition.TableConstraints.OfType<UniqueConstraintDefinition>())
            czesci.Add((k.IsPrimaryKey && tozsamosc == null ? "PRIMARY KEY (" : "UNIQUE (") + string.Join(", ", k.Columns.Select(c => Q(c.Column.MultiPartIdentifier.Identifiers[^1].Value))) + ")");
        Uruchom($"CREATE TABLE {Q(nazwa)} ({string.Join(", ", czesci)})");
        Kolumny[nazwa] = kol;
        if (tozsamosc != null) tozsamosci[nazwa] = tozsamosc;
        Wyzwalacze(nazwa);
    }

    // ---------------------------------------------------------------- transakcje: dziennik cofania zapisywany wyzwalaczami
    void Wyzwalacze(string t)
    {
        var k = Kolumny[t].Keys.ToList();
        string Stare(string c) => $"'||quote(old.{Q(c)})||'";
        string q = Q(t).Replace("'", "''");
        Uruchom($"CREATE TEMP TRIGGER {Q("__w1_" + t)} AFTER INSERT ON main.{Q(t)} WHEN __tx() > 0 BEGIN INSERT INTO __cofnij VALUES (__tx(), 'DELETE FROM {q} WHERE rowid = '||new.rowid); END");
        Uruchom($"CREATE TEMP TRIGGER {Q("__w2_" + t)} AFTER UPDATE ON main.{Q(t)} WHEN __tx() > 0 BEGIN INSERT INTO __cofnij VALUES (__tx(), 'UPDATE {q} SET "
            + string.Join(", ", k.Select(c => Q(c) + " = " + Stare(c))) + " WHERE rowid = '||old.rowid); END");
        Uruchom($"CREATE TEMP TRIGGER {Q("__w3_" + t)} BEFORE DELETE ON main.{Q(t)} WHEN __tx() > 0 BEGIN INSERT INTO __cofnij VALUES (__tx(), 'INSERT INTO {q} (rowid, "
            + string.Join(", ", k.Select(Q)) + ") VALUES ('||old.rowid||', " + string.Join(", ", k.Select(Stare)) + ")'); END");
    }

    public void Rozpocznij(Sesja s)
    {
        lock (this) s.Tx = ++ostatniaTx;
    }

    public void Zakoncz(Sesja s, bool zatwierdz)
    {
        lock (this)
        {
            if (s.Tx == 0) return;
            biezaca = new Sesja();
            try
            {
                if (!zatwierdz)
                    foreach (var r in Uruchom($"SELECT sql FROM __cofnij WHERE tx = {s.Tx} ORDER BY rowid DESC")) Uruchom((string)r[0]);
                Uruchom($"DELETE FROM __cofnij WHERE tx = {s.Tx}");
            }
            finally { biezaca = null; s.Tx = 0; }
        }
    }

    /// <summary>Reset połączenia z puli albo jego zamknięcie: wycofanie transakcji i stanu sesji.</summary>
    public void Resetuj(Sesja s, bool zTransakcja)
    {
        if (zTransakcja) Zakoncz(s, false);
        s.Tozsamosc = null;
    }
}

/// <summary>Tłumaczenie fragmentu T-SQL na SQLite: tokeny przepisywane, wybrane węzły składni zastępowane.</summary>
sealed class Tlumacz : TSqlFragmentVisitor
{
    readonly Silnik sil;
    readonly Sesja ses;
    readonly IList<TSqlParserToken> tok;
    readonly Dictionary<int, List<(TSqlFragment f, Func<string> e)>> edycje = new();
    readonly HashSet<TSqlFragment> wToku = new();
    readonly Dictionary<string, string> podst;
    /// <summary>Tabele i widoki wymienione we fragmencie (alias, nazwa) — do typów kolumn.</summary>
    readonly List<(string alias, string tabela)> zakres = new();

    public Tlumacz(Silnik s, Sesja ses, TSqlFragment f, Dictionary<string, string> podst = null)
    {
        sil = s;
        this.ses = ses;
        tok = f.ScriptTokenStream;
        this.podst = podst;
        f.Accept(this);
    }

    public override void Visit(TSqlFragment f)
    {
        if (f is NamedTableReference n) zakres.Add((n.Alias?.Value, n.SchemaObject.BaseIdentifier.Value));
        var e = Edycja(f);
        if (e == null) return;
        if (!edycje.TryGetValue(f.FirstTokenIndex, out var l)) edycje[f.FirstTokenIndex] = l = new();
        l.Add((f, e));
        l.Sort((a, b) => b.f.LastTokenIndex.CompareTo(a.f.LastTokenIndex));
    }

    Func<string> Edycja(TSqlFragment f) => f switch
    {
        SchemaObjectName n when n.BaseIdentifier != null => () => Q(n.BaseIdentifier.Value),
        NamedTableReference t when t.TableHints.Count > 0 => () => E(t.SchemaObject) + (t.Alias == null ? "" : " AS " + Q(t.Alias.Value)),
        TopRowFilter or OutputClause => () => "",
        QuerySpecification q when q.TopRowFilter != null => () => T(q) + " LIMIT " + E(q.TopRowFilter.Expression),
        InsertSpecification i when i.OutputClause != null => () => T(i) + " RETURNING " + string.Join(", ", i.OutputClause.SelectColumns.Select(Zwrot)),
        FunctionCall c => Funkcja(c),
        ParameterlessCall { ParameterlessCallType: ParameterlessCallType.CurrentTimestamp } => () => "getdate()",
        CastCall c => () => Rzutuj(E(c.Parameter), TypZ(c.DataType), Typuj(c.Parameter)),
        BinaryExpression { BinaryExpressionType: BinaryExpressionType.Add } b => () => Typuj(b)?.Tekstowy == true ? "(" + E(b.FirstExpression) + " || " + E(b.SecondExpression) + ")" : T(b),
        // SQLite dzieli liczby całkowite (decimal bez części ułamkowej zapisuje jako integer) z obcięciem; typ sprawdzany
        // dopiero przy tłumaczeniu, gdy tabele z FROM są już znane.
        BinaryExpression { BinaryExpressionType: BinaryExpressionType.Divide } b => () => Typuj(b)?.Nazwa == "decimal" ? "(CAST(" + E(b.FirstExpression) + " AS REAL) / " + E(b.SecondExpression) + ")" : T(b),
        BooleanComparisonExpression b => () => Porownanie(b),
        _ => null
    };

    /// <summary>Porównanie jak w SQL Server: tekst bez rozróżniania wielkości liter, tekst z liczbą porównywany jako liczba.</summary>
    string Porownanie(BooleanComparisonExpression b)
    {
        Typ x = Typuj(b.FirstExpression), y = Typuj(b.SecondExpression);
        string l = E(b.FirstExpression), p = E(b.SecondExpression);
        if (x?.Data == true || y?.Data == true) (l, p) = ($"rzutuj_date({l})", $"rzutuj_date({p})");
        if (x?.Tekstowy == true && y?.Liczbowy == true) l = $"CAST({l} AS NUMERIC)";
        if (y?.Tekstowy == true && x?.Liczbowy == true) p = $"CAST({p} AS NUMERIC)";
        return l + Zakres(b.FirstExpression.LastTokenIndex + 1, b.SecondExpression.FirstTokenIndex - 1) + "(" + p + ") COLLATE PL";
    }

    Func<string> Funkcja(FunctionCall c)
    {
        var n = c.FunctionName.Value.ToUpperInvariant();
        string A(int od) => string.Join(", ", c.Parameters.Skip(od).Select(E));
        if (c.CallTarget != null || sil.Funkcje.ContainsKey(n)) return () => sil.Wstaw(c.FunctionName.Value, c.Parameters.Select(E).ToList());
        return n switch
        {
            "ISNULL" => () => "ifnull(" + A(0) + ")",
            "DATEADD" or "DATEDIFF" => () => n.ToLowerInvariant() + "('" + T(c.Parameters[0]).Trim() + "', " + A(1) + ")",
            "SCOPE_IDENTITY" => () => ses.Tozsamosc?.ToString() ?? "NULL",
            _ => null
        };
    }

    /// <summary>Rzutowanie; decimal na tekst z jego skalą, jak w SQL Server (118.00, nie 118).</summary>
    static string Rzutuj(string x, Typ t, Typ z) =>
        t.Bajty > 0 ? $"CAST({x} AS INTEGER)"
        : t.Nazwa == "decimal" ? $"round(CAST({x} AS REAL), {t.Skala})"
        : t.Data ? $"rzutuj_date({x})"
        : z?.Nazwa == "decimal" ? Rzutuj($"printf('%.{z.Skala}f', {x})", t, null)
        : t.Dlugosc > 0 ? $"substr(CAST({x} AS TEXT), 1, {t.Dlugosc})" : $"CAST({x} AS TEXT)";

    string Zwrot(SelectElement e) => e is SelectScalarExpression { Expression: ColumnReferenceExpression c } x
        ? (c.ColumnType == ColumnType.Wildcard ? "*" : Q(c.MultiPartIdentifier.Identifiers[^1].Value)) + (x.ColumnName == null ? "" : " AS " + Q(x.ColumnName.Value))
        : E(e);

    /// <summary>Tekst fragmentu po tłumaczeniu (z jego własną edycją).</summary>
    public string E(TSqlFragment f)
    {
        if (f == null) return "";
        var e = edycje.GetValueOrDefault(f.FirstTokenIndex)?.FirstOrDefault(x => x.f == f).e;
        if (e == null || !wToku.Add(f)) return T(f);
        try { return e(); }
        finally { wToku.Remove(f); }
    }

    /// <summary>Tekst fragmentu z edycjami węzłów w nim zawartych (bez edycji jego samego).</summary>
    public string T(TSqlFragment f)
    {
        wToku.Add(f);
        try { return Zakres(f.FirstTokenIndex, f.LastTokenIndex); }
        finally { wToku.Remove(f); }
    }

    string Zakres(int od, int doo)
    {
        var sb = new System.Text.StringBuilder();
        for (int i = od; i <= doo;)
        {
            var ed = edycje.GetValueOrDefault(i)?.FirstOrDefault(x => x.f.LastTokenIndex <= doo && !wToku.Contains(x.f)).f;
            if (ed != null) { sb.Append(E(ed)); i = ed.LastTokenIndex + 1; continue; }
            var t = tok[i++];
            sb.Append(t.TokenType switch
            {
                TSqlTokenType.SingleLineComment or TSqlTokenType.MultilineComment or TSqlTokenType.Semicolon => " ",
                TSqlTokenType.QuotedIdentifier when t.Text[0] == '[' => Q(t.Text[1..^1].Replace("]]", "]")),
                TSqlTokenType.Variable => Zmienna(t.Text),
                _ => t.Text
            });
        }
        return sb.ToString();
    }

    string Zmienna(string n) => podst != null && podst.TryGetValue(n, out var p) ? p
        : !n.StartsWith("@@") ? n
        : n.Equals("@@ROWCOUNT", StringComparison.OrdinalIgnoreCase) ? ses.RowCount.ToString() : throw new BladSql(50000, "Nieobsługiwana zmienna " + n);

    // ---------------------------------------------------------------- typy wyrażeń (jak w SQL Server)
    public Typ TypKolumny(string kwalifikator, string kolumna)
    {
        foreach (var pass in new[] { kwalifikator, null })
            foreach (var (alias, tabela) in zakres)
                if ((pass == null || pass.Equals(alias, StringComparison.OrdinalIgnoreCase) || pass.Equals(tabela, StringComparison.OrdinalIgnoreCase))
                    && sil.Kolumny.TryGetValue(tabela, out var k) && k.TryGetValue(kolumna, out var t) && t != null)
                    return t;
        return null;
    }

    public Typ Typuj(ScalarExpression e) => e switch
    {
        ColumnReferenceExpression { MultiPartIdentifier: not null } c => TypKolumny(c.MultiPartIdentifier.Count > 1 ? c.MultiPartIdentifier.Identifiers[^2].Value : null, c.MultiPartIdentifier.Identifiers[^1].Value),
        IntegerLiteral l => (long.TryParse(l.Value, out var v) && v is >= int.MinValue and <= int.MaxValue ? Typ.Int : Typ.BigInt) with { Precyzja = (byte)l.Value.Length },
        NumericLiteral l => l.Value.IndexOf('.') is var k and >= 0 ? new Typ("decimal", 0, (byte)(l.Value.Length - 1), (byte)(l.Value.Length - k - 1)) : new Typ("decimal", 0, (byte)l.Value.Length),
        StringLiteral s => new Typ(s.IsNational ? "nvarchar" : "varchar", Math.Max(1, s.Value.Length)),
        VariableReference v => sil.Zmienna(v.Name)?.Typ,
        GlobalVariableExpression => Typ.Int,
        ParenthesisExpression p => Typuj(p.Expression),
        BinaryExpression b => Dzialanie(b),
        CastCall c => TypZ(c.DataType),
        SearchedCaseExpression s => s.WhenClauses.Select(w => Typuj(w.ThenExpression)).Append(Typuj(s.ElseExpression)).Aggregate(Typ.Wyzszy),
        ScalarSubquery q => Typuj((q.QueryExpression as QuerySpecification)?.SelectElements[0] is SelectScalarExpression x ? x.Expression : null),
        ParameterlessCall => Typ.DataCzas,
        FunctionCall f => TypFunkcji(f),
        _ => null
    };

    /// <summary>Typ działania: sklejenie tekstów ma sumę długości; decimal z precyzją i skalą wg reguł SQL Server
    /// (np. 118.00 / 3 → skala 6), liczby całkowite jako decimal o precyzji swoich cyfr.</summary>
    Typ Dzialanie(BinaryExpression b)
    {
        Typ x = Typuj(b.FirstExpression), y = Typuj(b.SecondExpression), t = Typ.Wyzszy(x, y);
        if (x?.Tekstowy == true && y?.Tekstowy == true) return t with { Dlugosc = t.Dlugosc == -1 || x.Dlugosc + y.Dlugosc > 4000 ? -1 : x.Dlugosc + y.Dlugosc };
        if (t?.Nazwa != "decimal" || x?.Liczbowy != true || y?.Liczbowy != true) return t;
        int c1 = x.Precyzja - x.Skala, c2 = y.Precyzja - y.Skala; // cyfry przed przecinkiem
        var (c, s) = b.BinaryExpressionType switch
        {
            BinaryExpressionType.Multiply => (c1 + c2 + 1, x.Skala + y.Skala),
            BinaryExpressionType.Divide => (c1 + y.Skala, Math.Max(6, x.Skala + y.Precyzja + 1)),
            _ => (Math.Max(c1, c2) + 1, Math.Max(x.Skala, y.Skala))
        };
        if (c + s > 38) s = c < 32 ? 38 - c : Math.Min(s, 6);
        return new Typ("decimal", 0, (byte)Math.Min(38, c + s), (byte)s);
    }

    Typ TypFunkcji(FunctionCall f)
    {
        Typ P(int i) => i < f.Parameters.Count ? Typuj(f.Parameters[i]) : null;
        var n = f.FunctionName.Value.ToUpperInvariant();
        if (sil.Funkcje.TryGetValue(n, out var u)) return (u.ReturnType as ScalarFunctionReturnType) is { } r ? TypZ(r.DataType) : null;
        return n switch
        {
            "ISNULL" => P(0) ?? P(1),
            "COUNT" or "DATEDIFF" or "LEN" => Typ.Int,
            "SUM" => P(0) switch { { Nazwa: "int" or "tinyint" } => Typ.Int, { Nazwa: "decimal" } d => d with { Precyzja = 38 }, var t => t },
            "MIN" or "MAX" => P(0),
            "GETDATE" => Typ.DataCzas,
            "SYSDATETIME" or "SYSUTCDATETIME" => Typ.DataCzas2,
            "DATEADD" => P(2) is { Data: true } d ? d : Typ.DataCzas,
            "SCOPE_IDENTITY" => Typ.Identyfikator,
            "UPPER" or "REPLACE" => P(0) is { Tekstowy: true } t ? t : Typ.Tekst,
            "CONCAT" => Typ.Tekst,
            _ => null
        };
    }
}
