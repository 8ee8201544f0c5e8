/*
 * Exercises the library's public entry points end to end: reading documents from PC-Market text,
 * ECOD XML, collector CSV, the ERP database and an iPos service, PC-Market export with export
 * marking, the WMS schema, Zebra label templates, the REST helper, per-thread service mode,
 * address splitting and file logging. Each test instance owns a fresh temporary directory and an
 * Srodowisko that is created only on first use; Dispose releases both. The environment supplies
 * SQL execution (Wykonaj), schema runs (Uruchom) and a service address. Tests that change
 * process-wide state, such as the culture, the configuration file, Settings1, the print queue
 * directory or Erp.LogPath, restore it in finally blocks so other tests in the collection see the
 * original values.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using DokumentLibraryCore.Integracje;
using DocumentLibCore.Properties;
using EnovaDocumentLib;
using Microsoft.AspNetCore.Http;
using Xunit;

namespace DokumentLibraryCore.Tests
{
    /// <summary>Publiczne wywołania biblioteki, których host używa wprost: dokumenty z plików, z bazy ERP i z iPos,
    /// schemat WMS, etykiety Zebra, REST, tryb serwisowy, adresy i log do pliku.</summary>
    [Collection(Srodowisko.Kolekcja)]
    public class BibliotekaTests : IDisposable
    {
        /// <summary>
        /// Selection key passed to getFromDataBase in place of a document id. With id 0, the test
        /// expects it to load headers 1 and 2 with four elements in total.
        /// </summary>
        private const string Zaznaczenie = "7b0c2f7e-0000-4000-8000-000000000001";
        /// <summary>
        /// ISO-8859-2 encoding, used to write the PC-Market input and to read exported PC-Market
        /// files back.
        /// </summary>
        private static readonly Encoding Iso88592;
        /// <summary>
        /// xUnit creates one instance per test, so every test gets its own directory for input
        /// files, export output and the Zebra template. Dispose deletes it recursively.
        /// </summary>
        private readonly string _katalog = Directory.CreateTempSubdirectory("biblioteka").FullName;
        private Srodowisko _srodowisko;

        /// <summary>
        /// Srodowisko.Repo is read only to run its static initialisation, and the value is
        /// discarded. It runs before the code page 28592 lookup because on .NET that code page
        /// resolves only after a code-pages provider has been registered.
        /// </summary>
        static BibliotekaTests()
        {
            _ = Srodowisko.Repo;
            Iso88592 = Encoding.GetEncoding(28592);
        }

        /// <summary>
        /// The environment is created lazily, so tests that never touch S (addresses, service mode,
        /// logging) don't build it. This is also why Dispose uses a null-conditional call.
        /// </summary>
        private Srodowisko S => _srodowisko ??= new Srodowisko();

        public void Dispose()
        {
            _srodowisko?.Dispose();
            Directory.Delete(_katalog, true);
        }

        /// <summary>
        /// Writes the content into the test directory and returns the full path. By default it uses
        /// UTF-8 without a BOM, so the first field of the file carries no byte-order mark.
        /// </summary>
        private string Plik(string nazwa, string tresc, Encoding kodowanie = null)
        {
            string sciezka = Path.Combine(_katalog, nazwa);
            File.WriteAllText(sciezka, tresc, kodowanie ?? new UTF8Encoding(false));
            return sciezka;
        }

        /// <summary>
        /// Confirmation form for the splitting readKolektor overload. Ask declines only the
        /// document numbered KOL_D2, so that run writes the D1 file and skips D2, which the
        /// output-directory assertion depends on.
        /// </summary>
        private sealed class Formularz : DocFormInterface
        {
            public bool Ask(dsDokument dokument) => dokument.InvoiceNumber != "KOL_D2";
        }

        [Fact]
        public void PlikPcMarketDajeNaglowekIPozycjeZCenaNettoLubBrutto()
        {
            // The two lines cover both price markers, 'n' for net and 'b' for gross. Line one has
            // net price 10.00 and gross value 30.75; 30.75 / 1.23 = 25.00 = 2.5 × 10.00, which is
            // the expected NetAmount. Line two has gross price 12.30, and 12.30 / 1.23 = 10.00
            // net; its CenaSp gives SellPrice 20.00, and with no Wartosc its NetAmount stays 0.
            string plik = Plik("pcm.txt", "NrDok:FV/7/2026\nData:15.01.2026\nNazwaWystawcy:Hurtownia Łódź\nNIPWystawcy:5250000000\n"
                + "TerminPlatn:14\nMagazyn:MAG2\nIloscLinii:2\n"
                + "Linia:Kod{5901234123457}Nazwa{Kubek żółty}Ilosc{2.5}Cena{n10.00}Vat{23}Jm{szt}Wartosc{b30.75}\n"
                + "Linia:Kod{5901234123464}Nazwa{Koszulka}Ilosc{3}Cena{b12.30}Vat{23}Jm{kpl}CenaSp{n20.00}\n", Iso88592);
            var d = new dsDokument();
            var kultura = CultureInfo.CurrentCulture;
            // The culture is pinned to pl-PL only around readFilie and restored in finally. This
            // keeps the parse independent of the machine's culture and leaves later tests
            // unaffected.
            CultureInfo.CurrentCulture = new CultureInfo("pl-PL");
            try
            {
                d.readFilie(plik, dsSchematyImportu.TypSchematu.PCMarket);
            }
            finally
            {
                CultureInfo.CurrentCulture = kultura;
            }

            Assert.Equal(dsDokument.Format.PCMarket, d.format);
            // The file has only Data, and the test expects both InvoiceDate and SalesDate to come
            // from it.
            Assert.Equal(("FV/7/2026", new DateTime(2026, 1, 15), new DateTime(2026, 1, 15), "Hurtownia Łódź", "5250000000", 14, "MAG2"),
                (d.InvoiceNumber, d.InvoiceDate, d.SalesDate, d.SellerName, d.SellerTaxID, d.InvoicePaymentTerms, d.InvoiceMag));
            // Kod fills both EAN and Code. Polish letters survive the ISO-8859-2 round trip.
            Assert.Equal(new[] { ("5901234123457", "5901234123457", "Kubek żółty", 2.5m, 10.00m, 23m, "szt", 0m, 25.00m), ("5901234123464", "5901234123464", "Koszulka", 3m, 10.00m, 23m, "kpl", 20.00m, 0m) },
                d.Elements.Select(e => (e.EAN, e.Code, e.Name, e.InvoiceQuantity, e.InvoiceUnitNetPrice, e.TaxRate, e.UnitOfMeasure, e.SellPrice, e.NetAmount)));
        }

        [Fact]
        public void DokumentZBazyZeZmianaCenyZapisanyDoPcMarketOznaczaTylkoSwojeNaglowki()
        {
            // The header query aliases the warehouse column to MAG_Symbol. The element query maps
            // columns onto element property names and takes the price level from the @CenaId
            // parameter.
            const string nag = "SELECT TrN_TrNID, TrN_NumerPelny, TrN_DataDok, TrN_DataOpe, TrN_PodKod, TrN_PodNipKraj, TrN_PodNipE, TrN_Waluta, Mag_Symbol AS MAG_Symbol "
                + "FROM CDN.TraNag JOIN CDN.Magazyny ON Mag_MagId = TrN_MagId";
            const string elem = "SELECT TrE_Lp AS Lp, TrE_TwrKod AS Code, Twr_EAN AS EAN, TrE_TwrNazwa AS Name, TrE_Ilosc AS InvoiceQuantity, TwC_Wartosc AS InvoiceUnitNetPrice, "
                + "TrE_Stawka AS TaxRate, TrE_Jm AS UnitOfMeasure FROM CDN.TraElem JOIN CDN.TraNag ON TrN_TrNID = TrE_TrNId JOIN CDN.Towary ON Twr_TwrId = TrE_TwrId "
                + "JOIN CDN.TwrCeny ON TwC_TwrID = TrE_TwrId AND TwC_TwCNumer = @CenaId";
            var s = S;
            // A 10% price change is applied to the loaded prices. The export lines show 21.45 and
            // 42.90, and 1 × 21.45 + 3 × 42.90 = 150.15 is the NetAmount sum checked below.
            var d = new dsDokument { ZmienCeneProcent = 10 };

            // Loads the document whose TrN_TrNID is 6; the marking check below queries that id.
            d.getFromDataBase(Erp.conn, 6, 2, "", nag, elem);
            // The second argument set to true makes the save stamp TrN_TS_Export on the exported
            // header.
            d.savePCMFormat(Path.Combine(_katalog, "ro5.txt"), true);

            Assert.Equal(("RO/5/2026", "MAG1", "PL5250000000", "firma.abc", new DateTime(2026, 12, 16)),
                (d.InvoiceNumber, d.InvoiceMag, d.SellerTaxID, d.SellerCode, d.InvoicePaymentDueDate));
            // The export starts with the letter-type line and a line count, and each item line
            // carries only Kod, Nazwa, Ilosc, Cena (net), Vat and Jm. Quantities are written with
            // two decimals.
            Assert.Equal(new[] { "TypPolskichLiter: LA", "IloscLinii:2",
                "Linia:Kod{5901234123457}Nazwa{Kubek ceramiczny 300 ml}Ilosc{1.00}Cena{n21.45}Vat{23}Jm{szt}",
                "Linia:Kod{5901234123464}Nazwa{Koszulka bawełniana}Ilosc{3.00}Cena{n42.90}Vat{8}Jm{szt}" },
                File.ReadAllLines(Path.Combine(_katalog, "ro5.txt"), Iso88592));
            Assert.Equal(150.15m, d.Elements.Sum(e => e.NetAmount));
            Assert.Equal(3, s.Wykonaj("SELECT COUNT(*) FROM CDN.TraNag WHERE TrN_TS_Export IS NOT NULL"));
            Assert.Equal(1, s.Wykonaj("SELECT COUNT(*) FROM CDN.TraNag WHERE TrN_TS_Export IS NOT NULL AND TrN_TrNID = 6"));

            // Clearing every timestamp lets each mark be attributed to one save. The save with
            // false must leave the count at 0, and the save with true must mark exactly headers 1
            // and 2 (SUM 1 + 2 = 3).
            s.Wykonaj("UPDATE CDN.TraNag SET TrN_TS_Export = NULL");
            var zaznaczone = new dsDokument();
            zaznaczone.getFromDataBase(Erp.conn, 0, 1, Zaznaczenie, nag, elem);
            zaznaczone.savePCMFormat(Path.Combine(_katalog, "bez.txt"), false);
            Assert.Equal(0, s.Wykonaj("SELECT COUNT(*) FROM CDN.TraNag WHERE TrN_TS_Export IS NOT NULL"));
            zaznaczone.savePCMFormat(Path.Combine(_katalog, "zazn.txt"), true);

            // Naglowki holds both selected headers and Elements merges their four lines. The
            // header fields come from the first header, RO/1/2026.
            Assert.Equal((2, 4, "RO/1/2026"), (zaznaczone.Naglowki.Count, zaznaczone.Elements.Count, zaznaczone.InvoiceNumber));
            // Builds a parenthesised id list of the loaded headers in the given warehouse. Both
            // headers are in MAG1, so MAG2 yields the empty form with two inner spaces.
            Assert.Equal("( 1, 2 )", zaznaczone.createDokNagFromDokList("MAG1"));
            Assert.Equal("(  )", zaznaczone.createDokNagFromDokList("MAG2"));
            Assert.Equal(3, s.Wykonaj("SELECT SUM(TrN_TrNID) FROM CDN.TraNag WHERE TrN_TS_Export IS NOT NULL"));
        }

        [Fact]
        public void KolektorCzytanyDoDokumentuIDzielonyPoNumerzeNaPlikiPcMarket()
        {
            var s = S;
            // Columns are code, quantity, price in hundredths, name and document number. Spaces
            // around fields are tolerated. The price "x" on the third line must not fail the read;
            // it yields 0 price and 0 amount. Example: 1250 becomes 12.50, and 2 × 12.50 = 25.00.
            string plik = Plik("kolektor.csv", "5901234123457, 2, 1250, Kubek, D1\n5901234123464,1.5,990,Koszulka,D1\n5901234123488,4,x,Bluza,D2\n");
            var d = new dsDokument();

            // The column indexes select code 0, quantity 1, price 2 and name 3.
            d.readKolektor(plik, 0, 1, 2, 3, true);

            Assert.Equal(dsDokument.Format.KOLEKTOR, d.format);
            Assert.Equal(new[] { ("5901234123457", 2m, 12.50m, 25.00m), ("5901234123464", 1.5m, 9.90m, 14.85m), ("5901234123488", 4m, 0m, 0m) },
                d.Elements.Select(e => (e.Code, e.InvoiceQuantity, e.InvoiceUnitNetPrice, e.NetAmount)));

            string wyjscie = Path.Combine(_katalog, "wy") + Path.DirectorySeparatorChar;
            Directory.CreateDirectory(wyjscie);
            // The static overload also groups rows by column 4 and names each file from the prefix
            // and the group: Doc_KOL_D1.txt. Formularz declines the D2 group, so no D2 file
            // appears.
            dsDokument.readKolektor(plik, 0, 1, 2, 3, 4, true, true, "KOL", wyjscie, true, new Formularz());
            // With price, name and number columns set to -1 and no split, one file is written,
            // named after the input file, and it holds all three lines.
            dsDokument.readKolektor(plik, 0, 1, -1, -1, -1, false, false, "", wyjscie, false, null);

            Assert.Equal(new[] { "Doc_KOL_D1.txt", "Doc_kolektor.txt" }, Directory.GetFiles(wyjscie).Select(Path.GetFileName).OrderBy(n => n));
            // The collector has no VAT or unit, so the item lines stop at Cena.
            Assert.Equal(new[] { "TypPolskichLiter: LA", "IloscLinii:2", "Linia:Kod{5901234123457}Nazwa{Kubek}Ilosc{2.00}Cena{n12.50}",
                "Linia:Kod{5901234123464}Nazwa{Koszulka}Ilosc{1.50}Cena{n9.90}" }, File.ReadAllLines(wyjscie + "Doc_KOL_D1.txt", Iso88592));
            Assert.Equal("IloscLinii:3", File.ReadAllLines(wyjscie + "Doc_kolektor.txt", Iso88592)[1]);
            Assert.Equal(2, s.Wykonaj("SELECT COUNT(*) FROM CDN.TraNag WHERE TrN_TS_Export IS NOT NULL"));
        }

        [Fact]
        public void FakturaEcodZJednostkamiMapowanymiWgKonfiguracji()
        {
            string xml = "<Document-Invoice><Invoice-Header><InvoiceNumber>FV/15/2026</InvoiceNumber><InvoiceDate>2026-01-15</InvoiceDate>"
                + "<SalesDate>2026-01-14</SalesDate><InvoiceCurrency>PLN</InvoiceCurrency><InvoicePaymentDueDate>2026-01-29</InvoicePaymentDueDate>"
                + "<InvoicePaymentTerms>14</InvoicePaymentTerms></Invoice-Header><Invoice-Parties><Seller><ILN>5900000000001</ILN><TaxID>5250000000</TaxID>"
                + "<Name>Hurtownia Łódź</Name><StreetAndNumber>Polna 1</StreetAndNumber><CityName>Łódź</CityName><PostalCode>90-001</PostalCode>"
                + "<Country>PL</Country></Seller></Invoice-Parties><Invoice-Lines>"
                + Linia(1, "5901234123457", "K'1", "Kubek", "12", "PCE", "<InvoiceUnitPacksize>6</InvoiceUnitPacksize><PackItemUnitOfMeasure>OP</PackItemUnitOfMeasure>", "10.50", "28.98", "126.00")
                + Linia(2, "5901234123464", "K2", "Ser", "1.5", "KGM", "", "20.00", "2.40", "30.00")
                + "</Invoice-Lines><Invoice-Summary><TotalLines>2</TotalLines><TotalNetAmount>156.00</TotalNetAmount><TotalTaxAmount>31.38</TotalTaxAmount>"
                + "<TotalGrossAmount>187.38</TotalGrossAmount><Tax-Summary><Tax-Summary-Line><TaxRate>23</TaxRate><TaxableBasis>126.00</TaxableBasis>"
                + "<TaxableAmount>126.00</TaxableAmount><TaxAmount>28.98</TaxAmount><GrossAmount>154.98</GrossAmount></Tax-Summary-Line></Tax-Summary></Invoice-Summary></Document-Invoice>";
            // The broken copy differs only by a non-numeric TotalLines. Reading it must throw
            // FormatException rather than return a partial document.
            string plik = Plik("ecod.xml", xml), zly = Plik("zly.xml", xml.Replace("<TotalLines>2<", "<TotalLines>dwie<"));
            // The unit mapping is read from the library's configuration file. It is written before
            // the read and deleted in finally so the mapping doesn't reach other tests.
            string konfiguracja = dsKonfiguracja.getPath();
            File.WriteAllText(konfiguracja, "<dsKonfiguracja><JM><Zewnetrzna>PCE</Zewnetrzna><Erp>szt</Erp></JM><JM><Zewnetrzna>op</Zewnetrzna><Erp>opak</Erp></JM></dsKonfiguracja>");
            var d = new dsDokument();
            try
            {
                d.readFilie(plik, dsSchematyImportu.TypSchematu.ECOD);
                // Maps the document's units through the configuration: PCE becomes szt. The pack
                // unit OP matches the entry op and becomes opak, so the comparison is
                // case-insensitive. KGM has no entry and is kept.
                d.sprawdzJednoski();
                // Copies header data into currRow; the assertion checks TrN_DataDok and
                // PaymentDueDate there.
                d.actuailzeCurRow();
            }
            finally
            {
                File.Delete(konfiguracja);
            }

            Assert.Equal(("FV/15/2026", new DateTime(2026, 1, 15), new DateTime(2026, 1, 14), new DateTime(2026, 1, 29), 14, "PLN"),
                (d.InvoiceNumber, d.InvoiceDate, d.SalesDate, d.InvoicePaymentDueDate, d.InvoicePaymentTerms, d.InvoiceCurrency));
            Assert.Equal(("5900000000001", "5250000000", "Hurtownia Łódź", "Polna 1", "90-001", "Łódź", "PL", ""),
                (d.SellerILN, d.SellerTaxID, d.SellerName, d.SellerStreetAndNumber, d.SellerPostalCode, d.SellerCityName, d.SellerCountry, d.SellerAccountNumber));
            Assert.Equal(new[] { (1, "K_1", 12m, "szt", 6m, "opak", 10.50m, 126.00m), (2, "K2", 1.5m, "KGM", 0m, "KGM", 20.00m, 30.00m) },
                d.Elements.Select(e => (e.Lp, e.Code, e.InvoiceQuantity, e.UnitOfMeasure, e.InvoiceUnitPacksize, e.PackItemUnitOfMeasure, e.InvoiceUnitNetPrice, e.NetAmount)));
            Assert.Equal((2, 156.00m, 31.38m, 187.38m), (d.TotalLines, d.TotalNetAmount, d.TotalTaxAmount, d.TotalGrossAmount));
            // Tax summary values stay as the XML text, so GrossAmount is compared as the string
            // "154.98".
            Assert.Equal("154.98", Assert.Single(d.TaxSummary).GrossAmount);
            Assert.Equal((new DateTime(2026, 1, 15), new DateTime(2026, 1, 29)), (d.currRow.TrN_DataDok, d.currRow.PaymentDueDate));
            Assert.Throws<FormatException>(() => new dsDokument().readFilie(zly, dsSchematyImportu.TypSchematu.ECOD));
        }

        private static string Linia(int lp, string ean, string kod, string nazwa, string ilosc, string jm, string opakowanie, string cena, string vat, string netto) =>
            $"<Line><Line-Item><LineNumber>{lp}</LineNumber><EAN>{ean}</EAN><SupplierItemCode>{kod}</SupplierItemCode><ItemDescription>{nazwa}</ItemDescription>"
            + $"<InvoiceQuantity>{ilosc}</InvoiceQuantity><UnitOfMeasure>{jm}</UnitOfMeasure>{opakowanie}<InvoiceUnitNetPrice>{cena}</InvoiceUnitNetPrice>"
            + $"<TaxRate>{(lp == 1 ? 23 : 8)}</TaxRate><TaxAmount>{vat}</TaxAmount><NetAmount>{netto}</NetAmount></Line-Item></Line>";

        [Fact]
        public void DokumentyDoEksportuIPozycjeZSerweraIPos()
        {
            // The iPos endpoint is served by the test environment under its service address.
            string serwer = S.AdresSerwisow + "/ipos";
            // Points import schema 21 at the same server and store and sets its fourth parameter
            // to FA. The schema overload below is then expected to return only pos-0002, the
            // header described as an invoice.
            S.Wykonaj("UPDATE dbo.ImportSchematExt SET Isc_Serwer = '" + serwer + "', Isc_DB = 'SKLEP1', Isc_Parm4 = 'FA' WHERE Isc_Id = 21");
            var d = new dsDokument();

            // The direct call returns both headers, with ids, form of payment and description
            // mapped into TrN_ fields.
            d.getNagFromiPos(serwer, "SKLEP1", "");
            Assert.Equal(new[] { ("101/1/KASA1", "pos-0001", 0, 1, 0, "Paragon 101"), ("102/1/KASA1", "pos-0002", 7, 2, 3, "Faktura do paragonu 102") },
                d.Naglowki.Select(n => (n.TrN_NumerPelny, n.TrN_ExtId, n.TrN_PodId, n.TrN_FPlId, n.TrN_DdfId, n.TrN_Opis)));
            Assert.Equal((new DateTime(2026, 1, 15, 10, 30, 0), 2026, 1, "KASA1"), (d.Naglowki[0].TrN_DataDok, d.Naglowki[0].TrN_Rok, d.Naglowki[0].TrN_Miesiac, d.Naglowki[0].TrN_Seria));
            d.getNagFromiPos(dsSchematyImportu.getSchemat(21));
            Assert.Equal("pos-0002", Assert.Single(d.Naglowki).TrN_ExtId);

            // Loads the lines of pos-0001. The single line has quantity 2, sell price 49.99 and
            // NetAmount 81.28.
            d.getElemFromiPos(serwer, "pos-0001");

            Assert.Equal(("Towar 001", 1, 2m, 49.99m, 81.28m, 23m, "szt"),
                Assert.Single(d.Elements.Select(e => (e.Name, e.OptimaId, e.InvoiceQuantity, e.SellPrice, e.NetAmount, e.TaxRate, e.PackItemUnitOfMeasure))));
            // An unknown document id gives an empty list. The previous element is dropped rather
            // than kept, so each call replaces Elements.
            d.getElemFromiPos(serwer, "pos-9999");
            Assert.Empty(d.Elements);
        }

        [Fact]
        public void UruchomienieProgramuZwracaKodWyjsciaGdyCzeka()
        {
            string znacznik = Path.Combine(_katalog, "znacznik");

            // By default the call waits for the process and returns its exit code, here 3 from the
            // shell.
            Assert.Equal(3, dsDokument.uruchomProgram("/bin/sh", "-c \"exit 3\""));
            // With false the call returns 0 right away. The shell sleeps one second before
            // creating the marker, so its absence right after the return shows there was no wait,
            // and SpinUntil (up to 5 s) shows the command still ran. This needs /bin/sh.
            Assert.Equal(0, dsDokument.uruchomProgram("/bin/sh", "-c \"sleep 1; touch '" + znacznik + "'\"", false));
            Assert.False(File.Exists(znacznik));
            Assert.True(SpinWait.SpinUntil(() => File.Exists(znacznik), 5000));
        }

        [Fact]
        public void SchematWmsZapisujeDokumentyWErpIOznaczaZrodlo()
        {
            // Runs schema 20 through the environment and returns one result per source document.
            var wyniki = S.Uruchom("20");

            int rok = DateTime.Now.Year;
            // The number of the saved ERP document uses the current year, hence the rok variable.
            // The second document fails on a missing product card and reports Error 1 with the
            // reason in Resoult.
            Assert.Equal(new[] { (1, "WMS/1/2026", "WZ/1/" + rok, 0), (2, "WMS/2/2026", "Dokument WMS WMS/2/2026: brak kartoteki towaru: TWR-999 (Czapka zimowa)", 1) },
                wyniki.Select(w => (w.ObjectId, w.ObjectName, w.Resoult, w.Error)));
            object nowyId = S.Wykonaj("SELECT TrN_TrNID FROM CDN.TraNag WHERE TrN_NumerObcy = 'WMS/1/2026' AND TrN_TypDokumentu = 306");
            // The imported source row is updated to StateId 2 and linked to the new header's id.
            Assert.Equal("2|" + nowyId, S.Wykonaj("SELECT CAST(StateId AS nvarchar(10)) + '|' + CAST(ErpId AS nvarchar(10)) FROM dbo.WmsDokumenty WHERE Id = 1"));
            // The failed row keeps a null ErpId and StateId 0, so the sum is 0.
            Assert.Equal(0, S.Wykonaj("SELECT ISNULL(ErpId, 0) + StateId FROM dbo.WmsDokumenty WHERE Id = 2"));
            // Checks the saved lines by product code and integer quantity for the new header only.
            Assert.Equal("TWR-001 2, TWR-004 1", S.Wykonaj("SELECT STRING_AGG(TrE_TwrKod + ' ' + CAST(CAST(TrE_Ilosc AS int) AS nvarchar(10)), ', ') FROM CDN.TraElem WHERE TrE_TrNId = " + nowyId));

            // Komponent wywołany wprost, bez bieżącego schematu wyników; warunek z parametrów do WHERE w nowej linii, przed ORDER BY.
            S.Wykonaj("UPDATE dbo.WmsDokumenty SET ErpId = NULL; UPDATE dbo.ImportSchematExt SET Isc_ImpNagQuery = "
                + "'SELECT Id, NumberString, DefId, Direction, Date, Description, ErpId FROM dbo.WmsDokumenty' + CHAR(10) + 'WHERE ISNULL(ErpId, 0) = 0 ORDER BY Id', "
                + "Isc_ImpElemQuery = 'SELECT * FROM dbo.BrakTabeli' WHERE Isc_Id = 20");
            // A fresh result list ensures only this direct call's results are counted.
            S.Erp.ResultsList = new SchemaResultList();
            // The element query names a table that doesn't exist, so document 1 gets one error
            // result naming that table.
            S.Erp.WMS.uruchomSchemat(dsSchematyImportu.getSchemat(20), false, "Id = 1");
            var blad = Assert.Single(S.Erp.ResultsList.Results);
            Assert.Equal((1, "WMS/1/2026", 1), (blad.ObjectId, blad.ObjectName, blad.Error));
            Assert.Contains("BrakTabeli", blad.Resoult);
            // When the header query itself fails, the run yields a single result that carries the
            // schema id 20 and Error 1.
            S.Wykonaj("UPDATE dbo.ImportSchematExt SET Isc_ImpNagQuery = 'SELECT * FROM dbo.BrakTabeli' WHERE Isc_Id = 20");
            Assert.Equal((20, 1), S.Uruchom("20").Select(w => (w.SchemaId, w.Error)).Single());
        }

        [Fact]
        public void EtykietaZebryZeWzoruZPolamiDatamiILiniamiNazwy()
        {
            // The template covers every placeholder kind. Indexed fields pick a part (NAZWA by
            // line length, TAB, SKLAD and CECHA by the '|' separator). MA and ILOSC take a number
            // of decimals, TERMIN takes a date format, and an unknown placeholder becomes empty.
            Plik("wzor.prn", "^XA^FD[[KOD]]|[[EAN]]|[[NAZWA:1]]|[[NAZWA:2]]|[[TAB:1]]|[[SKLAD:1]]|[[MA:2]]|[[ILOSC:0]]|[[UM]]|[[NUMER]]|[[CECHA:2]]"
                + "|[[PARTIA]]|[[USER]]|[[TERMIN:yyyy-MM-dd]]|[[CENA]]|[[NIEZNANY]]^FS^XZ");
            var ustawienia = Settings1.Default;
            // Printing is redirected into a queue directory with one subfolder per printer name,
            // so the output can be read as files. The previous directory is restored in finally.
            string kolejka = Path.Combine(_katalog, "kolejka"), poprzednia = PosPrintingHelper.RawPrinterHelper.KatalogKolejki;
            PosPrintingHelper.RawPrinterHelper.KatalogKolejki = kolejka;
            (ustawienia.ZebraTemDir, ustawienia.ZebraLineLength, ustawienia.ZebraPrinterName) = (_katalog, 12, "Zebra 1");
            var towary = new dsTowary();
            // Parm1 names the template file, which is looked up in ZebraTemDir.
            var towar = towary.Towary.NewTowaryRow();
            (towar.Parm1, towar.Code, towar.EAN, towar.Name, towar.Description, towar.Weight, towar.StanMag, towar.JM, towar.Numer, towar.Cecha, towar.ExtId, towar.ValideDate, towar.Price) =
                ("wzor.prn", "TWR-ZOLC", "5901234123457", "Kubek ceramiczny biały", "Rozklad A|sklad B", 1.5m, 3m, "szt", "N/1", "czerwony|XL", "P=1", new DateTime(2026, 3, 1), 12.5m);
            towary.Towary.AddTowaryRow(towar);
            try
            {
                Assert.True(new ZebraProcesor().printRow(towar));
                // Clearing the date makes TERMIN print empty. The second printer name sends this
                // output to its own folder, which the "|XXX||" check reads.
                towar["ValideDate"] = DBNull.Value;
                ustawienia.ZebraPrinterName = "Zebra 2";
                Assert.True(new ZebraProcesor().printRow(towar));
                // A template that doesn't exist makes printFile return false.
                Assert.False(new ZebraProcesor().printFile("brak.prn", "", 0, "", DateTime.Today, 0, "", "", "", "", 0, "", "", "", "", 0));
            }
            finally
            {
                (ustawienia.ZebraTemDir, ustawienia.ZebraLineLength, ustawienia.ZebraPrinterName) = ("", 0, "");
                PosPrintingHelper.RawPrinterHelper.KatalogKolejki = poprzednia;
            }

            // Expected numbers are formatted with the current culture, as the printer formats
            // them: weight N2 plus " kg", stock N0, price N2. The '=' is dropped from ExtId,
            // giving P1, and the file is read as code page 1250.
            Assert.Equal($"^XA^FDTWR-ZOLC|5901234123457|Kubek|ceramiczny|Rozklad A|sklad B|{1.5m:N2} kg|{3m:N0}|szt|N/1|XL|P1|XXX|2026-03-01|{12.5m:N2}|^FS^XZ",
                File.ReadAllText(Assert.Single(Directory.GetFiles(Path.Combine(kolejka, "Zebra 1"))), Encoding.GetEncoding(1250)));
            Assert.Contains("|XXX||", File.ReadAllText(Assert.Single(Directory.GetFiles(Path.Combine(kolejka, "Zebra 2")))));
            // No temporary files are left in the template directory after printing.
            Assert.Empty(Directory.GetFiles(_katalog, "*tmp_*"));
        }

        [Fact]
        public void RestToolWysylaJsonIZwracaObiektABladZostawiaWLastException()
        {
            // The echo server returns method, content type and request body as JSON, returns 404
            // on /blad and returns plain text on /tekst.
            using var serwer = Srodowisko.Serwer(async c =>
            {
                string cialo = await new StreamReader(c.Request.Body).ReadToEndAsync(), sciezka = c.Request.Path;
                c.Response.StatusCode = sciezka == "/blad" ? 404 : 200;
                await c.Response.WriteAsync(sciezka == "/tekst" ? "to nie JSON" : "{\"Metoda\":\"" + c.Request.Method
                    + "\",\"Typ\":\"" + c.Request.ContentType + "\",\"Cialo\":" + (cialo == "" ? "null" : cialo) + "}");
            });
            string adres = Serwisy.SerwisyHost.Adres(serwer) + "/";

            // A GET with no body still sends application/json. The echoed body is empty, so Cialo
            // deserialises to null.
            var get = RestTool.makeRequest<Odpowiedz>(adres + "towar", null, RestTool.RType.GET);
            // The POST body is the serialised object, so the echo nests it as Cialo, with Metoda X
            // and no Typ.
            var post = RestTool.makeRequest<Odpowiedz>(adres + "towar", new Odpowiedz { Metoda = "X" }, RestTool.RType.POST);

            Assert.Equal(("GET", "application/json", null), (get.Metoda, get.Typ, get.Cialo));
            Assert.Equal(("POST", "X", null), (post.Metoda, post.Cialo.Metoda, post.Cialo.Typ));
            Assert.Null(RestTool.LastException);
            // A 404 makes the call return null instead of throwing. The WebException, the
            // requested URL and an empty LastInfo are kept for the caller.
            Assert.Null(RestTool.makeRequest<Odpowiedz>(adres + "blad", null, RestTool.RType.DELETE));
            Assert.Equal((HttpStatusCode.NotFound, adres + "blad", ""),
                (((HttpWebResponse)Assert.IsType<WebException>(RestTool.LastException).Response).StatusCode, RestTool.LastPath, RestTool.LastInfo));
            // A body that isn't JSON also gives null. LastInfo keeps the raw text and
            // LastException holds the parser error.
            Assert.Null(RestTool.makeRequest<Odpowiedz>(adres + "tekst", null, RestTool.RType.GET));
            Assert.Equal("to nie JSON", RestTool.LastInfo);
            Assert.IsType<Newtonsoft.Json.JsonReaderException>(RestTool.LastException);
        }

        /// <summary>
        /// Serves as both the request body and the echoed reply; Cialo nests the object that was
        /// posted.
        /// </summary>
        public class Odpowiedz
        {
            public string Metoda { get; set; }
            public string Typ { get; set; }
            public Odpowiedz Cialo { get; set; }
        }

        [Fact]
        public void TrybSerwisowyDlaWatkuZPowodemIWylaczanyPrzezWlasciciela()
        {
            // A reason that is only whitespace is rejected.
            Assert.Throws<ArgumentException>(() => TrybSerwisowyImportu.Wlacz(" "));
            // Wlacz returns a handle that turns the mode off when disposed.
            using (var tryb = TrybSerwisowyImportu.Wlacz("korekta stanów"))
            {
                // A nested enable and dispose doesn't end the mode or replace its reason. Only the
                // first owner's dispose turns it off.
                using (TrybSerwisowyImportu.Wlacz("drugi raz"))
                {
                }
                Assert.True(TrybSerwisowyImportu.CzyAktywny(out string powod));
                Assert.Equal("korekta stanów", powod);
                bool wInnymWatku = true;
                // The mode is per thread: another thread sees it as inactive.
                var inny = new Thread(() => wInnymWatku = TrybSerwisowyImportu.CzyAktywny());
                inny.Start();
                inny.Join();
                Assert.False(wInnymWatku);
            }
            Assert.False(TrybSerwisowyImportu.CzyAktywny());
        }

        [Fact]
        public void AdresRozbityNaUliceDomILokal()
        {
            // The tail is split into building and flat for each separator the parser accepts: " m
            // ", "/" and " lok. ". Numbers inside a street name stay in the street.
            Assert.Equal(("Testowa", "2", "19"), AdresParser.RozbijUlice("Testowa 2 m 19"));
            Assert.Equal(("ul. Długa", "5", "2"), AdresParser.RozbijUlice(" ul. Długa 5/2 "));
            Assert.Equal(("Aleja 3 Maja", "12A", ""), AdresParser.RozbijUlice("Aleja 3 Maja 12A"));
            Assert.Equal(("Polna", "7-9", "3"), AdresParser.RozbijUlice("Polna 7-9 lok. 3"));
            // Without a number, both building and flat are empty. Null input gives all three
            // empty.
            Assert.Equal(("Rynek", "", ""), AdresParser.RozbijUlice("Rynek"));
            Assert.Equal(("", "", ""), AdresParser.RozbijUlice(null));
        }

        [Fact]
        public void LogDoPlikuDopisujeWFolderzeLogs()
        {
            // Logs go under LogPath in a Logs folder. The path is reset in finally so other tests
            // don't write here.
            Erp.LogPath = _katalog;
            try
            {
                Log.LogToFIle("pierwszy", "Import");
                Log.LogToFIle("drugi", "Import");
                // A null category writes to the ServiceLog file.
                Log.LogToFIle("serwis", null);
            }
            finally
            {
                Erp.LogPath = null;
            }

            // The file name uses the short date in the current culture with '/' replaced by '_',
            // so the test builds it the same way.
            string data = DateTime.Now.Date.ToShortDateString().Replace('/', '_');
            // Entries are appended to the category file one per line, in call order.
            Assert.Equal(new[] { "pierwszy", "drugi" }, File.ReadAllLines(Path.Combine(_katalog, "Logs", "Import_" + data + ".txt")));
            Assert.Equal(new[] { "serwis" }, File.ReadAllLines(Path.Combine(_katalog, "Logs", "ServiceLog_" + data + ".txt")));
        }
    }
}
