// Zastępczy serwer SQL (stand-in for SQL Server): T-SQL, które wysyła projekt, tłumaczone na SQLite i wykonywane.
// Jedno połączenie SQLite dla wszystkich sesji (dostęp pod blokadą); transakcje sesji cofane dziennikiem wyzwalaczy.
using System.Globalization;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;
using Microsoft.SqlServer.TransactSql.ScriptDom;
using SQLitePCL;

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
    void Zrobione(long? ile, ushort polecenie);
    void Blad(int numer, string tekst);
}

/// <summary>Typ w nazewnictwie T-SQL: nazwa, długość znaków (-1 = max), precyzja i skala.</summary>
sealed record Typ(string Nazwa, int Dlugosc = 0, byte Precyzja = 0, byte Skala = 0)
{
    public static readonly Typ Int = new("int"), BigInt = new("bigint"), Bit = new("bit"), Float = new("float"),
        DataCzas = new("datetime"), DataCzas2 = new("datetime2"), Tekst = new("nvarchar", 4000), TekstMax = new("nvarchar", -1),
        Binarny = new("varbinary", -1), Guid = new("uniqueidentifier"), Identyfikator = new("decimal", 0, 38, 0);
    static readonly string[] Kolejnosc = { "datetime2", "datetime", "smalldatetime", "date", "float", "real", "decimal", "money", "smallmoney", "bigint", "int", "smallint", "tinyint", "bit" };

    public bool Tekstowy => Nazwa is "nvarchar" or "varchar" or "nchar" or "char" or "text" or "ntext" or "xml" or "time" or "datetimeoffset";
    public bool Liczbowy => Array.IndexOf(Kolejnosc, Nazwa) is >= 4 and < 14;
    public bool Data => Nazwa is "datetime" or "datetime2" or "date" or "smalldatetime";

    /// <summary>Typ z tekstu: "nvarchar(100)", "decimal(18,4)", "varchar(max)", "INTEGER" (deklaracja SQLite).</summary>
    public static Typ Z(string tekst)
    {
        var m = Regex.Match(tekst ?? "", @"^\s*\[?(\w+)\]?\s*(?:\(\s*(-?\w+)\s*(?:,\s*(\d+)\s*)?\))?");
        if (!m.Success) return null;
        var n = m.Groups[1].Value.ToLowerInvariant();
        string a = m.Groups[2].Value.ToLowerInvariant(), b = m.Groups[3].Value;
        n = n switch { "integer" => "int", "numeric" => "decimal", "sysname" => "nvarchar", "rowversion" or "timestamp" => "varbinary", _ => n };
        if (n == "decimal") return new(n, 0, a == "" ? (byte)18 : byte.Parse(a), b == "" ? (byte)0 : byte.Parse(b));
        if (n is "money" or "smallmoney") return new(n, 0, 19, 4);
        if (n is "nvarchar" or "varchar" or "nchar" or "char" or "varbinary" or "binary")
            return new(n, a is "max" or "-1" ? -1 : a == "" ? (m.Groups[1].Value.ToLowerInvariant() == "sysname" ? 128 : n.EndsWith("binary") ? 8000 : 1) : int.Parse(a));
        if (n is "text" or "ntext" or "image" or "xml") return new(n == "image" ? "varbinary" : n, -1);
        return new(n);
    }

    /// <summary>Deklaracja kolumny w SQLite (max zapisywane jako -1).</summary>
    public string Deklaracja => Nazwa + (Nazwa == "decimal" ? $"({Precyzja},{Skala})" : Dlugosc != 0 ? $"({Dlugosc})" : "");

    /// <summary>Typ wyniku działania arytmetycznego (pierwszeństwo typów SQL Server); tekst + tekst to tekst.</summary>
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
    public bool NoCount, FmtOnly;
    public IWyjscie Wyjscie;
}

/// <summary>Sygnał instrukcji RETURN w procedurze.</summary>
sealed class Powrot : Exception;

/// <summary>Silnik: baza SQLite, katalog typów kolumn, procedury i funkcje ze skryptów.</summary>
sealed class Silnik : IDisposable
{
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    readonly SqliteConnection pol;
    readonly sqlite3 db;
    readonly Dictionary<string, TSqlScript> sparsowane = new();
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

    static string Q(string nazwa) => "\"" + nazwa.Replace("\"", "\"\"") + "\"";
    static bool Pusta(object o) => o is null or DBNull;

