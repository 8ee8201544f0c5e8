// Zastępczy ERP (stand-in for Comarch Optima): operacje dokumentu na tabelach CDN.* ze stubs/Erp/optima.sql
// i wydruk dokumentu jako jednostronicowy plik PDF.
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Text;
using DokumentLibraryCore;
using DokumentLibraryCore.Integracje;
using Microsoft.Data.SqlClient;

namespace ErpZastepczy
{
    public class DokumentOptima : dsDokument
    {
        private static readonly CultureInfo Ic = CultureInfo.InvariantCulture;

        /// <summary>Symbole numeracji wg TrN_TypDokumentu.</summary>
        private static readonly Dictionary<int, string> Symbole = new Dictionary<int, string>
        {
            [301] = "FZ", [302] = "FS", [303] = "PW", [304] = "RW", [305] = "PA", [306] = "WZ", [307] = "PZ", [308] = "RO", [309] = "ZD", [312] = "MM"
        };

        public override bool ObslugujePlikDokumentu => true;

        public override (int, string)? znajdzDokumentPoNumerzeObcym(string numerObcy, int typDokumentu)
        {
            return Czytaj("SELECT TOP 1 TrN_TrNID, TrN_NumerPelny FROM CDN.TraNag WHERE TrN_NumerObcy = @n AND TrN_TypDokumentu = @t AND TrN_Anulowany = 0 ORDER BY TrN_TrNID",
                r => r.Read() ? (r.GetInt32(0), r.GetString(1)) : ((int, string)?)null, ("@n", numerObcy), ("@t", typDokumentu));
        }

        public override dsSchematyImportu.ImportResoult utworzDokumentZZamowieniaZewnetrznego(ZamowienieZewnetrzne zz, dsSchematyImportu.ImportSchematRow schemat)
        {
            return Utworz(zz);
        }

        public override void zapiszNumerListu(int erpId, string kurier, string nrListu, string linkSledzenia = null)
        {
            using var cmd = Polecenie("UPDATE CDN.TraNag SET TrN_NrListu = @nr WHERE TrN_TrNID = @id", null, ("@nr", Utnij(nrListu, 100)), ("@id", erpId));
            cmd.ExecuteNonQuery();
        }

        public override StatusDokumentuErp pobierzStatusDokumentu(int erpId)
        {
            return Czytaj("SELECT TrN_NumerPelny, TrN_Anulowany FROM CDN.TraNag WHERE TrN_TrNID = @id", r => r.Read()
                ? new StatusDokumentuErp { ErpId = erpId, Istnieje = true, Numer = r.GetString(0), Anulowany = Convert.ToInt32(r.GetValue(1)) != 0 }
                : new StatusDokumentuErp { ErpId = erpId }, ("@id", erpId));
        }

        public override byte[] pobierzPlikDokumentu(int erpId)
        {
            var (wiersze, razem) = Czytaj("SELECT TrN_NumerPelny, TrN_DataDok, TrN_PodNazwa, TrN_PodNipE, TrN_NumerObcy, TrN_RazemNetto, TrN_RazemBrutto, TrN_Waluta FROM CDN.TraNag WHERE TrN_TrNID = @id",
                r => r.Read()
                    ? (new List<string> { "Dokument " + r.GetString(0), "Data: " + r.GetDateTime(1).ToString("yyyy-MM-dd", Ic),
                          "Nabywca: " + Str(r, 2) + (Str(r, 3) == "" ? "" : ", NIP " + Str(r, 3)), "Numer obcy: " + Str(r, 4), "" },
                       string.Format(Ic, "Razem netto {0:0.00}, brutto {1:0.00} {2}", r.GetValue(5), r.GetValue(6), Str(r, 7)))
                    : throw new InvalidOperationException("Dokumentu " + erpId + " nie ma w ERP."), ("@id", erpId));
            wiersze.AddRange(Czytaj("SELECT TrE_Lp, TrE_TwrKod, TrE_TwrNazwa, TrE_Ilosc, TrE_Jm, TrE_CenaBrutto, TrE_WartoscBrutto FROM CDN.TraElem WHERE TrE_TrNId = @id ORDER BY TrE_Lp", r =>
            {
                var linie = new List<string>();
                while (r.Read())
                    linie.Add(string.Format(Ic, "{0}. {1} {2}: {3:0.####} {4} x {5:0.00} = {6:0.00}", r.GetValue(0), Str(r, 1), Str(r, 2), r.GetValue(3), Str(r, 4), r.GetValue(5), r.GetValue(6)));
                return linie;
            }, ("@id", erpId)));
            wiersze.Add("");
            wiersze.Add(razem);
            return Pdf(wiersze);
        }

