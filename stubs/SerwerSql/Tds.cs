// Zastępczy serwer SQL (stand-in for SQL Server): protokół TDS 7.4 jednego połączenia klienta, bez szyfrowania.
// PRELOGIN, LOGIN7, wsady SQL, RPC sp_executesql, żądania transakcji, ATTENTION, reset połączenia z puli.
using System.Net.Sockets;
using System.Numerics;
using System.Text;

namespace SerwerSql;

sealed class PolaczenieTds(TcpClient klient, Silnik silnik) : IWyjscie
{
    // Polish_CI_AS: LCID 0x0415, bez rozróżniania wielkości liter, kana i szerokości; strona kodowa 1250.
    static readonly byte[] Kolacja = { 0x15, 0x04, 0xD0, 0x00, 0x00 };
    static readonly Encoding Ansi;
    readonly NetworkStream strumien = klient.GetStream();
    readonly Sesja sesja = new();
    readonly MemoryStream bufor = new();
    int rozmiarPakietu = 4096;
    bool rpc;

    static PolaczenieTds()
    {
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        Ansi = Encoding.GetEncoding(1250);
    }

    public void Obsluguj()
    {
        try
        {
            while (Czytaj(out var typ, out var status, out var dane))
            {
                if ((status & 0x18) != 0)
                {
                    silnik.Resetuj(sesja, (status & 0x08) != 0);
                    Token(0xE3, () => { U8(18); U8(0); U8(0); });
                }
                switch (typ)
                {
                    case 0x12: Prelogin(); break;
                    case 0x10: Login(dane); break;
                    case 0x01: Wsad(dane); break;
                    case 0x03: Rpc(dane); break;
                    case 0x0E: Transakcja(dane); break;
                    case 0x06: Done(0xFD, 0x20, 0, 0); break;
                    default: Blad(50000, "Nieobsługiwany typ pakietu " + typ); Done(0xFD, 0x02, 0, 0); break;
                }
                Wyslij();
            }
        }
        catch (Exception) { } // zerwane połączenie albo zatrzymany serwer
        try { silnik.Resetuj(sesja, true); }
        catch (Exception) { }
        klient.Dispose();
    }

    // ---------------------------------------------------------------- pakiety
    bool Czytaj(out byte typ, out byte status, out byte[] dane)
    {
        var wynik = new MemoryStream();
        var nag = new byte[8];
        typ = status = 0;
        for (bool pierwszy = true; ; pierwszy = false)
        {
            if (!Pelne(nag)) { dane = null; return false; }
            if (pierwszy) { typ = nag[0]; status = nag[1]; }
            var tresc = new byte[(nag[2] << 8 | nag[3]) - 8];
            if (!Pelne(tresc)) { dane = null; return false; }
            wynik.Write(tresc);
            if ((nag[1] & 0x01) != 0) break;
        }
        dane = wynik.ToArray();
        return true;
    }

    bool Pelne(byte[] b)
    {
        for (int n = 0, r; n < b.Length; n += r)
            if ((r = strumien.Read(b, n, b.Length - n)) == 0) return false;
        return true;
    }

    void Wyslij()
    {
        var b = bufor.ToArray();
        bufor.SetLength(0);
        byte nr = 1;
        for (int od = 0; od < b.Length || od == 0; od += rozmiarPakietu - 8)
        {
            int n = Math.Min(rozmiarPakietu - 8, b.Length - od);
            bool ostatni = od + n >= b.Length;
            strumien.Write([0x04, (byte)(ostatni ? 1 : 0), (byte)((n + 8) >> 8), (byte)(n + 8), 0, 0, nr++, 0]);
            strumien.Write(b, od, n);
            if (ostatni) break;
        }
    }