    // ---------------------------------------------------------------- funkcje T-SQL zarejestrowane w SQLite
    void Funkcje_()
    {
        pol.CreateCollation("PL", (a, b) => string.Compare(a.TrimEnd(' '), b.TrimEnd(' '), StringComparison.OrdinalIgnoreCase));
        pol.CreateFunction("__tx", () => biezaca?.Tx ?? 0L);
        pol.CreateFunction("getdate", () => Tekst(DateTime.Now));
        pol.CreateFunction("sysdatetime", () => Tekst(DateTime.Now));
        pol.CreateFunction("getutcdate", () => Tekst(DateTime.UtcNow));
        pol.CreateFunction("sysutcdatetime", () => Tekst(DateTime.UtcNow));
        pol.CreateFunction("newid", () => System.Guid.NewGuid().ToString().ToUpperInvariant());
        pol.CreateFunction("dateadd", (string j, object n, object d) => Pusta(n) || Pusta(d) ? null : Tekst(DodajCzas(j, Convert.ToInt64(n, Inv), Czas(d))));
        pol.CreateFunction("datediff", (string j, object a, object b) => Pusta(a) || Pusta(b) ? (object)null : RoznicaCzasu(j, Czas(a), Czas(b)));
        pol.CreateFunction("datepart", (string j, object d) => Pusta(d) ? (object)null : CzescCzasu(j, Czas(d)));
        pol.CreateFunction("rzutuj_date", (object d, string t) => Pusta(d) ? null : t == "date" ? Czas(d).ToString("yyyy-MM-dd", Inv) : Tekst(Czas(d)));
        pol.CreateFunction("len", (object s) => Pusta(s) ? (object)null : (long)Convert.ToString(s, Inv).TrimEnd(' ').Length);
        pol.CreateFunction("lewy", (object s, long n) => Pusta(s) ? null : new string(Convert.ToString(s, Inv).Take((int)n).ToArray()));
        pol.CreateFunction("prawy", (object s, long n) => Pusta(s) ? null : new string(Convert.ToString(s, Inv).TakeLast((int)n).ToArray()));
        pol.CreateFunction("upper", (object s) => Pusta(s) ? null : Convert.ToString(s, Inv).ToUpperInvariant());
        pol.CreateFunction("lower", (object s) => Pusta(s) ? null : Convert.ToString(s, Inv).ToLowerInvariant());
        pol.CreateFunction("charindex", (object a, object b) => Pusta(a) || Pusta(b) ? (object)null
            : (long)Convert.ToString(b, Inv).IndexOf(Convert.ToString(a, Inv), StringComparison.OrdinalIgnoreCase) + 1);
    }

    public static string Tekst(DateTime d) => d.ToString("yyyy-MM-dd HH:mm:ss.fffffff", Inv);
    static DateTime Czas(object o) => o is string s ? DateTime.Parse(s, Inv) : throw new BladSql(241, "Conversion failed when converting date and/or time from character string.");

    static string Jednostka(string j) => j.ToLowerInvariant() switch
    {
        "yy" or "yyyy" => "year", "qq" or "q" => "quarter", "mm" or "m" => "month", "dy" or "y" or "dayofyear" => "dayofyear",
        "dd" or "d" => "day", "wk" or "ww" => "week", "dw" or "w" => "weekday", "hh" => "hour", "mi" or "n" => "minute",
        "ss" or "s" => "second", "ms" => "millisecond", var x => x
    };

    static DateTime DodajCzas(string j, long n, DateTime d) => Jednostka(j) switch
    {
        "year" => d.AddYears((int)n), "quarter" => d.AddMonths((int)n * 3), "month" => d.AddMonths((int)n),
        "week" => d.AddDays(7 * n), "hour" => d.AddHours(n), "minute" => d.AddMinutes(n), "second" => d.AddSeconds(n),
        "millisecond" => d.AddMilliseconds(n), _ => d.AddDays(n)
    };