        /// <summary>
        /// Dokument z zamówienia: typ z Opcje["TypDokumentu"] (domyślnie 308 RO), magazyn z Opcje["Magazyn"] (symbol; domyślnie
        /// pierwszy), towar po kodzie albo EAN, cena brutto z pozycji albo (gdy 0) z ceny nr 1 towaru. Pozycja bez kartoteki
        /// (poza usługą) = ErrStatus 2.
        /// </summary>
        internal static dsSchematyImportu.ImportResoult Utworz(ZamowienieZewnetrzne zz)
        {
            int typ = zz.Opcje.TryGetValue("TypDokumentu", out var t) && int.TryParse(t, out var ti) ? ti : 308;
            var linie = new List<(int? TwrId, string Kod, string Nazwa, string Jm, decimal Ilosc, decimal Cena, decimal Stawka)>();
            var braki = new List<string>();
            foreach (var p in zz.Pozycje)
            {
                var twr = Czytaj(@"SELECT TOP 1 t.Twr_TwrId, t.Twr_Kod, t.Twr_Nazwa, t.Twr_JM, t.Twr_Stawka,
                        (SELECT CASE WHEN c.TwC_Typ = 2 THEN c.TwC_Wartosc ELSE c.TwC_Wartosc * (100 + t.Twr_Stawka) / 100 END
                         FROM CDN.TwrCeny c WHERE c.TwC_TwrID = t.Twr_TwrId AND c.TwC_TwCNumer = 1)
                    FROM CDN.Towary t WHERE (t.Twr_Kod = @k AND @k <> '') OR (t.Twr_EAN = @e AND @e <> '')
                    ORDER BY CASE WHEN t.Twr_Kod = @k THEN 0 ELSE 1 END",
                    r => r.Read() ? (r.GetInt32(0), r.GetString(1), r.GetString(2), r.GetString(3), Convert.ToDecimal(r.GetValue(4)), r.IsDBNull(5) ? 0m : Convert.ToDecimal(r.GetValue(5)))
                                  : ((int Id, string Kod, string Nazwa, string Jm, decimal Stawka, decimal Cena)?)null,
                    ("@k", p.Kod ?? ""), ("@e", p.Ean ?? ""));
                if (twr == null && !p.Usluga)
                {
                    braki.Add((string.IsNullOrEmpty(p.Kod) ? p.Ean : p.Kod) + " (" + p.Nazwa + ")");
                    continue;
                }
                bool cenaZPozycji = twr == null || p.CenaBrutto != 0;
                linie.Add((twr?.Id, twr?.Kod ?? p.Kod, twr?.Nazwa ?? p.Nazwa, twr?.Jm ?? (string.IsNullOrEmpty(p.Jednostka) ? "szt" : p.Jednostka), p.Ilosc,
                    cenaZPozycji ? p.CenaBrutto : twr.Value.Cena, cenaZPozycji ? p.StawkaVat : twr.Value.Stawka));
            }
            if (braki.Count > 0)
                return new dsSchematyImportu.ImportResoult(0, "", 2) { ErrMsg = "brak kartoteki towaru: " + string.Join(", ", braki) };
            if (linie.Count == 0)
                return new dsSchematyImportu.ImportResoult(0, "", 1) { ErrMsg = "dokument bez pozycji" };

            var wartosci = linie.Select(l => Math.Round(l.Ilosc * l.Cena, 2)).Select((b, i) => (Brutto: b, Netto: Math.Round(b * 100 / (100 + linie[i].Stawka), 2))).ToList();
            object mag = Skalar("SELECT TOP 1 Mag_MagId FROM CDN.Magazyny ORDER BY CASE WHEN Mag_Symbol = @s THEN 0 ELSE 1 END, Mag_MagId", null,
                ("@s", zz.Opcje.TryGetValue("Magazyn", out var s) ? s : ""));
            var teraz = DateTime.Now;
            var n = zz.Nabywca ?? new AdresZewnetrzny();
            var d = zz.Dostawa ?? n;
            using var tx = Polaczenie().BeginTransaction();
            int numer = Convert.ToInt32(Skalar("SELECT ISNULL(MAX(TrN_Numer), 0) + 1 FROM CDN.TraNag WHERE TrN_TypDokumentu = @t AND TrN_Rok = @r", tx, ("@t", typ), ("@r", teraz.Year)));
            string numerPelny = (Symbole.TryGetValue(typ, out var symbol) ? symbol : "D" + typ) + "/" + numer + "/" + teraz.Year;
            int id = Convert.ToInt32(Skalar(@"INSERT INTO CDN.TraNag (TrN_TypDokumentu, TrN_NumerPelny, TrN_NumerObcy, TrN_Numer, TrN_Rok, TrN_Miesiac, TrN_DataDok,
                    TrN_DataOpe, TrN_DataWys, TrN_Opis, TrN_PodKod, TrN_PodNazwa, TrN_PodNipKraj, TrN_PodNipE, TrN_OdbNazwa, TrN_OdbUlica, TrN_OdbMiasto,
                    TrN_OdbKodPocztowy, TrN_OdbKraj, TrN_OdbTelefon, TrN_OdbEmail, TrN_Waluta, TrN_MagId, TrN_RazemNetto, TrN_RazemBrutto, TrN_Kurier)
                VALUES (@typ, @numerPelny, @obcy, @numer, @rok, @mies, @data, @data, @data, @opis, @podKod, @podNazwa, @nipKraj, @nip, @odbNazwa, @ulica,
                    @miasto, @kod, @kraj, @tel, @email, @waluta, @mag, @netto, @brutto, @kurier);
                SELECT CAST(SCOPE_IDENTITY() AS int)", tx,
                ("@typ", typ), ("@numerPelny", numerPelny), ("@obcy", Pusty(Utnij(zz.NumerObcy, 50))), ("@numer", numer), ("@rok", teraz.Year), ("@mies", teraz.Month),
                ("@data", teraz), ("@opis", Pusty(Utnij(zz.Uwagi, 1000))), ("@podKod", Pusty(zz.KontrahentKod)), ("@podNazwa", Pusty(n.Firma != "" ? n.Firma : n.Nazwa)),
                ("@nipKraj", n.Nip != "" ? n.KrajKod : null), ("@nip", Pusty(n.Nip)), ("@odbNazwa", Pusty(d.Nazwa != "" ? d.Nazwa : d.Firma)), ("@ulica", Pusty(d.Ulica)),
                ("@miasto", Pusty(d.Miasto)), ("@kod", Pusty(d.KodPocztowy)), ("@kraj", Pusty(d.KrajKod)), ("@tel", Pusty(d.Telefon)), ("@email", Pusty(d.Email)),
                ("@waluta", string.IsNullOrEmpty(zz.Waluta) ? "PLN" : zz.Waluta), ("@mag", mag), ("@netto", wartosci.Sum(w => w.Netto)),
                ("@brutto", wartosci.Sum(w => w.Brutto)), ("@kurier", Pusty(Utnij(zz.Kurier, 100)))));
            for (int i = 0; i < linie.Count; i++)
            {
                var l = linie[i];
                using var cmd = Polecenie(@"INSERT INTO CDN.TraElem (TrE_TrNId, TrE_Lp, TrE_TwrId, TrE_TwrKod, TrE_TwrNazwa, TrE_Ilosc, TrE_Jm, TrE_Cena, TrE_CenaBrutto,
                        TrE_Stawka, TrE_WartoscNetto, TrE_WartoscBrutto)
                    VALUES (@n, @lp, @twr, @kod, @nazwa, @ilosc, @jm, @cena, @cenaB, @stawka, @netto, @brutto)", tx,
                    ("@n", id), ("@lp", i + 1), ("@twr", l.TwrId), ("@kod", Utnij(l.Kod, 50)), ("@nazwa", Utnij(l.Nazwa, 300)), ("@ilosc", l.Ilosc), ("@jm", l.Jm),
                    ("@cena", Math.Round(l.Cena * 100 / (100 + l.Stawka), 4)), ("@cenaB", l.Cena), ("@stawka", l.Stawka), ("@netto", wartosci[i].Netto),
                    ("@brutto", wartosci[i].Brutto));
                cmd.ExecuteNonQuery();
            }
            tx.Commit();
            return new dsSchematyImportu.ImportResoult(id, numerPelny, 0);
        }

        // ---------------------------------------------------------------- SQL

        private static SqlConnection Polaczenie()
        {
            if (Erp.conn == null || Erp.conn.State != ConnectionState.Open) Erp.ERP?.PolaczSql();
            return Erp.conn ?? throw new InvalidOperationException("Brak połączenia z bazą ERP (Erp.conn).");
        }

        private static SqlCommand Polecenie(string sql, SqlTransaction tx, params (string Nazwa, object Wartosc)[] parametry)
        {
            var cmd = new SqlCommand(sql, tx?.Connection ?? Polaczenie(), tx);
            foreach (var (nazwa, wartosc) in parametry) cmd.Parameters.AddWithValue(nazwa, wartosc ?? DBNull.Value);
            return cmd;
        }

        private static object Skalar(string sql, SqlTransaction tx, params (string, object)[] parametry)
        {
            using var cmd = Polecenie(sql, tx, parametry);
            return cmd.ExecuteScalar();
        }

        private static T Czytaj<T>(string sql, Func<SqlDataReader, T> czytaj, params (string, object)[] parametry)
        {
            using var cmd = Polecenie(sql, null, parametry);
            using var r = cmd.ExecuteReader();
            return czytaj(r);
        }

        private static string Str(SqlDataReader r, int i) => r.IsDBNull(i) ? "" : Convert.ToString(r.GetValue(i), Ic);

        private static string Pusty(string s) => string.IsNullOrEmpty(s) ? null : s;

        private static string Utnij(string s, int max) => s == null || s.Length <= max ? s : s.Substring(0, max);

        // ---------------------------------------------------------------- PDF

        /// <summary>Jednostronicowy PDF (Helvetica) z wierszami tekstu; polskie litery bez ogonków, inne spoza ASCII jako '?'.</summary>
        private static byte[] Pdf(IEnumerable<string> wiersze)
        {
            var tresc = new StringBuilder("BT /F1 10 Tf 40 800 Td 14 TL\n");
            foreach (var w in wiersze) tresc.Append('(').Append(PdfTekst(w)).Append(") Tj T*\n");
            tresc.Append("ET");
            string[] obiekty =
            {
                "<< /Type /Catalog /Pages 2 0 R >>",
                "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
                "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] /Resources << /Font << /F1 4 0 R >> >> /Contents 5 0 R >>",
                "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>",
                "<< /Length " + tresc.Length + " >>\nstream\n" + tresc + "\nendstream"
            };
            var pdf = new StringBuilder("%PDF-1.4\n");
            var offsety = new List<int>();
            for (int i = 0; i < obiekty.Length; i++)
            {
                offsety.Add(pdf.Length);
                pdf.Append(i + 1).Append(" 0 obj\n").Append(obiekty[i]).Append("\nendobj\n");
            }
            int xref = pdf.Length;
            pdf.Append("xref\n0 ").Append(obiekty.Length + 1).Append("\n0000000000 65535 f \n");
            foreach (int o in offsety) pdf.Append(o.ToString("D10", Ic)).Append(" 00000 n \n");
            pdf.Append("trailer\n<< /Size ").Append(obiekty.Length + 1).Append(" /Root 1 0 R >>\nstartxref\n").Append(xref).Append("\n%%EOF\n");
            return Encoding.ASCII.GetBytes(pdf.ToString());
        }

        private static string PdfTekst(string s) => string.Concat(PosPrintingHelper.tools.usunPolskieZnaki(s)
            .Select(c => c == '(' || c == ')' || c == '\\' ? "\\" + c : c < 32 || c > 126 ? "?" : c.ToString()));
    }
}