    // ---------------------------------------------------------------- zapis tokenów
    void U8(int v) => bufor.WriteByte((byte)v);
    void U16(int v) => bufor.Write(BitConverter.GetBytes((ushort)v));
    void I32(int v) => bufor.Write(BitConverter.GetBytes(v));
    void U64(ulong v) => bufor.Write(BitConverter.GetBytes(v));
    void BTekst(string s) { U8(s.Length); bufor.Write(Encoding.Unicode.GetBytes(s)); }

    void Token(byte typ, Action tresc)
    {
        U8(typ);
        long p = bufor.Position;
        U16(0);
        tresc();
        long k = bufor.Position;
        bufor.Position = p;
        U16((int)(k - p - 2));
        bufor.Position = k;
    }

    void Done(byte token, int status, int polecenie, long ile)
    {
        U8(token);
        U16(status);
        U16(polecenie);
        U64((ulong)ile);
    }

    void Env(byte typ, string nowa, string stara) => Token(0xE3, () => { U8(typ); BTekst(nowa); BTekst(stara); });

    void EnvTx(byte typ, long nowa, long stara) => Token(0xE3, () =>
    {
        U8(typ);
        foreach (var v in new[] { nowa, stara })
        {
            U8(v == 0 ? 0 : 8);
            if (v != 0) bufor.Write(BitConverter.GetBytes(v));
        }
    });

    public void Wynik(string[] nazwy, Typ[] typy, List<object[]> wiersze)
    {
        U8(0x81);
        U16(nazwy.Length);
        for (int i = 0; i < nazwy.Length; i++)
        {
            I32(0);
            U16(0x0001 | 0x0008);
            TypInfo(typy[i]);
            BTekst(nazwy[i]);
        }
        foreach (var w in wiersze)
        {
            U8(0xD1);
            for (int i = 0; i < w.Length; i++) Wartosc(typy[i], w[i]);
        }
    }

    public void Zrobione(long? ile, ushort polecenie) => Done(rpc ? (byte)0xFF : (byte)0xFD, 0x01 | (ile.HasValue ? 0x10 : 0), polecenie, ile ?? 0);

    public void Blad(int numer, string tekst)
    {
        Token(0xAA, () =>
        {
            I32(numer);
            U8(1);
            U8(16);
            U16(tekst.Length);
            bufor.Write(Encoding.Unicode.GetBytes(tekst));
            BTekst("SerwerSql");
            BTekst("");
            I32(1);
        });
        Done(rpc ? (byte)0xFF : (byte)0xFD, 0x01 | 0x02, 0, 0);
    }

    static int DlugoscDecimal(int p) => p <= 9 ? 5 : p <= 19 ? 9 : p <= 28 ? 13 : 17;

    void TypInfo(Typ t)
    {
        switch (t.Nazwa)
        {
            case "int" or "bigint" or "smallint" or "tinyint": U8(0x26); U8(t.Nazwa switch { "bigint" => 8, "smallint" => 2, "tinyint" => 1, _ => 4 }); break;
            case "bit": U8(0x68); U8(1); break;
            case "decimal" or "money" or "smallmoney": U8(0x6A); U8(DlugoscDecimal(t.Precyzja)); U8(t.Precyzja); U8(t.Skala); break;
            case "float" or "real": U8(0x6D); U8(8); break;
            case "datetime" or "smalldatetime": U8(0x6F); U8(8); break;
            case "datetime2": U8(0x2A); U8(7); break;
            case "date": U8(0x28); break;
            case "uniqueidentifier": U8(0x24); U8(16); break;
            case "varbinary" or "binary": U8(0xA5); U16(t.Dlugosc is > 0 and <= 8000 ? t.Dlugosc : 0xFFFF); break;
            default: U8(0xE7); U16(t.Dlugosc is > 0 and <= 4000 ? t.Dlugosc * 2 : 0xFFFF); bufor.Write(Kolacja); break;
        }
    }