    // DATEDIFF liczy przekroczone granice jednostki, jak SQL Server.
    static long RoznicaCzasu(string j, DateTime a, DateTime b)
    {
        long Obetnij(DateTime d, long t) => d.Ticks / t;
        return Jednostka(j) switch
        {
            "year" => b.Year - a.Year, "quarter" => (b.Year - a.Year) * 4 + (b.Month - 1) / 3 - (a.Month - 1) / 3,
            "month" => (b.Year - a.Year) * 12 + b.Month - a.Month, "week" => (b.Date.AddDays(-(int)b.DayOfWeek) - a.Date.AddDays(-(int)a.DayOfWeek)).Days / 7,
            "hour" => Obetnij(b, TimeSpan.TicksPerHour) - Obetnij(a, TimeSpan.TicksPerHour),
            "minute" => Obetnij(b, TimeSpan.TicksPerMinute) - Obetnij(a, TimeSpan.TicksPerMinute),
            "second" => Obetnij(b, TimeSpan.TicksPerSecond) - Obetnij(a, TimeSpan.TicksPerSecond),
            "millisecond" => Obetnij(b, TimeSpan.TicksPerMillisecond) - Obetnij(a, TimeSpan.TicksPerMillisecond),
            _ => (b.Date - a.Date).Days
        };
    }

    static long CzescCzasu(string j, DateTime d) => Jednostka(j) switch
    {
        "year" => d.Year, "quarter" => (d.Month - 1) / 3 + 1, "month" => d.Month, "dayofyear" => d.DayOfYear, "weekday" => (int)d.DayOfWeek + 1,
        "hour" => d.Hour, "minute" => d.Minute, "second" => d.Second, "millisecond" => d.Millisecond, _ => d.Day
    };

    // ---------------------------------------------------------------- wartości
    /// <summary>Wartość SQLite (long, double, string, byte[]) → wartość .NET typu kolumny.</summary>
    public static object Konwertuj(object v, Typ t)
    {
        if (Pusta(v)) return null;
        try
        {
            long L() => v switch { long l => l, double d => (long)d, bool b => b ? 1 : 0, _ => (long)decimal.Parse(Convert.ToString(v, Inv).Trim(), NumberStyles.Float, Inv) };
            return t.Nazwa switch
            {
                "int" => checked((int)L()), "bigint" => L(), "smallint" => checked((short)L()), "tinyint" => checked((byte)L()),
                "bit" => v is string s ? s.Trim() is "1" || s.Trim().Equals("true", StringComparison.OrdinalIgnoreCase) : L() != 0,
                "decimal" or "money" or "smallmoney" => Math.Round(v switch { long l => l, double d => (decimal)d, _ => decimal.Parse(Convert.ToString(v, Inv).Trim(), NumberStyles.Float, Inv) }, t.Skala),
                "float" or "real" => Convert.ToDouble(v, Inv),
                "datetime" or "datetime2" or "date" or "smalldatetime" => v is DateTime d ? d : Czas(v),
                "uniqueidentifier" => v is byte[] g ? new Guid(g) : v is Guid ? v : System.Guid.Parse(v.ToString()),
                "varbinary" or "binary" => v as byte[] ?? System.Text.Encoding.UTF8.GetBytes(Convert.ToString(v, Inv)),
                _ => v switch { byte[] b => System.Text.Encoding.UTF8.GetString(b), double d => d.ToString("R", Inv), DateTime d => Tekst(d), _ => Convert.ToString(v, Inv) }
            };
        }
        catch (Exception e) when (e is FormatException or OverflowException or InvalidCastException)
        {
            throw new BladSql(245, $"Conversion failed when converting the value '{v}' to data type {t.Nazwa}.");
        }
    }

    /// <summary>Wartość .NET → wartość zapisywana w SQLite (typ t, jeśli znany, wymusza konwersję).</summary>
    public static object Przechowaj(object v, Typ t)
    {
        if (t != null) v = Konwertuj(v, t);
        return v switch
        {
            null or DBNull => null, bool b => b ? 1L : 0L, byte or short or int or long => Convert.ToInt64(v), decimal m => (double)m,
            float f => (double)f, DateTime d => t?.Nazwa == "date" ? d.ToString("yyyy-MM-dd", Inv) : Tekst(d),
            Guid g => g.ToString().ToUpperInvariant(), _ => v
        };
    }

    // ---------------------------------------------------------------- SQLite
    static BladSql Mapuj(string m)
    {
        var g = Regex.Match(m, @"^no such (table|column): (.+)$");
        if (g.Success) return g.Groups[1].Value == "table" ? new BladSql(208, $"Invalid object name '{g.Groups[2].Value}'.") : new BladSql(207, $"Invalid column name '{g.Groups[2].Value}'.");
        if (m.StartsWith("UNIQUE constraint failed")) return new BladSql(2627, "Violation of UNIQUE KEY constraint. Cannot insert duplicate key (" + m + ").");
        if (m.StartsWith("CHECK constraint failed: ")) return new BladSql(2628, $"String or binary data would be truncated in table '{m[25..].Split('.')[0]}', column '{m[25..].Split('.')[^1]}'.");
        if (m.StartsWith("NOT NULL constraint failed")) return new BladSql(515, "Cannot insert the value NULL into column (" + m[28..] + "); column does not allow nulls.");
        return new BladSql(50000, m);
    }

