/*
 * Integration tests run Easyship export schema 18 and import schema 19 through the ERP host
 * against a per-test Srodowisko and its stub service. They check result lines, the
 * dbo.EasyshipZamowienia, EasyshipPozycje and EasyshipLog rows, and the ERP document tables.
 * Helpers run a single document, read a row for a document, ask the stub for an order, and move a
 * stub order on. Some tests point the account's base URL at a throwaway server to force failures
 * and then restore it. EasyshipRegulyTests calls EasyshipKonfig and EasyshipMapper directly on
 * in-memory rows, with no services or database. Within each test, later assertions depend on the
 * state left by earlier runs.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Net.Http;
using DokumentLibraryCore.Easyship;
using DokumentLibraryCore.Integracje;
using IntegrationClients.Easyship;
using Microsoft.AspNetCore.Http;
using Serwisy;
using Xunit;

namespace DokumentLibraryCore.Tests
{
    /// <summary>Schematy Easyship: eksport dokumentów (18) i import realizacji (19), na danych startowych.</summary>
    [Collection(Srodowisko.Kolekcja)]
    public class EasyshipTests : IDisposable
    {
        /// <summary>
        /// This is the expected error text when CREATE_ORDER returns no order id. It is checked
        /// both in the stored row and in the result line.
        /// </summary>
        private const string Niepewna = "API nie zwróciło id zamówienia (odpowiedź pusta) — weryfikacja w następnym przebiegu";
        /// <summary>
        /// xUnit builds a new class instance for each test, so each test gets its own environment,
        /// which is disposed after it.
        /// </summary>
        private readonly Srodowisko _s = new Srodowisko();

        public void Dispose() => _s.Dispose();

        /// <summary>
        /// Results build up across every run in one test. That is why the assertion after two Jeden
        /// calls also sees the lines from the earlier cycle run.
        /// </summary>
        private List<ResultLine> Wyniki => _s.Erp.ResultsList.Results;

        /// <summary>Eksport albo import jednego dokumentu, tak jak wywołuje go host.</summary>
        private void Jeden(int schemat, int trnId) =>
            _s.Erp.uruchomSchemat(dsSchematyImportu.getSchemat(schemat), null, null, false, false, true, true, "", trnId);

        /// <summary>
        /// The columns and id are concatenated into SQL. The Wiersze output joins columns with '|'
        /// and rows with ','. NULL shows as an empty field, as in "2|1|5001|".
        /// </summary>
        private string Wiersz(string kolumny, int trnId) => _s.Wiersze("SELECT " + kolumny + " FROM dbo.EasyshipZamowienia WHERE Esz_TrNId = " + trnId);

        /// <summary>
        /// Queries the stub with the test credentials. Single throws unless exactly one order
        /// matches the number.
        /// </summary>
        private EasyshipOrder Zamowienie(string orderNb) =>
            new EasyshipClient(_s.AdresSerwisow + "/easyship/", "wms-test", "wms-haslo-1")
                .GetOrdersSqlAsync(new EasyshipOrder { OrderNb = orderNb }).GetAwaiter().GetResult().Single();

        /// <summary>
        /// Advances an order in the stub. One call after realization yields a shipment, and two
        /// calls on a freshly sent order lead to a realization. EnsureSuccessStatusCode throws if
        /// the stub rejects the call.
        /// </summary>
        private void Magazyn(int id)
        {
            using var http = new HttpClient();
            http.PostAsync(_s.AdresSerwisow + "/easyship/magazyn/" + id, new StringContent("{}")).GetAwaiter().GetResult().EnsureSuccessStatusCode();
        }

        [Fact]
        public void EksportCyklicznyWysylaDokumentyZapytaniaIZapisujeStanPozycjeLogIZnacznikEksportu()
        {
            // Only documents 3 and 6 qualify. The stub hands out ids in send order, so 5003 goes
            // first and 5004 second.
            Assert.Equal(new[] { (3, 5003, 0, "Wysłano do EasyShip, id 5003, status NEW"), (6, 5004, 0, "Wysłano do EasyShip, id 5004, status NEW") },
                _s.Uruchom("18").Select(w => (w.ObjectId, w.NewId, w.Error, w.Resoult)));
            // OrderNb and the foreign number come from the document's foreign number. The attempt
            // count is 1 after the first successful send.
            Assert.Equal("18|5003|RO/3/2026|5003|INPOST|2|1|5003|NEW", Wiersz("Esz_SchematId, Esz_OrderNb, Esz_NumerPelny, Esz_NumerObcy, Esz_Kurier, Esz_Stan, Esz_LiczbaProb, Esz_EspOrderId, Esz_StatusWms", 3));
            Assert.Equal("AL2600002|DPD|2|5004", Wiersz("Esz_OrderNb, Esz_Kurier, Esz_Stan, Esz_EspOrderId", 6));
            // Positions keep the ERP item ids and quantities that were sent.
            Assert.Equal("9|TWR-001|1.0000,10|TWR-002|3.0000", _s.Wiersze("SELECT Esp_TrEId, Esp_TwrKod, Esp_Ilosc FROM dbo.EasyshipPozycje p JOIN dbo.EasyshipZamowienia z ON z.Esz_Id = p.Esp_EszId WHERE z.Esz_TrNId = 6"));
            // Each successful send logs one CREATE_ORDER with HTTP 201 and no error.
            Assert.Equal(2, _s.Wykonaj("SELECT COUNT(*) FROM dbo.EasyshipLog WHERE Esl_Operacja = 'CREATE_ORDER' AND Esl_HttpStatus = 201 AND Esl_Blad IS NULL"));
            // Both documents get the export stamp. That stamp is what makes the second cycle below
            // return nothing.
            Assert.Equal(2, _s.Wykonaj("SELECT COUNT(*) FROM CDN.TraNag WHERE TrN_TrNID IN (3, 6) AND TrN_TS_Export IS NOT NULL"));

            var z = Zamowienie("5003");
            Assert.Equal(("NEW", 1), (z.Status, z.EspOrderLines.Count));

            // A repeated cycle sends nothing, because exported documents are filtered out.
            Assert.Empty(_s.Uruchom("18"));
        }

        [Fact]
        public void CyklOdkladaRoCzekajaceNaDaneBlAEksportJednegoDokumentuJeWysyla()
        {
            // Źródło zamówienia z ERP (BASE), dane z blOrders (Es_BlDane) ma tylko RO/3; RO/5 zatwierdzone przed chwilą.
            _s.Parametry(18, "Konto=EASYSHIP;Kurier=DPD;CzekajBL=60");
            // Narrows the stored header query to explicit columns, forces the literal source BASE
            // for every row and orders rows by document id. The doubled quotes escape the literal
            // inside the SQL string.
            _s.Wykonaj("UPDATE dbo.ImportSchematExt SET Isc_ImpNagQuery = REPLACE(Isc_ImpNagQuery, 'SELECT v.*', "
                + "'SELECT v.TrN_TrNID, v.TrN_NumerPelny, v.TrN_DataDok, v.TrN_DataOpe, v.Es_NumerObcy, v.Es_Odbiorca, v.Es_Ulica, v.Es_Miasto, v.Es_KodPocztowy, v.Es_Kurier, v.Es_BlDane, v.Es_WiekMin, ''BASE'' AS Es_Zrodlo') + ' ORDER BY v.TrN_TrNID' WHERE Isc_Id = 18");
            // Gives document 6 a date of now, so its age falls under the CzekajBL=60 limit and the
            // cycle defers it.
            _s.Wykonaj("UPDATE CDN.TraNag SET TrN_DataDok = GETDATE() WHERE TrN_TrNID = 6");

            // The cycle sends 3 and defers 6. The deferral appears as a summary line with ObjectId
            // 0 and Error 0.
            _s.Uruchom("18");
            // Running document 6 on its own sends it despite the waiting rule.
            Jeden(18, 6);
            // Document 1 is already exported, so it is rejected with an informational line, not an
            // error.
            Jeden(18, 1);

            Assert.Equal(new[]
            {
                (3, 0, "Wysłano do EasyShip, id 5003, status NEW"),
                (0, 0, "Odłożono 1 RO z Baselinkera — czekają na dane zamówienia (BL_ZAMOWIENIA z TylkoZapis=1), najwyżej 60 min od zatwierdzenia"),
                (6, 0, "Wysłano do EasyShip, id 5004, status NEW"),
                (1, 0, "Dokument nie spełnia warunków schematu (już wysłany, niezatwierdzony, zrealizowany?)"),
            }, Wyniki.Select(w => (w.ObjectId, w.Error, w.Resoult)));
            // An attempt count of 1 shows that the deferral did not count as a send attempt.
            Assert.Equal("AL2600002|2|1", Wiersz("Esz_OrderNb, Esz_Stan, Esz_LiczbaProb", 6));
        }

        [Fact]
        public void NiekompletneDaneIOdmowaEasyshipToBladWysylkiBezZnacznikaEksportu()
        {
            // A missing street fails validation before any HTTP call.
            _s.Wykonaj("UPDATE CDN.TraNag SET TrN_OdbUlica = NULL WHERE TrN_TrNID = 3");
            // Clears the export stamp so document 2 is picked up again. The stub then rejects it
            // as a duplicate.
            _s.Wykonaj("UPDATE CDN.TraNag SET TrN_TS_Export = NULL WHERE TrN_TrNID = 2");

            // Because document 3 failed, document 6 receives the next stub id, 5003.
            Assert.Equal(new[]
            {
                (2, 1, "Easyship CREATE_ORDER: HTTP 400 - Zamówienie RO/2/2026 już istnieje"),
                (3, 1, "Dane dokumentu niekompletne: brak ulicy odbiorcy"),
                (6, 0, "Wysłano do EasyShip, id 5003, status NEW"),
            }, _s.Uruchom("18").Select(w => (w.ObjectId, w.Error, w.Resoult)));
            // The failed resend keeps the earlier EspOrderId 5002, raises the attempt count to 2
            // and stores the error text.
            Assert.Equal("3|2|5002|Easyship CREATE_ORDER: HTTP 400 - Zamówienie RO/2/2026 już istnieje", Wiersz("Esz_Stan, Esz_LiczbaProb, Esz_EspOrderId, Esz_OstatniBlad", 2));
            Assert.Equal("3|1|Dane dokumentu niekompletne: brak ulicy odbiorcy", Wiersz("Esz_Stan, Esz_LiczbaProb, Esz_OstatniBlad", 3));
            // Only document 2 has an HTTP status. The validation failure on 3 is logged with a
            // NULL status because no request was made.
            Assert.Equal("2|400,3|", _s.Wiersze("SELECT Esl_TrNId, Esl_HttpStatus FROM dbo.EasyshipLog WHERE Esl_Blad IS NOT NULL ORDER BY Esl_Id"));
            // Neither failed document gets the export stamp.
            Assert.Equal(2, _s.Wykonaj("SELECT COUNT(*) FROM CDN.TraNag WHERE TrN_TrNID IN (2, 3) AND TrN_TS_Export IS NULL"));
        }

        [Fact]
        public void BladSerweraIOdpowiedzBezIdZostawiajaWysylanieANastepnyPrzebiegPrzejmujeZamowieniePoNumerze()
        {
            // RO/1/2026 jeszcze nie eksportowane, a Easyship (5001) już je ma.
            _s.Wykonaj("DELETE FROM dbo.EasyshipPozycje WHERE Esp_EszId = 1; DELETE FROM dbo.EasyshipZamowienia WHERE Esz_Id = 1; UPDATE CDN.TraNag SET TrN_TS_Export = NULL WHERE TrN_TrNID = 1");
            // The lambda captures this variable, so changing it between runs changes the server's
            // answer.
            int status = 500;
            using (var serwer = Srodowisko.Serwer(c =>
            {
                // Login always succeeds with a token. Every other call returns the current status,
                // with an error message for 500 and an empty array otherwise, so 201 comes back
                // without any order id.
                bool login = c.Request.Path.Value.EndsWith("/Login");
                c.Response.StatusCode = login ? 200 : status;
                return c.Response.WriteAsync(login ? "{\"Token\":\"t\"}" : status == 500 ? "{\"message\":\"awaria serwera\"}" : "[]");
            }))
            {
                // Points the EASYSHIP account at the throwaway server for the next two runs.
                _s.Wykonaj("UPDATE dbo.ApiIntegracjeKonta SET Ikn_BaseUrl = '" + SerwisyHost.Adres(serwer) + "' WHERE Ikn_Nazwa = 'EASYSHIP'");
                Jeden(18, 3);
                // Switches to the 201-with-empty-body answer for document 1.
                status = 201;
                Jeden(18, 1);
                // Stops the server before disposing it, so no later run reaches it.
                serwer.StopAsync().GetAwaiter().GetResult();
            }
            // After the server error the row stays at stan 1 with one counted attempt.
            Assert.Equal("1|1|Easyship CREATE_ORDER: HTTP 500 - awaria serwera", Wiersz("Esz_Stan, Esz_LiczbaProb, Esz_OstatniBlad", 3));
            // A success with no id leaves EspOrderId empty and stores the uncertain-send text.
            Assert.Equal("1|1||" + Niepewna, Wiersz("Esz_Stan, Esz_LiczbaProb, Esz_EspOrderId, Esz_OstatniBlad", 1));

            // Restores the stub address so the retry can find the order by its number.
            _s.Wykonaj("UPDATE dbo.ApiIntegracjeKonta SET Ikn_BaseUrl = '" + _s.AdresSerwisow + "/easyship/' WHERE Ikn_Nazwa = 'EASYSHIP'");
            // On retry the exporter looks the order up with GET_ORDERS_SQL and takes over 5001
            // instead of creating it again.
            Jeden(18, 1);

            // The results collect all three single runs in order: the server error, the uncertain
            // send and the takeover.
            Assert.Equal(new[] { (3, 0, 1, "Easyship CREATE_ORDER: HTTP 500 - awaria serwera"), (1, 0, 1, Niepewna),
                (1, 5001, 0, "Zamówienie było już w EasyShip (poprzednia próba niepewna) — przejęto id") }, Wyniki.Select(w => (w.ObjectId, w.NewId, w.Error, w.Resoult)));
            Assert.Equal("2|1|5001|", Wiersz("Esz_Stan, Esz_LiczbaProb, Esz_EspOrderId, Esz_OstatniBlad", 1));
            // The CASE shows the response only when it is '[]'. Document 1 has one CREATE_ORDER
            // and then one lookup, and no second create.
            Assert.Equal("CREATE_ORDER||[],GET_ORDERS_SQL|200|", _s.Wiersze("SELECT Esl_Operacja, Esl_HttpStatus, CASE WHEN Esl_Response = '[]' THEN Esl_Response END FROM dbo.EasyshipLog WHERE Esl_TrNId = 1 ORDER BY Esl_Id"));
            // After the takeover the positions are rebuilt from the ERP items in Esp_Id order.
            Assert.Equal("1|TWR-001|2.0000,2|TWR-002|1.0000", _s.Wiersze("SELECT Esp_TrEId, Esp_TwrKod, Esp_Ilosc FROM dbo.EasyshipPozycje p JOIN dbo.EasyshipZamowienia z ON z.Esz_Id = p.Esp_EszId WHERE z.Esz_TrNId = 1 ORDER BY Esp_Id"));

            // Przejęte zamówienie jest wyeksportowane: następny cykl go nie wysyła, a RO/3 po błędzie serwera idzie ponownie.
            Assert.Equal(new[] { (3, 0), (6, 0) }, _s.Uruchom("18").Select(w => (w.ObjectId, w.Error)));
        }

        [Fact]
        public void ImportZapisujeStatusRealizacjeDokumentWzIPrzesylke()
        {
            // WZ numbers carry the current year, so the expected text is built from the clock.
            int rok = DateTime.Now.Year;

            // Document 2 yields two lines, realization and shipment, because the stub already
            // reports it as shipped.
            Assert.Equal(new[]
            {
                (1, 0, "Zrealizowane w EasyShip, utworzono dokument WZ/1/" + rok),
                (2, 0, "Zrealizowane w EasyShip, utworzono dokument WZ/2/" + rok),
                (2, 0, "Przesyłka ES000005002 przekazana kurierowi"),
            }, _s.Uruchom("19").Select(w => (w.ObjectId, w.Error, w.Resoult)));
            // The row links the created WZ by id 8 and stores its number.
            Assert.Equal("5|REALIZED|8|WZ/1/" + rok, Wiersz("Esz_Stan, Esz_StatusWms, Esz_DokTrNId, Esz_DokNumer", 1));
            Assert.Equal("6|SHIPPED|9|ES000005002|https://sledzenie.easyship.test/?nr=ES000005002", Wiersz("Esz_Stan, Esz_StatusWms, Esz_DokTrNId, Esz_NrPrzesylki, Esz_TrackingUrl", 2));
            // Realized quantity, batch, expiry and serials are stored per position in Esp_Id
            // order. They stay empty where the stub gives none.
            Assert.Equal("2.0000|P2026-01|2027-12-31|,1.0000|||SN-0001,1.0000|P2026-02|2028-06-30|,2.0000|||",
                _s.Wiersze("SELECT Esp_IloscZrealizowana, Esp_Partia, Esp_DataWaznosci, Esp_NumerySeryjne FROM dbo.EasyshipPozycje ORDER BY Esp_Id"));
            // The WZ elements of document 9 take their codes and quantities from the realization.
            Assert.Equal("306|TWR-001|1.0000,306|TWR-002|2.0000", _s.Wiersze("SELECT n.TrN_TypDokumentu, e.TrE_TwrKod, e.TrE_Ilosc FROM CDN.TraElem e JOIN CDN.TraNag n ON n.TrN_TrNID = e.TrE_TrNId WHERE n.TrN_TrNID = 9 ORDER BY e.TrE_Lp"));

            // Moves 5001 on to shipment in the stub.
            Magazyn(5001);

            // The second import reports only document 1. Document 2 is not reported again.
            Assert.Equal((1, 0, "Przesyłka ES000005001 przekazana kurierowi"), _s.Uruchom("19").Select(w => (w.ObjectId, w.Error, w.Resoult)).Single());
            Assert.Equal("6|SHIPPED|ES000005001", Wiersz("Esz_Stan, Esz_StatusWms, Esz_NrPrzesylki", 1));
        }

        [Fact]
        public void ImportJednegoDokumentuWyslanegoPoEanTworzyWzZTowaremZKartoteki()
        {
            // Item=EAN makes the export send the EAN as the item identifier.
            _s.Parametry(18, "Konto=EASYSHIP;Kurier=DPD;Item=EAN");

            Jeden(18, 3);
            // Two stub steps take the fresh order 5003 to a realized state before the import.
            Magazyn(5003);
            Magazyn(5003);
            Jeden(19, 3);

            // The WZ element resolves the EAN back to the item code TWR-002 from the item file.
            Assert.Equal("TWR-002|2.0000", _s.Wiersze("SELECT e.TrE_TwrKod, e.TrE_Ilosc FROM CDN.TraElem e JOIN CDN.TraNag n ON n.TrN_TrNID = e.TrE_TrNId WHERE n.TrN_NumerPelny = 'WZ/1/" + DateTime.Now.Year + "'"));
        }

        [Fact]
        public void ImportOdmawiaKontaInnegoSystemuIZglaszaZamowienieSpozaEasyshipIRealizacjeBezPozycji()
        {
            // An account from another system is refused with one configuration error tied to
            // schema 19, and no documents are processed.
            _s.Parametry(19, "Konto=BL");
            var odmowa = Assert.Single(_s.Uruchom("19"));
            Assert.Equal((19, 1, "Błąd konfiguracji schematu 19: Konto 'BL' jest kontem systemu BASELINKER, a schemat jest typu Easyship."),
                (odmowa.SchemaId, odmowa.Error, odmowa.Resoult));

            _s.Parametry(19, "Konto=EASYSHIP");
            // An order id the stub does not know, and an order with no positions, each produce
            // their own error.
            _s.Wykonaj("UPDATE dbo.EasyshipZamowienia SET Esz_EspOrderId = 5999 WHERE Esz_TrNId = 1; DELETE FROM dbo.EasyshipPozycje WHERE Esp_EszId = 2");

            Assert.Equal(new[]
            {
                (1, 1, "Zamówienia 5999 (RO/1/2026) nie ma w EasyShip"),
                (2, 1, "Dokument z realizacji EasyShip nie powstał: brak zrealizowanych pozycji"),
            }, _s.Uruchom("19").Select(w => (w.ObjectId, w.Error, w.Resoult)));
            // Both rows keep their previous stan and status, and no WZ is linked.
            Assert.Equal("2|NEW|,4|SHIPPED|", _s.Wiersze("SELECT Esz_Stan, Esz_StatusWms, Esz_DokTrNId FROM dbo.EasyshipZamowienia ORDER BY Esz_Id"));
        }
    }

    /// <summary>Reguły eksportu Easyship bez usług i bazy: konfiguracja schematu i mapowanie dokumentu na zamówienie.</summary>
    public class EasyshipRegulyTests
    {
        /// <summary>
        /// The account lookup ignores the name and returns the given account, or null for a missing
        /// one.
        /// </summary>
        private static EasyshipKonfig Konfig(string parm, Konto konto = null) => EasyshipKonfig.Z(Srodowisko.Schemat(parm), n => konto);

        /// <summary>Nagłówek z kompletnymi danymi odbiorcy; pola podane nadpisują domyślne.</summary>
        private static dsDokument.NaglowkiRow Nag(params (string Kolumna, object Wartosc)[] pola)
        {
            var t = new dsDokument().Naglowki;
            // Defaults come first and the given fields after them. Because the assignment loop
            // runs in order, a repeated column takes the later value.
            var wszystkie = new (string, object)[] { ("TrN_NumerPelny", "RO/9/2026"), ("Es_Odbiorca", "Jan Kowalski"), ("Es_Ulica", "Polna 1"),
                ("Es_Miasto", "Kraków"), ("Es_KodPocztowy", "30-001") }.Concat(pola).ToList();
            // Missing columns are added as object, so any field the mapper reads can be set.
            foreach (var (k, _) in wszystkie.Where(p => !t.Columns.Contains(p.Item1))) t.Columns.Add(k, typeof(object));
            var n = t.NewNaglowkiRow();
            foreach (var (k, w) in wszystkie) n[k] = w;
            t.AddNaglowkiRow(n);
            return n;
        }

        /// <summary>Pozycje: (ErpId, OptimaKod, Code, EAN, ilość).</summary>
        private static DataTable Pozycje(params (int, string, string, string, decimal)[] linie)
        {
            var t = new DataTable();
            // These are the column names the mapper reads. InvoiceQuantity holds the quantity.
            foreach (var k in new[] { "ErpId", "OptimaKod", "Code", "EAN", "InvoiceQuantity" }) t.Columns.Add(k, typeof(object));
            foreach (var (id, kod, code, ean, ilosc) in linie) t.Rows.Add(id, kod, code, ean, ilosc);
            return t;
        }

        private static (EasyshipOrder Z, List<string> Bledy) Mapuj(dsDokument.NaglowkiRow nag, EasyshipKonfig k, DataTable pozycje = null)
        {
            var bledy = new List<string>();
            // Without explicit positions, one TWR-001 line of quantity 1 is used, so header tests
            // still map an item.
            return (EasyshipMapper.ZbudujZamowienie(nag, pozycje ?? Pozycje((1, "TWR-001", "", "", 1m)), k, bledy), bledy);
        }

        [Fact]
        public void KonfigZKolumnIscAlboZKontaGdzieParametrySchematuWygrywaja()
        {
            var k = Konfig("Kurier=DPD");
            // With only Kurier set, the address and credentials come from the schema's Isc
            // columns. Location defaults to PL, MaxProb to 5, and Blad returns null.
            Assert.Equal(("https://es.test/", "wms", "h", "PL", true, "0", true, true, 5, null),
                (k.BaseUrl, k.Login, k.Haslo, k.Location, k.SendToWms, k.Rezerwacja, k.OrderNbZNumeruObcego, k.PunktBezMapyBlad, k.MaxProb, k.Blad()));

            // Account values are trimmed. The account's parameters supply Company and SendToWms=0,
            // and the invalid MaxProb=x falls back to 5.
            var konto = new Konto { System = "easyship", Aktywne = true, BaseUrl = " http://konto.test/ ", ClientId = " login ", ClientSecret = "sekret",
                Parametry = SchematKonfig.ZKonta("Company=FIRMA;Location=DE;SendToWms=0;MaxProb=x") };
            // Schema parameters win over the account, so Location becomes CZ. OrderNb=RO turns off
            // the foreign-number order id. CodFPl "3+5 x" yields 3 and 5, and x is dropped.
            k = Konfig("Konto=ES;Location=CZ;OrderNb=RO;CodFPl=3+5 x", konto);
            Assert.Equal(("http://konto.test/", "login", "sekret", "FIRMA", "CZ", false, false, 5, "3+5", null),
                (k.BaseUrl, k.Login, k.Haslo, k.Company, k.Location, k.SendToWms, k.OrderNbZNumeruObcego, k.MaxProb, string.Join("+", k.CodFPl.OrderBy(x => x)), k.Blad()));
        }

        [Fact]
        public void KonfigOdmawiaKontaNieistniejacegoNieaktywnegoIscDbBezAdresuIBezPoswiadczen()
        {
            var aktywne = new Konto { System = "EASYSHIP", Aktywne = true, BaseUrl = "https://es.test/", ClientId = "wms", ClientSecret = "h" };
            // The lookup returns null, so the account counts as missing.
            Assert.Equal("Konto integracji 'ES' (Konto= w Isc_Parm) nie istnieje w dbo.ApiIntegracjeKonta.", Konfig("Konto=ES").Blad());
            Assert.Equal("Konto 'ES' jest nieaktywne.", Konfig("Konto=ES", new Konto { System = "EASYSHIP", BaseUrl = "https://es.test/", ClientId = "wms", ClientSecret = "h" }).Blad());
            // An exception from the lookup is turned into a Blad message, not thrown.
            Assert.Equal("Nie udało się odczytać konta 'ES': brak bazy", EasyshipKonfig.Z(Srodowisko.Schemat("Konto=ES"), n => throw new InvalidOperationException("brak bazy")).Blad());
            // An account-based schema requires Isc_DB to be empty.
            Assert.StartsWith("Isc_DB musi być puste", EasyshipKonfig.Z(Srodowisko.Schemat("Konto=ES", db: "INNA"), n => aktywne).Blad());
            // Without Konto, Isc_Serwer must hold an https address. A bare host is refused.
            Assert.Equal("Isc_Serwer musi zawierać adres API Easyship (https://...).", EasyshipKonfig.Z(Srodowisko.Schemat("", serwer: "es.test"), null).Blad());
            // An empty password is reported as missing credentials.
            Assert.Equal("Brak poświadczeń API w Isc_User/Isc_Passwd.", EasyshipKonfig.Z(Srodowisko.Schemat("", haslo: ""), null).Blad());
        }

        [Fact]
        public void KurierZMapyZKonfiguracjiAlboAllegroAPunktBezKoduKurieraToBlad()
        {
            var k = Konfig("Kurier=DPD;KurierAllegro=ALLEGRO-ONE");
            // A courier from the mapping table wins over the default Kurier.
            Assert.Equal("INPOST", Mapuj(Nag(("Es_Kurier", "INPOST"), ("Es_KurierZrodlo", "MAPA")), k).Z.Courier);
            Assert.Equal("DPD", Mapuj(Nag(), k).Z.Courier);
            // The source value is matched case-insensitively and switches to KurierAllegro, unless
            // the courier came from the map.
            Assert.Equal("ALLEGRO-ONE", Mapuj(Nag(("Es_Kurier", "INPOST"), ("Es_Zrodlo", "allegro")), k).Z.Courier);
            Assert.Equal("INPOST", Mapuj(Nag(("Es_Kurier", "INPOST"), ("Es_KurierZrodlo", "MAPA"), ("Es_Zrodlo", "ALLEGRO")), k).Z.Courier);

            // This generic point type sets Reference to the point code and keeps the default
            // courier. It still raises an error unless PunktBezMapy=DOMYSLNY.
            var punkt = Nag(("Es_PunktTyp", "punkt"), ("Es_PunktOdbioru", "WAW01"), ("Es_SposobDostawy", "Orlen Paczka"));
            var (z, bledy) = Mapuj(punkt, k);
            Assert.Equal(("WAW01", "DPD"), (z.Reference, z.Courier));
            Assert.Equal("brak kodu kuriera dla punktu PUNKT WAW01 (sposób dostawy: Orlen Paczka) — uzupełnij dbo.EasyshipKurierzyMapa albo ustaw PunktBezMapy=DOMYSLNY", Assert.Single(bledy));
            Assert.Empty(Mapuj(punkt, Konfig("Kurier=DPD;PunktBezMapy=DOMYSLNY")).Bledy);
            // This point type needs no map entry, so no error is reported.
            Assert.Empty(Mapuj(Nag(("Es_PunktTyp", "INPOST"), ("Es_PunktOdbioru", "KRA01M")), k).Bledy);
            // No courier from any source is an error.
            Assert.Equal("brak kuriera (EasyShip wymaga; ustaw Kurier= w Isc_Parm)", Assert.Single(Mapuj(Nag(), Konfig("")).Bledy));
        }

        [Fact]
        public void PobranieTylkoDlaFormPlatnosciZCodFPl()
        {
            var k = Konfig("Kurier=DPD;CodFPl=3+5");
            // The COD value uses two decimals with a dot, and the currency comes from the
            // document.
            var z = Mapuj(Nag(("TrN_FPlId", 5), ("TrN_RazemBrutto", 118.5m), ("TrN_Waluta", "EUR")), k).Z;
            Assert.Equal(("118.50", "EUR"), (z.CodValue, z.CodCurrency));
            // Without a currency on the document, COD defaults to PLN.
            Assert.Equal("PLN", Mapuj(Nag(("TrN_FPlId", 3), ("TrN_RazemBrutto", 10m)), k).Z.CodCurrency);
            // Payment form 1 is not in CodFPl, so no COD is set.
            z = Mapuj(Nag(("TrN_FPlId", 1), ("TrN_RazemBrutto", 10m)), k).Z;
            Assert.Equal((null, null), (z.CodValue, z.CodCurrency));
        }

        [Fact]
        public void TowarPoKodzieAlboEanZCasePomijajacZeroweIlosci()
        {
            var pozycje = Pozycje((7, "Twr-001", "X", "5901234123457", 2m), (8, "", "Twr-002", "", 1m), (9, "TWR-003", "", "", 0m));
            string Linie(string parm) => string.Join(",", Mapuj(Nag(), Konfig("Kurier=DPD;" + parm), pozycje).Z.EspOrderLines.Select(l => l.Item + "/" + l.Index + "/" + l.ExtLineIdent));

            // By default Item is OptimaKod, falling back to Code when it is empty. Index is the
            // EAN and ExtLineIdent is the ERP id.
            Assert.Equal("Twr-001/5901234123457/7,Twr-002//8", Linie(""));
            Assert.Equal("TWR-001/5901234123457/7,TWR-002//8", Linie("Case=UPPER"));
            // Item=EAN swaps roles: the EAN becomes the item and the lowercased code goes to
            // Index. An empty EAN falls back to the code.
            Assert.Equal("5901234123457/twr-001/7,twr-002/twr-002/8", Linie("Item=EAN;Case=lower"));
            // If only zero-quantity lines remain, there are no items, which is an error.
            Assert.Equal("brak pozycji towarowych (usługi są pomijane)", Assert.Single(Mapuj(Nag(), Konfig("Kurier=DPD"), Pozycje((9, "TWR-003", "", "", 0m))).Bledy));
        }

        [Fact]
        public void NumerZamowieniaZNumeruObcegoAlboRoIUwagiZNumeremListu()
        {
            // The foreign number becomes OrderNb and the document number goes to
            // AdditionalCustomerNb. Remarks join the waybill with the description, the country is
            // uppercased, and the company flag copies the receiver name into ReceiverCompany.
            var nag = Nag(("Es_NumerObcy", "5003"), ("Es_NrListu", "INPOST-1"), ("TrN_Opis", "Pilne"), ("Es_KodKraju", "de"), ("Es_OdbiorcaFirma", 1));
            var z = Mapuj(nag, Konfig("Kurier=DPD")).Z;
            Assert.Equal(("5003", "RO/9/2026", "List przewozowy: INPOST-1 Pilne", "DE", "Jan Kowalski"), (z.OrderNb, z.AdditionalCustomerNb, z.Remarks, z.CountryCode, z.ReceiverCompany));
            z = Mapuj(nag, Konfig("Kurier=DPD;OrderNb=RO")).Z;
            Assert.Equal(("RO/9/2026", "5003"), (z.OrderNb, z.AdditionalCustomerNb));
            // A description of "-" is dropped, so Remarks is null, and the country defaults to PL.
            z = Mapuj(Nag(("TrN_Opis", "-")), Konfig("Kurier=DPD")).Z;
            Assert.Equal(("RO/9/2026", null, null, "PL", null), (z.OrderNb, z.AdditionalCustomerNb, z.Remarks, z.CountryCode, z.ReceiverCompany));
        }

        [Fact]
        public void CzekanieNaDaneBlTylkoMlodychRoZAllegroLubBaseBezDanychZamowienia()
        {
            var k = Konfig("CzekajBL=60");
            bool Czeka(object blDane, string zrodlo, int wiek, EasyshipKonfig konfig = null) =>
                EasyshipMapper.CzekaNaDaneBl(Nag(("Es_BlDane", blDane), ("Es_Zrodlo", zrodlo), ("Es_WiekMin", wiek)), konfig ?? k);

            // It waits only when BL data is 0, the source is one the rule accepts, and the age is
            // below the limit: 59 waits, 60 does not.
            Assert.True(Czeka(0, "ALLEGRO", 59));
            Assert.True(Czeka(0, "base", 0));
            Assert.False(Czeka(0, "ALLEGRO", 60));
            Assert.False(Czeka(1, "ALLEGRO", 5));
            // A DBNull for the BL data does not trigger waiting.
            Assert.False(Czeka(DBNull.Value, "ALLEGRO", 5));
            Assert.False(Czeka(0, "SHOP", 5));
            // CzekajBL=0 turns off waiting altogether.
            Assert.False(Czeka(0, "ALLEGRO", 5, Konfig("CzekajBL=0")));
        }
    }
}