    void Wartosc(Typ t, object v)
    {
        switch (t.Nazwa)
        {
            case "int" or "bigint" or "smallint" or "tinyint" or "bit":
                int n = t.Nazwa switch { "bigint" => 8, "smallint" => 2, "int" => 4, _ => 1 };
                U8(v == null ? 0 : n);
                if (v != null) bufor.Write(BitConverter.GetBytes(v is bool b ? (b ? 1L : 0L) : Convert.ToInt64(v)), 0, n);
                break;
            case "decimal" or "money" or "smallmoney":
                if (v == null) { U8(0); break; }
                int d = DlugoscDecimal(t.Precyzja);
                var m = (decimal)v;
                var liczba = new BigInteger(Math.Abs(m) * (decimal)Math.Pow(10, t.Skala));
                U8(d);
                U8(m < 0 ? 0 : 1);
                var bajty = new byte[d - 1];
                liczba.TryWriteBytes(bajty, out _, isUnsigned: true);
                bufor.Write(bajty);
                break;
            case "float" or "real":
                U8(v == null ? 0 : 8);
                if (v != null) bufor.Write(BitConverter.GetBytes((double)v));
                break;
            case "datetime" or "smalldatetime":
                if (v == null) { U8(0); break; }
                var c = (DateTime)v;
                int dni = (c.Date - new DateTime(1900, 1, 1)).Days;
                long tyk = (long)Math.Round(c.TimeOfDay.Ticks * 300.0 / TimeSpan.TicksPerSecond);
                if (tyk >= 25920000) { dni++; tyk = 0; }
                U8(8); I32(dni); I32((int)tyk);
                break;
            case "datetime2" or "date":
                if (v == null) { U8(0); break; }
                var dt = (DateTime)v;
                U8(t.Nazwa == "date" ? 3 : 8);
                if (t.Nazwa == "datetime2") bufor.Write(BitConverter.GetBytes(dt.TimeOfDay.Ticks), 0, 5);
                bufor.Write(BitConverter.GetBytes((dt.Date - DateTime.MinValue).Days), 0, 3);
                break;
            case "uniqueidentifier":
                U8(v == null ? 0 : 16);
                if (v != null) bufor.Write(((Guid)v).ToByteArray());
                break;
            default:
                var dane = v == null ? null : v as byte[] ?? Encoding.Unicode.GetBytes((string)v);
                bool plp = t.Nazwa is "varbinary" or "binary" ? t.Dlugosc is <= 0 or > 8000 : t.Dlugosc is <= 0 or > 4000;
                if (!plp) { U16(dane == null ? 0xFFFF : dane.Length); if (dane != null) bufor.Write(dane); break; }
                if (dane == null) { U64(ulong.MaxValue); break; }
                U64((ulong)dane.Length);
                if (dane.Length > 0) { I32(dane.Length); bufor.Write(dane); }
                I32(0);
                break;
        }
    }

    // ---------------------------------------------------------------- żądania
    void Prelogin()
    {
        // VERSION, ENCRYPTION = ENCRYPT_NOT_SUP, INSTOPT, MARS = 0
        byte[][] opcje = { [15, 0, 0x07, 0xD0, 0, 0], [2], [0], [0] };
        int od = opcje.Length * 5 + 1;
        for (int i = 0; i < opcje.Length; i++)
        {
            U8(i == 3 ? 4 : i);
            U8(od >> 8); U8(od);
            U8(0); U8(opcje[i].Length);
            od += opcje[i].Length;
        }
        U8(0xFF);
        foreach (var o in opcje) bufor.Write(o);
    }

    void Login(byte[] d)
    {
        rozmiarPakietu = Math.Clamp(BitConverter.ToInt32(d, 8), 512, 32767);
        int ib = BitConverter.ToUInt16(d, 68), cch = BitConverter.ToUInt16(d, 70);
        var baza = cch > 0 ? Encoding.Unicode.GetString(d, ib, cch * 2) : "master";
        Env(1, baza, "master");
        Token(0xE3, () => { U8(7); U8(5); bufor.Write(Kolacja); U8(0); });
        Token(0xAD, () => { U8(1); bufor.Write([0x74, 0, 0, 4]); BTekst("Microsoft SQL Server"); bufor.Write([15, 0, 0x07, 0xD0]); });
        Env(4, rozmiarPakietu.ToString(), "4096");
        Done(0xFD, 0, 0, 0);
    }