    sqlite3_stmt Przygotuj(string sql)
    {
        if (raw.sqlite3_prepare_v2(db, sql, out var st) != raw.SQLITE_OK) throw Mapuj(raw.sqlite3_errmsg(db).utf8_to_string());
        for (int i = 1; i <= raw.sqlite3_bind_parameter_count(st); i++)
        {
            var n = raw.sqlite3_bind_parameter_name(st, i).utf8_to_string();
            if (!biezaca.Zmienne.TryGetValue(n, out var z)) { st.Dispose(); throw new BladSql(137, $"Must declare the scalar variable \"{n}\"."); }
            _ = z.Wartosc switch
            {
                long l => raw.sqlite3_bind_int64(st, i, l), double d => raw.sqlite3_bind_double(st, i, d), string s => raw.sqlite3_bind_text(st, i, s),
                byte[] b => raw.sqlite3_bind_blob(st, i, b), _ => raw.sqlite3_bind_null(st, i)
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
                    raw.SQLITE_TEXT => raw.sqlite3_column_text(st, i).utf8_to_string(), raw.SQLITE_BLOB => raw.sqlite3_column_blob(st, i).ToArray(), _ => null
                };
            wiersze.Add(w);
        }
        if (rc != raw.SQLITE_DONE) throw Mapuj(raw.sqlite3_errmsg(db).utf8_to_string());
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
        if (sparsowane.TryGetValue(sql, out var s)) return s;
        var f = (TSqlScript)new TSql160Parser(true).Parse(new StringReader(sql), out var bledy);
        if (bledy.Count > 0) throw new BladSql(102, $"Incorrect syntax near line {bledy[0].Line}: {bledy[0].Message}");
        if (sparsowane.Count > 2000) sparsowane.Clear();
        return sparsowane[sql] = f;
    }

