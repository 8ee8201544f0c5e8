// Zastępczy serwer SQL (stand-in for SQL Server): protokół TDS 7.4 jednego połączenia klienta, bez szyfrowania.
// PRELOGIN, LOGIN7, wsady SQL, RPC sp_executesql, żądania transakcji, reset połączenia z puli.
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
    byte koniec = 0xFD; // token DONE instrukcji: DONE we wsadzie, DONEINPROC w RPC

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
                // Packet types not listed here, attention (0x06) among them, get no tokens and
                // only an empty reply packet, unlike SQL Server, which answers an attention with a
                // DONE token carrying the attention flag.
                switch (typ)
                {
                    case 0x12: Prelogin(); break;
                    case 0x10: Login(dane); break;
                    case 0x01: Wsad(dane); break;
                    case 0x03: Rpc(dane); break;
                    case 0x0E: Transakcja(dane); break;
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

    public void Zrobione(long ile, ushort polecenie) => Done(koniec, 0x01 | 0x10, polecenie, ile);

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
        Done(koniec, 0x01 | 0x02, 0, 0);
    }

    static int DlugoscDecimal(int p) => p <= 9 ? 5 : p <= 19 ? 9 : p <= 28 ? 13 : 17;
    static bool Plp(Typ t) => t.Dlugosc is <= 0 or > 4000;

    void TypInfo(Typ t)
    {
        switch (t.Nazwa)
        {
            case "decimal": U8(0x6A); U8(DlugoscDecimal(t.Precyzja)); U8(t.Precyzja); U8(t.Skala); break;
            case "datetime": U8(0x6F); U8(8); break;
            case "datetime2": U8(0x2A); U8(7); break;
            case var _ when t.Bajty > 0: U8(t.Nazwa == "bit" ? 0x68 : 0x26); U8(t.Bajty); break;
            default: U8(0xE7); U16(Plp(t) ? 0xFFFF : t.Dlugosc * 2); bufor.Write(Kolacja); break;
        }
    }

    void Wartosc(Typ t, object v)
    {
        if (t.Nazwa is "decimal" or "datetime" or "datetime2" || t.Bajty > 0)
        {
            byte[] b = v == null ? [] : t.Nazwa switch
            {
                "decimal" => Decimal(t, (decimal)v),
                "datetime" => DataCzas((DateTime)v),
                "datetime2" => [.. BitConverter.GetBytes(((DateTime)v).TimeOfDay.Ticks)[..5], .. BitConverter.GetBytes((((DateTime)v).Date - DateTime.MinValue).Days)[..3]],
                _ => BitConverter.GetBytes(v is bool p ? (p ? 1L : 0L) : Convert.ToInt64(v))[..t.Bajty]
            };
            U8(b.Length);
            bufor.Write(b);
            return;
        }
        var dane = v == null ? null : Encoding.Unicode.GetBytes((string)v);
        if (!Plp(t)) { U16(dane == null ? 0xFFFF : dane.Length); if (dane != null) bufor.Write(dane); return; }
        if (dane == null) { U64(ulong.MaxValue); return; }
        U64((ulong)dane.Length);
        if (dane.Length > 0) { I32(dane.Length); bufor.Write(dane); }
        I32(0);
    }

    /// <summary>Decimal: znak (1 = dodatnia) i wartość bez przecinka w skali kolumny.</summary>
    static byte[] Decimal(Typ t, decimal m)
    {
        var b = new byte[DlugoscDecimal(t.Precyzja)];
        b[0] = (byte)(m < 0 ? 0 : 1);
        BigInteger.Parse(Math.Abs(m).ToString("F" + t.Skala, System.Globalization.CultureInfo.InvariantCulture).Replace(".", "")).TryWriteBytes(b.AsSpan(1), out _, isUnsigned: true);
        return b;
    }

    /// <summary>Datetime: dni od 1900-01-01 i trzechsetne części sekundy.</summary>
    static byte[] DataCzas(DateTime c)
    {
        int dni = (c.Date - new DateTime(1900, 1, 1)).Days;
        long tyk = (long)Math.Round(c.TimeOfDay.Ticks * 300.0 / TimeSpan.TicksPerSecond);
        if (tyk >= 25920000) { dni++; tyk = 0; }
        return [.. BitConverter.GetBytes(dni), .. BitConverter.GetBytes((int)tyk)];
    }

    // ---------------------------------------------------------------- żądania
    void Prelogin()
    {
        // VERSION, ENCRYPTION = ENCRYPT_NOT_SUP, INSTOPT, MARS = 0
        byte[][] opcje = { [15, 0, 0x07, 0xD0, 0, 0], [2], [0], [0] };
        // The encryption option is always answered as not supported, so the client sends LOGIN7
        // unencrypted and no TLS follows, unlike SQL Server, which negotiates TLS at least for the
        // login packet.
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
        // The user name, password and database name in LOGIN7 are never checked, so every login
        // succeeds and any database is accepted, unlike SQL Server, which rejects bad credentials
        // or an unknown database with an error.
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
        koniec = 0xFD;
        var r = Czytnik(d);
        silnik.Wykonaj(sesja, Encoding.Unicode.GetString(d, (int)r.BaseStream.Position, d.Length - (int)r.BaseStream.Position), this);
        Done(0xFD, 0, 0, 0);
    }

    /// <summary>RPC sp_executesql (SqlClient przy poleceniu z parametrami): tekst, deklaracje, wartości parametrów.</summary>
    void Rpc(byte[] d)
    {
        koniec = 0xFF;
        var r = Czytnik(d);
        // These bytes are skipped whatever procedure id or name the request carries, so every RPC
        // runs as sp_executesql, unlike SQL Server, which runs the procedure it is given.
        r.ReadBytes(6); // 0xFFFF, numer procedury (10 = sp_executesql), opcje
        var par = new List<(string, Typ, object)>();
        while (r.BaseStream.Position < d.Length) par.Add(Parametr(r));
        silnik.Wykonaj(sesja, (string)par[0].Item3, this, par.Skip(2));
        U8(0x79); I32(0);
        Done(0xFE, 0, 0, 0);
    }

    (string, Typ, object) Parametr(BinaryReader r)
    {
        var nazwa = Encoding.Unicode.GetString(r.ReadBytes(r.ReadByte() * 2));
        r.ReadByte(); // status
        byte typ = r.ReadByte();
        if (typ is 0xE7 or 0xA7) // nvarchar, varchar; max jako PLP w kawałkach
        {
            int max = r.ReadUInt16();
            r.ReadBytes(5);
            byte[] t;
            if (max != 0xFFFF) t = r.ReadUInt16() is var n and not 0xFFFF ? r.ReadBytes(n) : null;
            else if (r.ReadUInt64() == ulong.MaxValue) t = null;
            else
            {
                var ms = new MemoryStream();
                for (int k; (k = r.ReadInt32()) != 0;) ms.Write(r.ReadBytes(k));
                t = ms.ToArray();
            }
            var unicode = typ == 0xE7;
            return (nazwa, new Typ(unicode ? "nvarchar" : "varchar", max == 0xFFFF ? -1 : unicode ? max / 2 : max), t == null ? null : (unicode ? Encoding.Unicode : Ansi).GetString(t));
        }
        // Typy o stałej długości: bajt długości (datetime2: skala), decimal: precyzja i skala, potem wartość z bajtem długości.
        byte info = r.ReadByte(), p = 0, s = 0;
        if (typ is 0x6A or 0x6C) (p, s) = (r.ReadByte(), r.ReadByte());
        var b = r.ReadBytes(r.ReadByte());
        // Other parameter types, such as float, money or varbinary, throw here, and the throw ends
        // the connection through the catch in Obsluguj, whereas SQL Server accepts them.
        var typT = typ switch
        {
            0x26 => info switch { 1 => Typ.TinyInt, 8 => Typ.BigInt, _ => Typ.Int }, 0x68 => Typ.Bit, 0x6F => Typ.DataCzas, 0x2A => Typ.DataCzas2,
            0x6A or 0x6C => new Typ("decimal", 0, p, s), _ => throw new InvalidDataException($"Nieobsługiwany typ parametru 0x{typ:X2}")
        };
        long L(int od, int n) => (long)new BigInteger(b.AsSpan(od, n), isUnsigned: true);
        return (nazwa, typT, b.Length == 0 ? null : typ switch
        {
            0x26 => (long)(b.Length switch { 1 => b[0], 4 => BitConverter.ToInt32(b), _ => BitConverter.ToInt64(b) }),
            0x68 => b[0] != 0,
            0x6F => new DateTime(1900, 1, 1).AddDays(BitConverter.ToInt32(b)).AddTicks((long)Math.Round(BitConverter.ToUInt32(b, 4) * (TimeSpan.TicksPerSecond / 300.0))),
            0x2A => DateTime.MinValue.AddDays(L(b.Length - 3, 3)).AddTicks(L(0, b.Length - 3) * (long)Math.Pow(10, 7 - info)),
            _ => (b[0] == 1 ? 1 : -1) * (decimal)new BigInteger(b.AsSpan(1), isUnsigned: true) / (decimal)Math.Pow(10, s)
        });
    }

    void Transakcja(byte[] d)
    {
        var r = Czytnik(d);
        long stara = sesja.Tx;
        // Only begin, commit and rollback are handled; the isolation level and name in a begin
        // request are ignored, and savepoint requests do nothing, unlike SQL Server.
        switch (r.ReadUInt16())
        {
            case 5: silnik.Rozpocznij(sesja); EnvTx(8, sesja.Tx, 0); break;
            case 7: silnik.Zakoncz(sesja, true); EnvTx(9, 0, stara); break;
            case 8: silnik.Zakoncz(sesja, false); EnvTx(10, 0, stara); break;
        }
        Done(0xFD, 0, 0, 0);
    }
}