    static BinaryReader Czytnik(byte[] d)
    {
        var r = new BinaryReader(new MemoryStream(d));
        r.BaseStream.Position = r.ReadInt32(); // ALL_HEADERS
        return r;
    }

    void Wsad(byte[] d)
    {
        rpc = false;
        var r = Czytnik(d);
        silnik.Wykonaj(sesja, Encoding.Unicode.GetString(d, (int)r.BaseStream.Position, d.Length - (int)r.BaseStream.Position), this);
        Done(0xFD, 0, 0, 0);
    }

    void Rpc(byte[] d)
    {
        rpc = true;
        var r = Czytnik(d);
        int dl = r.ReadUInt16();
        string proc = dl == 0xFFFF ? (r.ReadUInt16() == 10 ? "sp_executesql" : "?") : Encoding.Unicode.GetString(r.ReadBytes(dl * 2));
        r.ReadUInt16();
        var par = new List<(string, Typ, object)>();
        while (r.BaseStream.Position < d.Length) par.Add(Parametr(r));
        if (!proc.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase) || par.Count == 0)
            Blad(2812, $"Could not find stored procedure '{proc}'.");
        else
            silnik.Wykonaj(sesja, (string)par[0].Item3, this, par.Skip(2));
        U8(0x79); I32(0);
        Done(0xFE, 0, 0, 0);
    }

    (string, Typ, object) Parametr(BinaryReader r)
    {
        var nazwa = Encoding.Unicode.GetString(r.ReadBytes(r.ReadByte() * 2));
        r.ReadByte(); // status
        byte typ = r.ReadByte();
        switch (typ)
        {
            case 0x26 or 0x68:
            {
                int n = r.ReadByte(), dl = r.ReadByte();
                object v = dl switch { 0 => null, 1 => (long)r.ReadByte(), 2 => (long)r.ReadInt16(), 4 => (long)r.ReadInt32(), _ => r.ReadInt64() };
                if (typ == 0x68) return (nazwa, Typ.Bit, v == null ? null : (long)v != 0);
                return (nazwa, n switch { 1 => new Typ("tinyint"), 2 => new Typ("smallint"), 8 => Typ.BigInt, _ => Typ.Int }, v);
            }
            case 0x6A or 0x6C:
            {
                r.ReadByte();
                byte p = r.ReadByte(), s = r.ReadByte();
                int dl = r.ReadByte();
                if (dl == 0) return (nazwa, new Typ("decimal", 0, p, s), null);
                bool dodatnia = r.ReadByte() == 1;
                var m = (decimal)new BigInteger(r.ReadBytes(dl - 1), isUnsigned: true) / (decimal)Math.Pow(10, s);
                return (nazwa, new Typ("decimal", 0, p, s), dodatnia ? m : -m);
            }
            case 0x6D:
            {
                r.ReadByte();
                int dl = r.ReadByte();
                return (nazwa, Typ.Float, dl == 0 ? null : dl == 4 ? (double)r.ReadSingle() : r.ReadDouble());
            }
            case 0x6E:
            {
                r.ReadByte();
                int dl = r.ReadByte();
                object v = dl == 0 ? null : dl == 4 ? r.ReadInt32() / 10000m : ((long)r.ReadInt32() << 32 | r.ReadUInt32()) / 10000m;
                return (nazwa, new Typ("money", 0, 19, 4), v);
            }
            case 0x6F:
            {
                r.ReadByte();
                int dl = r.ReadByte();
                object v = dl == 0 ? null : dl == 4 ? new DateTime(1900, 1, 1).AddDays(r.ReadUInt16()).AddMinutes(r.ReadUInt16())
                    : new DateTime(1900, 1, 1).AddDays(r.ReadInt32()).AddTicks((long)Math.Round(r.ReadUInt32() * (TimeSpan.TicksPerSecond / 300.0)));
                return (nazwa, Typ.DataCzas, v);
            }
            case 0x28 or 0x2A or 0x2B:
            {
                int skala = typ == 0x28 ? 0 : r.ReadByte(), dl = r.ReadByte();
                if (dl == 0) return (nazwa, typ == 0x28 ? new Typ("date") : Typ.DataCzas2, null);
                long czas = 0;
                if (typ != 0x28)
                {
                    var b = r.ReadBytes(skala <= 2 ? 3 : skala <= 4 ? 4 : 5);
                    for (int i = b.Length - 1; i >= 0; i--) czas = czas << 8 | b[i];
                    czas *= (long)Math.Pow(10, 7 - skala);
                }
                var db = r.ReadBytes(3);
                var v = DateTime.MinValue.AddDays(db[0] | db[1] << 8 | db[2] << 16).AddTicks(czas);
                if (typ == 0x2B) v = v.AddMinutes(r.ReadInt16());
                return (nazwa, typ == 0x28 ? new Typ("date") : Typ.DataCzas2, v);
            }
            case 0x24:
            {
                r.ReadByte();
                int dl = r.ReadByte();
                return (nazwa, Typ.Guid, dl == 0 ? null : new Guid(r.ReadBytes(16)));
            }
            case 0xE7 or 0xEF or 0xA7 or 0xAF or 0xA5 or 0xAD:
            {
                int max = r.ReadUInt16();
                bool znaki = typ is not (0xA5 or 0xAD), unicode = typ is 0xE7 or 0xEF;
                if (znaki) r.ReadBytes(5);
                byte[] b;
                if (max == 0xFFFF)
                {
                    ulong dl = r.ReadUInt64();
                    var ms = new MemoryStream();
                    if (dl != ulong.MaxValue)
                        for (int k; (k = r.ReadInt32()) != 0;) ms.Write(r.ReadBytes(k));
                    b = dl == ulong.MaxValue ? null : ms.ToArray();
                }
                else
                {
                    int dl = r.ReadUInt16();
                    b = dl == 0xFFFF ? null : r.ReadBytes(dl);
                }
                var t = new Typ(unicode ? "nvarchar" : znaki ? "varchar" : "varbinary", max == 0xFFFF ? -1 : unicode ? max / 2 : max);
                return (nazwa, t, b == null ? null : !znaki ? b : (unicode ? Encoding.Unicode : Ansi).GetString(b));
            }
            case 0x63 or 0x23 or 0x22:
            {
                r.ReadInt32();
                if (typ != 0x22) r.ReadBytes(5);
                int dl = r.ReadInt32();
                var b = dl == -1 ? null : r.ReadBytes(dl);
                return (nazwa, typ == 0x22 ? Typ.Binarny : Typ.TekstMax, b == null ? null : typ == 0x22 ? b : (typ == 0x63 ? Encoding.Unicode : Ansi).GetString(b));
            }
            default: throw new InvalidDataException($"Nieobsługiwany typ parametru 0x{typ:X2}");
        }
    }

    void Transakcja(byte[] d)
    {
        var r = Czytnik(d);
        long stara = sesja.Tx;
        switch (r.ReadUInt16())
        {
            case 5: silnik.Rozpocznij(sesja); EnvTx(8, sesja.Tx, 0); break;
            case 7: silnik.Zakoncz(sesja, true); EnvTx(9, 0, stara); break;
            case 8: silnik.Zakoncz(sesja, false); EnvTx(10, 0, stara); break;
        }
        Done(0xFD, 0, 0, 0);
    }
}