    /// <summary>Wykonuje wsad (albo skrypt z GO) w sesji; parametry RPC stają się zmiennymi wsadu.</summary>
    public void Wykonaj(Sesja s, string sql, IWyjscie w, IEnumerable<(string nazwa, Typ typ, object wartosc)> parametry = null)
    {
        lock (this)
        {
            biezaca = s;
            s.Wyjscie = w;
            try
            {
                foreach (var b in Parsuj(sql).Batches)
                {
                    s.Zmienne = new(StringComparer.OrdinalIgnoreCase);
                    foreach (var p in parametry ?? []) s.Zmienne[p.nazwa] = new Zmienna(p.typ, Przechowaj(p.wartosc, null));
                    foreach (var st in b.Statements) Instr(st);
                }
            }
            catch (BladSql e) { w.Blad(e.Numer, e.Message); }
            catch (Powrot) { }
            catch (Exception e) { w.Blad(50000, e.Message); }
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
            case BeginEndBlockStatement b: foreach (var x in b.StatementList.Statements) Instr(x); break;
            case DeclareVariableStatement d:
                foreach (var e in d.Declarations) s.Zmienne[e.VariableName.Value] = new Zmienna(TypZ(e.DataType), e.Value == null ? null : Wartosc(e.Value, TypZ(e.DataType)));
                break;
            case SetVariableStatement v:
                if (!s.Zmienne.TryGetValue(v.Variable.Name, out var z)) throw new BladSql(137, $"Must declare the scalar variable \"{v.Variable.Name}\".");
                z.Wartosc = Wartosc(v.Expression, z.Typ);
                s.RowCount = 1;
                break;
            case PredicateSetStatement p:
                if (p.Options.HasFlag(SetOptions.NoCount)) s.NoCount = p.IsOn;
                if (p.Options.HasFlag(SetOptions.FmtOnly)) s.FmtOnly = p.IsOn;
                break;
            case SetIdentityInsertStatement or CreateSchemaStatement or SetTransactionIsolationLevelStatement or PrintStatement: break;
            case ReturnStatement: throw new Powrot();
            case ExecuteStatement e: Wywolaj(e); break;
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
        var s = biezaca;
        var t = new Tlumacz(this, s, sel);
        using var st = Przygotuj(t.E(sel));
        if (sel.QueryExpression is QuerySpecification q && q.SelectElements.All(e => e is SelectSetVariable))
        {
            var w = Czytaj(st).LastOrDefault();
            for (int i = 0; w != null && i < w.Length; i++)
            {
                var z = s.Zmienne[((SelectSetVariable)q.SelectElements[i]).Variable.Name];
                z.Wartosc = Przechowaj(w[i], z.Typ);
            }
            return;
        }
        Wynik(st, Pierwsza(sel.QueryExpression)?.SelectElements, t, 0xC1);
    }

    static QuerySpecification Pierwsza(QueryExpression q) => q switch
    {
        QuerySpecification s => s, BinaryQueryExpression b => Pierwsza(b.FirstQueryExpression), QueryParenthesisExpression p => Pierwsza(p.QueryExpression), _ => null
    };

    void Zmiana(TSqlStatement st)
    {
        var s = biezaca;
        if (s.FmtOnly) return;
        var t = new Tlumacz(this, s, st);
        using var p = Przygotuj(t.E(st));
        var wyj = (st as InsertStatement)?.InsertSpecification.OutputClause;
        if (raw.sqlite3_column_count(p) > 0) Wynik(p, wyj?.SelectColumns, t, 0);
        else Czytaj(p);
        s.RowCount = raw.sqlite3_changes(db);
        if (st is InsertStatement i && i.InsertSpecification.Target is NamedTableReference n && tozsamosci.ContainsKey(n.SchemaObject.BaseIdentifier.Value))
            s.Tozsamosc = raw.sqlite3_last_insert_rowid(db);
        s.Wyjscie.Zrobione(s.NoCount ? null : s.RowCount, st switch { InsertStatement => 0xC3, DeleteStatement => 0xC4, _ => 0xC5 });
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
            var dekl = raw.sqlite3_column_decltype(st, i).utf8_to_string();
            typy[i] = (dekl == "INTEGER" ? Kolumny.GetValueOrDefault(raw.sqlite3_column_table_name(st, i).utf8_to_string() ?? "")?.GetValueOrDefault(raw.sqlite3_column_origin_name(st, i).utf8_to_string() ?? "") : null)
                ?? Typ.Z(dekl)
                ?? (wyrazenia ? t.Typuj(((SelectScalarExpression)elementy[i]).Expression) : null) ?? t.TypKolumny(null, nazwy[i]);
            if (wyrazenia && ((SelectScalarExpression)elementy[i]).ColumnName == null && ((SelectScalarExpression)elementy[i]).Expression is not ColumnReferenceExpression)
                nazwy[i] = "";
        }
        var wiersze = s.FmtOnly && polecenie == 0xC1 ? [] : Czytaj(st);
        for (int i = 0; i < n; i++)
        {
            var v = wiersze.Select(w => w[i]).FirstOrDefault(x => x != null);
            typy[i] ??= v switch
            {
                long l => l is >= int.MinValue and <= int.MaxValue ? Typ.Int : Typ.BigInt, double => Typ.Float, byte[] => Typ.Binarny,
                string => wiersze.Any(w => (w[i] as string)?.Length > 4000) ? Typ.TekstMax : Typ.Tekst, _ => Typ.Int
            };
            foreach (var w in wiersze) w[i] = Konwertuj(w[i], typy[i]);
        }
        s.Wyjscie.Wynik(nazwy, typy, wiersze);
        if (polecenie == 0xC1)
        {
            s.RowCount = wiersze.Count;
            s.Wyjscie.Zrobione(s.NoCount ? null : wiersze.Count, polecenie);
        }
    }

    void Wywolaj(ExecuteStatement e)
    {
        var s = biezaca;
        if (e.ExecuteSpecification.ExecutableEntity is not ExecutableProcedureReference r || r.ProcedureReference.ProcedureReference == null)
            throw new BladSql(50000, "Obsługiwane jest tylko EXEC procedury.");
        var nazwa = r.ProcedureReference.ProcedureReference.Name.BaseIdentifier.Value;
        if (!procedury.TryGetValue(nazwa, out var p)) throw new BladSql(2812, $"Could not find stored procedure '{nazwa}'.");
        var nowe = new Dictionary<string, Zmienna>(StringComparer.OrdinalIgnoreCase);
        for (int i = 0; i < p.Parameters.Count; i++)
        {
            var par = p.Parameters[i];
            var typ = TypZ(par.DataType);
            var arg = r.Parameters.FirstOrDefault(a => a.Variable != null && a.Variable.Name.Equals(par.VariableName.Value, StringComparison.OrdinalIgnoreCase))
                ?? (i < r.Parameters.Count && r.Parameters[i].Variable == null ? r.Parameters[i] : null);
            nowe[par.VariableName.Value] = new Zmienna(typ, arg != null ? Wartosc(arg.ParameterValue, typ) : par.Value != null ? Wartosc(par.Value, typ) : null);
        }
        var (stare, noCount) = (s.Zmienne, s.NoCount);
        s.Zmienne = nowe;
        try { foreach (var x in p.StatementList.Statements) Instr(x); }
        catch (Powrot) { }
        finally { (s.Zmienne, s.NoCount) = (stare, noCount); }
    }

    /// <summary>Funkcja skalarna ze skryptu wstawiana w miejsce wywołania (treść: BEGIN RETURN wyrażenie END).</summary>
    public string Wstaw(string nazwa, List<string> argumenty)
    {
        var f = Funkcje[nazwa];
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
                    var el = Pierwsza(v.SelectStatement.QueryExpression).SelectElements;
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
        long start = 1;
        var tl = new Tlumacz(this, biezaca, t);
        foreach (var c in t.Definition.ColumnDefinitions)
        {
            var typ = kol[c.ColumnIdentifier.Value] = TypZ(c.DataType);
            var d = Q(c.ColumnIdentifier.Value) + " ";
            if (c.IdentityOptions != null)
            {
                tozsamosc = c.ColumnIdentifier.Value;
                if (c.IdentityOptions.IdentitySeed != null) start = Convert.ToInt64(Skalar(tl.E(c.IdentityOptions.IdentitySeed)));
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
        if (tozsamosc != null && start != 1) Uruchom($"INSERT INTO sqlite_sequence (name, seq) VALUES ('{nazwa}', {start - 1})");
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

    /// <summary>Reset połączenia z puli albo jego zamknięcie: wycofanie transakcji i opcji sesji.</summary>
    public void Resetuj(Sesja s, bool zTransakcja)
    {
        if (zTransakcja) Zakoncz(s, false);
        s.NoCount = s.FmtOnly = false;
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

    static string Q(string n) => "\"" + n.Replace("\"", "\"\"") + "\"";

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
        UpdateSpecification u when u.FromClause != null => () => AktualizacjaZ(u),
        AssignmentSetClause a when a.Column != null => () => Q(a.Column.MultiPartIdentifier.Identifiers[^1].Value) + " = " + E(a.NewValue),
        SelectSetVariable v => () => E(v.Expression),
        LeftFunctionCall l => () => "lewy(" + string.Join(", ", l.Parameters.Select(E)) + ")",
        RightFunctionCall r => () => "prawy(" + string.Join(", ", r.Parameters.Select(E)) + ")",
        FunctionCall c => Funkcja(c),
        ParameterlessCall { ParameterlessCallType: ParameterlessCallType.CurrentTimestamp } => () => "getdate()",
        CastCall c => () => Rzutuj(E(c.Parameter), Silnik.TypZ(c.DataType), Typuj(c.Parameter)),
        ConvertCall c => () => Rzutuj(E(c.Parameter), Silnik.TypZ(c.DataType), Typuj(c.Parameter)),
        BinaryExpression { BinaryExpressionType: BinaryExpressionType.Add } b => () => Typuj(b)?.Tekstowy == true ? "(" + E(b.FirstExpression) + " || " + E(b.SecondExpression) + ")" : T(b),
        BooleanComparisonExpression b => () => Porownanie(b),
        ColumnReferenceExpression c when c.MultiPartIdentifier?.Count > 2 => () => string.Join(".", c.MultiPartIdentifier.Identifiers.TakeLast(2).Select(x => Q(x.Value))),
        _ => null
    };

    /// <summary>Porównanie jak w SQL Server: tekst bez rozróżniania wielkości liter, tekst z liczbą porównywany jako liczba.</summary>
    string Porownanie(BooleanComparisonExpression b)
    {
        Typ x = Typuj(b.FirstExpression), y = Typuj(b.SecondExpression);
        string l = E(b.FirstExpression), p = E(b.SecondExpression);
        if (x?.Data == true || y?.Data == true) (l, p) = ($"rzutuj_date({l}, 'datetime2')", $"rzutuj_date({p}, 'datetime2')");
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
            "DATEADD" or "DATEDIFF" or "DATEPART" => () => n.ToLowerInvariant() + "('" + T(c.Parameters[0]).Trim() + "', " + A(1) + ")",
            "SCOPE_IDENTITY" => () => ses.Tozsamosc?.ToString() ?? "NULL",
            "SUBSTRING" => () => "substr(" + A(0) + ")",
            _ => null
        };
    }

    /// <summary>Rzutowanie; decimal na tekst z jego skalą, jak w SQL Server (118.00, nie 118).</summary>
    static string Rzutuj(string x, Typ t, Typ z) => t.Nazwa switch
    {
        "int" or "bigint" or "smallint" or "tinyint" or "bit" => $"CAST({x} AS INTEGER)",
        "decimal" or "money" or "smallmoney" => $"round(CAST({x} AS REAL), {t.Skala})",
        "float" or "real" => $"CAST({x} AS REAL)",
        "datetime" or "datetime2" or "date" or "smalldatetime" => $"rzutuj_date({x}, '{t.Nazwa}')",
        "varbinary" or "binary" => $"CAST({x} AS BLOB)",
        _ => z?.Nazwa is "decimal" or "money" ? Rzutuj($"printf('%.{z.Skala}f', {x})", t, null)
            : t.Dlugosc > 0 ? $"substr(CAST({x} AS TEXT), 1, {t.Dlugosc})" : $"CAST({x} AS TEXT)"
    };

    string Zwrot(SelectElement e) => e is SelectScalarExpression { Expression: ColumnReferenceExpression c } x
        ? (c.ColumnType == ColumnType.Wildcard ? "*" : Q(c.MultiPartIdentifier.Identifiers[^1].Value)) + (x.ColumnName == null ? "" : " AS " + Q(x.ColumnName.Value))
        : E(e);

    /// <summary>UPDATE cel SET … FROM … w postaci T-SQL, gdy cel jest w FROM: cel wychodzi z FROM, warunek jego złączenia idzie do WHERE.</summary>
    string AktualizacjaZ(UpdateSpecification u)
    {
        var cel = ((NamedTableReference)u.Target).SchemaObject.BaseIdentifier.Value;
        var refs = u.FromClause.TableReferences;
        TableReference x = refs[0];
        QualifiedJoin j = null;
        while (x is QualifiedJoin q) { j = q; x = q.FirstTableReference; }
        if (x is not NamedTableReference r || !cel.Equals(r.Alias?.Value, StringComparison.OrdinalIgnoreCase) && !cel.Equals(r.SchemaObject.BaseIdentifier.Value, StringComparison.OrdinalIgnoreCase))
            return T(u);
        var warunki = new List<string>();
        if (j != null)
        {
            if (!edycje.TryGetValue(j.FirstTokenIndex, out var l)) edycje[j.FirstTokenIndex] = l = new();
            l.Insert(0, (j, () => E(j.SecondTableReference)));
            warunki.Add("(" + E(j.SearchCondition) + ")");
        }
        if (u.WhereClause != null) warunki.Add("(" + E(u.WhereClause.SearchCondition) + ")");
        var z = (j != null ? refs : refs.Skip(1)).Select(E).ToList();
        return "UPDATE " + E(r.SchemaObject) + (r.Alias != null ? " AS " + Q(r.Alias.Value) : "") + " SET " + string.Join(", ", u.SetClauses.Select(E))
            + (z.Count > 0 ? " FROM " + string.Join(", ", z) : "") + (warunki.Count > 0 ? " WHERE " + string.Join(" AND ", warunki) : "");
    }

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
                TSqlTokenType.UnicodeStringLiteral => t.Text[1..],
                TSqlTokenType.Variable => Zmienna(t.Text),
                _ => t.Text
            });
        }
        return sb.ToString();
    }

    string Zmienna(string n)
    {
        if (podst != null && podst.TryGetValue(n, out var p)) return p;
        if (!n.StartsWith("@@")) return n;
        return n.ToUpperInvariant() switch
        {
            "@@ROWCOUNT" => ses.RowCount.ToString(), "@@IDENTITY" => ses.Tozsamosc?.ToString() ?? "NULL", "@@TRANCOUNT" => ses.Tx > 0 ? "1" : "0",
            "@@ERROR" => "0", "@@SPID" => "51", _ => throw new BladSql(50000, "Nieobsługiwana zmienna " + n)
        };
    }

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
        IntegerLiteral l => long.TryParse(l.Value, out var v) && v is >= int.MinValue and <= int.MaxValue ? Typ.Int : Typ.BigInt,
        NumericLiteral l => new Typ("decimal", 0, 38, (byte)(l.Value.Contains('.') ? l.Value.Length - l.Value.IndexOf('.') - 1 : 0)),
        RealLiteral => Typ.Float,
        StringLiteral s => new Typ(s.IsNational ? "nvarchar" : "varchar", Math.Max(1, s.Value.Length)),
        VariableReference v => sil.Zmienna(v.Name)?.Typ,
        GlobalVariableExpression => Typ.Int,
        ParenthesisExpression p => Typuj(p.Expression),
        UnaryExpression u => Typuj(u.Expression),
        BinaryExpression b => Dzialanie(b),
        CastCall c => Silnik.TypZ(c.DataType),
        ConvertCall c => Silnik.TypZ(c.DataType),
        CoalesceExpression c => c.Expressions.Select(Typuj).Aggregate(Typ.Wyzszy),
        NullIfExpression n => Typuj(n.FirstExpression),
        IIfCall i => Typ.Wyzszy(Typuj(i.ThenExpression), Typuj(i.ElseExpression)),
        SearchedCaseExpression s => s.WhenClauses.Select(w => Typuj(w.ThenExpression)).Append(Typuj(s.ElseExpression)).Aggregate(Typ.Wyzszy),
        SimpleCaseExpression s => s.WhenClauses.Select(w => Typuj(w.ThenExpression)).Append(Typuj(s.ElseExpression)).Aggregate(Typ.Wyzszy),
        ScalarSubquery q => Typuj((q.QueryExpression as QuerySpecification)?.SelectElements[0] is SelectScalarExpression x ? x.Expression : null),
        ParameterlessCall => Typ.DataCzas,
        LeftFunctionCall or RightFunctionCall => Typ.Tekst,
        FunctionCall f => TypFunkcji(f),
        _ => null
    };

    /// <summary>Typ działania; sklejenie tekstów ma sumę długości.</summary>
    Typ Dzialanie(BinaryExpression b)
    {
        Typ x = Typuj(b.FirstExpression), y = Typuj(b.SecondExpression), t = Typ.Wyzszy(x, y);
        return x?.Tekstowy == true && y?.Tekstowy == true ? t with { Dlugosc = t.Dlugosc == -1 || x.Dlugosc + y.Dlugosc > 4000 ? -1 : x.Dlugosc + y.Dlugosc } : t;
    }

    Typ TypFunkcji(FunctionCall f)
    {
        Typ P(int i) => i < f.Parameters.Count ? Typuj(f.Parameters[i]) : null;
        var n = f.FunctionName.Value.ToUpperInvariant();
        if (sil.Funkcje.TryGetValue(n, out var u)) return (u.ReturnType as ScalarFunctionReturnType) is { } r ? Silnik.TypZ(r.DataType) : null;
        return n switch
        {
            "ISNULL" => P(0) ?? P(1),
            "COUNT" or "DATEDIFF" or "DATEPART" or "LEN" or "CHARINDEX" or "DATALENGTH" => Typ.Int,
            "COUNT_BIG" => Typ.BigInt,
            "SUM" or "AVG" => P(0) switch { { Nazwa: "int" or "smallint" or "tinyint" } => Typ.Int, { Nazwa: "decimal" } d => new Typ("decimal", 0, 38, d.Skala), var t => t },
            "MIN" or "MAX" or "ABS" or "ROUND" or "FLOOR" or "CEILING" => P(0),
            "GETDATE" or "GETUTCDATE" => Typ.DataCzas,
            "SYSDATETIME" or "SYSUTCDATETIME" => Typ.DataCzas2,
            "DATEADD" => P(2) is { Data: true } d ? d : Typ.DataCzas,
            "SCOPE_IDENTITY" => Typ.Identyfikator,
            "NEWID" => Typ.Guid,
            "SUBSTRING" or "UPPER" or "LOWER" or "LTRIM" or "RTRIM" or "TRIM" or "REPLACE" or "REPLICATE" or "STUFF" => P(0) is { Tekstowy: true } t ? t : Typ.Tekst,
            "CONCAT" or "FORMAT" => Typ.Tekst,
            _ => null
        };
    }
}
