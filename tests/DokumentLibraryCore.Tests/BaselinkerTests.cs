/*
 * Runs the Baselinker schema tasks through _s.Uruchom against the test database and the Baselinker
 * service at _s.AdresSerwisow. Tests set schema parameters and rows, run schema ids, and compare
 * the returned lines, with errors prefixed by "BŁĄD ", and the rows written. The Bl helper reads
 * order, invoice and product state back from the service with the same form post that a client
 * sends. Each test gets a new Srodowisko, released in Dispose, and the class sits in the shared
 * Srodowisko collection, whose classes xUnit does not run in parallel. BaselinkerRegulyTests
 * checks the order mapper and catalogue matching in memory, with no service or database.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using DokumentLibraryCore.Integracje;
using DokumentLibraryCore.Integracje.Baselinker;
using IntegrationClients.Baselinker;
using Newtonsoft.Json.Linq;
using Serwisy;
using Xunit;

namespace DokumentLibraryCore.Tests
{
    /// <summary>Zadania schematu Baselinker (Zadanie= w Isc_Parm) uruchamiane jak w programie startowym i reguły, na których stoją.</summary>
    [Collection(Srodowisko.Kolekcja)]
    public class BaselinkerTests : IDisposable
    {
        /// <summary>
        /// xUnit creates a new class instance for each test, so each test gets its own environment.
        /// </summary>
        private readonly Srodowisko _s = new Srodowisko();

        public void Dispose() => _s.Dispose();

        /// <summary>
        /// Turns each result into one string prefixed with "BŁĄD " when Error is non-zero, so one
        /// list comparison checks both the text and the error flag.
        /// </summary>
        private List<string> Uruchom(string ids) => _s.Uruchom(ids).Select(w => (w.Error != 0 ? "BŁĄD " : "") + w.Resoult).ToList();

        /// <summary>
        /// Joins columns with ':' and rows with '|', e.g. "5001:134.97" for one row of two columns.
        /// </summary>
        private string Wiersze(string sql) => _s.Wiersze(sql, ":", "|");

        /// <summary>Stan usługi Baselinker tym samym wywołaniem, co klient (connector.php, method + parameters).</summary>
        private JObject Bl(string metoda, string parametry)
        {
            // Posts the form fields method and parameters to connector.php with the token in the
            // X-BLToken header, then parses the JSON answer. Send and Result block until the
            // answer arrives.
            using var http = new HttpClient();
            using var zadanie = new HttpRequestMessage(HttpMethod.Post, _s.AdresSerwisow + "/baselinker/connector.php")
            {
                Content = new FormUrlEncodedContent(new Dictionary<string, string> { ["method"] = metoda, ["parameters"] = parametry }),
            };
            zadanie.Headers.Add("X-BLToken", "bl-token-demo");
            return JObject.Parse(http.Send(zadanie).Content.ReadAsStringAsync().Result);
        }

        /// <summary>
        /// Reads the status id of one order from the first element of the getOrders answer.
        /// </summary>
        private long StatusBl(long zamowienie) => (long)Bl("getOrders", "{\"order_id\":" + zamowienie + "}")["orders"][0]["order_status_id"];

        /// <summary>
        /// Reads one product of inventory 1, variants included. The answer keys products by id as a
        /// string, hence ToString.
        /// </summary>
        private JToken ProduktBl(int id) => Bl("getInventoryProductsList", "{\"inventory_id\":1,\"include_variants\":true}")["products"][id.ToString()];

        // ---------------------------------------------------------------- router i konto

        [Fact]
        public void RouterOdpowiadaNaBrakINieznaneZadanieBrakTokenuBladApiITransportuASekretKontaNieTrafiaDoDziennika()
        {
            // Schema 1 lacks Zadanie=. Schema 2 uses the BL account token as its task name, to
            // check masking. Schema 5 writes the task in lower case. Schemas 3, 4 and 6 use other
            // accounts.
            _s.Parametry(1, "Konto=BL");
            _s.Parametry(2, "Konto=BL;Zadanie=bl-token-demo");
            _s.Parametry(3, "Konto=BL_ARCHIWUM;Zadanie=PING");
            _s.Parametry(4, "Konto=BL_BEZ;Zadanie=PING");
            _s.Parametry(5, "Konto=BL;Zadanie=ping");
            _s.Parametry(6, "Konto=BL_ZAMKNIETE;Zadanie=PING");
            // Switches BL_ARCHIWUM on so its token reaches the service and is rejected. Adds
            // BL_BEZ without a token and BL_ZAMKNIETE pointing at port 1, where nothing listens.
            _s.Wykonaj("UPDATE dbo.ApiIntegracjeKonta SET Ikn_Aktywne = 1 WHERE Ikn_Nazwa = 'BL_ARCHIWUM'; INSERT INTO dbo.ApiIntegracjeKonta "
                       + "(Ikn_Nazwa, Ikn_System, Ikn_Aktywne, Ikn_BaseUrl, Ikn_ClientSecret) VALUES ('BL_BEZ', 'BASELINKER', 1, 'http://127.0.0.1:1/', NULL), "
                       + "('BL_ZAMKNIETE', 'BASELINKER', 1, 'http://127.0.0.1:1/', 'bl-token-x')");

            var wyniki = Uruchom("1,2,3,4,5,6");

            const string dostepne = "Dostępne: PING, SLOWNIKI, ZDARZENIA, STATUSY_LISTY, FAKTURY, ZAMOWIENIA, ANULOWANIA, PRZESYLKI, TOWARY, STANY, CENY.";
            // Task names are matched regardless of case: "ping" on schema 5 succeeds with the six
            // statuses from the service.
            Assert.Equal(new[]
            {
                "BŁĄD Brak parametru Zadanie= w Isc_Parm schematu. " + dostepne,
                "BŁĄD Nieznane zadanie Baselinker 'bl-token-demo'. " + dostepne,
                "BŁĄD Baselinker getOrderStatusList: ERROR_BAD_TOKEN - Invalid user token",
                "BŁĄD Konto 'BL_BEZ' nie ma tokenu Baselinker (Ikn_ClientSecret).",
                "Połączenie z Baselinker OK: 6 statusów zamówień",
                "BŁĄD getOrderStatusList: Connection refused (127.0.0.1:1)",
            }, wyniki);
            // The log stores the unknown task name as '***' because it equals the account token.
            Assert.Equal("Nieznane zadanie Baselinker '***'. " + dostepne, _s.Wykonaj("SELECT Ilg_Blad FROM dbo.ApiIntegracjeLog WHERE Ilg_SchematId = 2"));
            // A successful run logs the API call with status 200, then a SCHEMAT row with no HTTP
            // status, both for account 1.
            Assert.Equal("getOrderStatusList:200:1|SCHEMAT::1", Wiersze("SELECT Ilg_Operacja, Ilg_HttpStatus, Ilg_KontoId FROM dbo.ApiIntegracjeLog WHERE Ilg_SchematId = 5 ORDER BY Ilg_Id"));
            // The token appears nowhere in the log's request, response or error columns.
            Assert.Equal(0, _s.Wykonaj("SELECT COUNT(*) FROM dbo.ApiIntegracjeLog WHERE ISNULL(Ilg_Request, '') + ISNULL(Ilg_Response, '') + ISNULL(Ilg_Blad, '') LIKE '%bl-token-demo%'"));
        }

        [Fact]
        public void KontekstOdrzucaBrakKontaNieznaneNieaktywneKontoInnegoSystemuIBladOdczytuKonta()
        {
            // Each schema fails a different account check: no Konto= entry, an account missing
            // from the table, an inactive account, and an account of the APILO system.
            _s.Parametry(1, "Zadanie=PING");
            _s.Parametry(2, "Konto=NIEMA;Zadanie=PING");
            _s.Parametry(3, "Konto=BL_ARCHIWUM;Zadanie=PING");
            _s.Parametry(4, "Konto=APILO;Zadanie=PING");

            Assert.Equal(new[]
            {
                "BŁĄD Schemat typu BASELINKER wymaga w Isc_Parm wpisu Konto=<nazwa konta z dbo.ApiIntegracjeKonta>.",
                "BŁĄD Konto integracji 'NIEMA' nie istnieje w dbo.ApiIntegracjeKonta.",
                "BŁĄD Konto 'BL_ARCHIWUM' jest nieaktywne (Ikn_Aktywne = 0).",
                "BŁĄD Konto 'APILO' jest kontem systemu APILO, a schemat jest typu BASELINKER.",
            }, Uruchom("1,2,3,4"));
            // None of these failures writes a log row.
            Assert.Equal(0, _s.Wykonaj("SELECT COUNT(*) FROM dbo.ApiIntegracjeLog"));

            // The static hook replaces the account read with one that throws. It is reset in
            // finally so that later tests read accounts normally.
            IntegracjaKontekst.PobierzKontoDlaTestow = n => throw new InvalidOperationException("brak tabeli kont");
            try
            {
                // The message names the account and the shared integration script, then appends
                // the exception text.
                Assert.Equal("BŁĄD Nie udało się odczytać konta 'BL' (czy w bazie są tabele z sql\\integracje-wspolne.sql?): brak tabeli kont",
                    Uruchom("5").Single());
            }
            finally
            {
                IntegracjaKontekst.PobierzKontoDlaTestow = null;
            }
        }

        // ---------------------------------------------------------------- słowniki i dziennik

        [Fact]
        public void SlownikiZapisujaSieAKontoBezGrupCenZapisujePozostale()
        {
            Assert.Equal(new[] { "Słowniki Baselinker zapisane: statusy 6, źródła 3, przewoźnicy 2, grupy cen 2" }, Uruchom("2"));
            // Row counts per kind match the summary: 2 price groups, 2 carriers, 6 statuses and 3
            // sources.
            Assert.Equal("GRUPA_CEN:2|PRZEWOZNIK:2|STATUS:6|ZRODLO:3",
                Wiersze("SELECT Isl_Rodzaj, COUNT(*) FROM dbo.ApiIntegracjeSlowniki WHERE Isl_KontoId = 1 GROUP BY Isl_Rodzaj ORDER BY Isl_Rodzaj"));
            Assert.Equal("allegro:201:Allegro demo|personal:0:Zamówienia ręczne|shop:101:Sklep demo",
                Wiersze("SELECT Isl_Klucz, Isl_Nazwa FROM dbo.ApiIntegracjeSlowniki WHERE Isl_Rodzaj = 'ZRODLO' ORDER BY Isl_Klucz"));

            // To samo konto w usłudze bez grup cen: reszta zapisana, grupy cen z poprzedniego pobrania zostają.
            var seed = JObject.Parse(File.ReadAllText(Srodowisko.Sciezka("stubs/Serwisy/seed.json")));
            ((JObject)seed["baselinker"]).Remove("price_groups");
            // Writes the changed seed to a temporary file for a second service instance.
            string plik = Path.GetTempFileName();
            File.WriteAllText(plik, seed.ToString());
            // Port 0 lets the server take a free port, and SerwisyHost.Adres reports which one.
            var bezGrup = SerwisyHost.Start(0, plik);
            try
            {
                // Points the BL account at the second instance.
                _s.Wykonaj("UPDATE dbo.ApiIntegracjeKonta SET Ikn_BaseUrl = '" + SerwisyHost.Adres(bezGrup) + "/baselinker/connector.php' WHERE Ikn_Nazwa = 'BL'");
                // The missing price groups answer ERROR_NO_ACCESS, which the task reports as
                // skipped instead of failing the run.
                Assert.Equal(new[] { "Słowniki Baselinker zapisane: statusy 6, źródła 3, przewoźnicy 2, grupy cen 0; grupy cen pominięte (ERROR_NO_ACCESS)" }, Uruchom("2"));
            }
            finally
            {
                // Stops the second server and removes the file even when an assertion fails.
                bezGrup.StopAsync().GetAwaiter().GetResult();
                File.Delete(plik);
            }
            // The two price groups from the first run are still there, so a skipped kind does not
            // delete stored rows.
            Assert.Equal(2, _s.Wykonaj("SELECT COUNT(*) FROM dbo.ApiIntegracjeSlowniki WHERE Isl_Rodzaj = 'GRUPA_CEN'"));
        }

        [Fact]
        public void ZdarzeniaPobierajaDziennikOdKursoraKontaKtoryIdzieTylkoNaprzod()
        {
            // Limit=4 caps each fetch at four journal entries.
            _s.Parametry(3, "Konto=BL;Zadanie=ZDARZENIA;Limit=4");

            // Over three runs the cursor moves to 4, then to 6, and stays at 6 once no newer
            // entries exist.
            Assert.Equal(new[] { "Dziennik Baselinker: pobrano 4, nowych 4, kursor 4" }, Uruchom("3"));
            Assert.Equal(new[] { "Dziennik Baselinker: pobrano 2, nowych 2, kursor 6" }, Uruchom("3"));
            Assert.Equal(new[] { "Dziennik Baselinker: pobrano 0, nowych 0, kursor 6" }, Uruchom("3"));
            // All six entries are stored for account 1, and none is marked processed yet.
            Assert.Equal("1:1:5001:False|2:1:5002:False|3:18:5003:False|4:9:5003:False|5:18:5004:False|6:4:5005:False",
                Wiersze("SELECT log_id, log_type, order_id, Przetworzony FROM dbo.blJurnalList WHERE KontoId = 1 ORDER BY log_id"));
        }

        // ---------------------------------------------------------------- zamówienia

        [Fact]
        public void ZamowieniaTworzaDokumentRoIUstawiajaStatusyWBaselinkerzeABezStatusowImportuOdmawiaja()
        {
            // Schema 1 without StatusyImport is refused. Schema 2 imports status 11, which no
            // order has.
            _s.Parametry(1, "Konto=BL;Zadanie=ZAMOWIENIA");
            _s.Parametry(2, "Konto=BL;Zadanie=ZAMOWIENIA;StatusyImport=11");

            // Schema 4 keeps its seeded parameters and reports two lines: an error for order 5002
            // and the summary.
            Assert.Equal(new[]
            {
                "BŁĄD Zadanie ZAMOWIENIA wymaga parametru StatusyImport= (id statusów BL do importu, np. 11 - patrz słownik STATUS).",
                "Brak zamówień do importu w statusach 11",
                "BŁĄD zamówienie BL 5002: brak kartoteki towaru: TWR-NIEZNANY (Produkt spoza katalogu)",
                "Zamówienia BL: pobrano 2, utworzono 1, przejęto istniejące 0, błędów 1, pominięto 0",
            }, Uruchom("1,2,4"));

            // 5001 is linked to the new document 8, and 5002 failed once and is in state 3. 5003
            // and 5004 keep their links to documents 3 and 5.
            Assert.Equal("5001:1:0:8:|5002:3:1::brak kartoteki towaru: TWR-NIEZNANY (Produkt spoza katalogu)|5003:1:0:3:|5004:1:0:5:",
                Wiersze("SELECT order_id, Stan, LiczbaProb, ErpId, OstatniBlad FROM dbo.blOrders ORDER BY order_id"));
            // New document 8 has the order id as its foreign number and a gross total of 134.97.
            Assert.Equal("5001:134.97", Wiersze("SELECT TrN_NumerObcy, TrN_RazemBrutto FROM CDN.TraNag WHERE TrN_TrNID = 8"));
            // The created order moves to status 13 and the failed one to 16.
            Assert.Equal(13, StatusBl(5001));
            Assert.Equal(16, StatusBl(5002));
        }

        [Fact]
        public void DokumentONumerzeObcymZamowieniaJestPrzejmowanyABrakKartotekiDostajeWlasnyStatus()
        {
            // Gives existing document 1 the foreign number 5001, so the import finds a document
            // for that order.
            _s.Wykonaj("UPDATE CDN.TraNag SET TrN_NumerObcy = '5001' WHERE TrN_TrNID = 1");
            // StatusBrakKartoteki=11 gives the missing-product case its own status.
            _s.Parametry(4, "Konto=BL;Zadanie=ZAMOWIENIA;StatusyImport=12;StatusOk=13;StatusBlad=16;StatusBrakKartoteki=11", "MaxProb=5");

            Assert.Equal("Zamówienia BL: pobrano 2, utworzono 0, przejęto istniejące 1, błędów 1, pominięto 0", Uruchom("4").Last());
            // There are still seven ERP headers, because the import took over document 1 instead
            // of adding a new one.
            Assert.Equal(7, _s.Wykonaj("SELECT COUNT(*) FROM CDN.TraNag"));
            // The order is linked to document 1 with type 308.
            Assert.Equal("1:1:308", Wiersze("SELECT Stan, ErpId, ErpTyp FROM dbo.blOrders WHERE order_id = 5001"));
            Assert.Equal(13, StatusBl(5001));
            // 5002 went to status 11 for the missing product instead of StatusBlad 16.
            Assert.Equal(11, StatusBl(5002));
        }

        [Fact]
        public void BledneZamowieniePonawianeDoMaxProbATrzyBledyZRzeduPrzerywajaPrzebieg()
        {
            // Status 16 is imported too, so 5002 comes back after it is set to 16 on failure.
            _s.Parametry(4, "Konto=BL;Zadanie=ZAMOWIENIA;StatusyImport=12+16;StatusOk=13;StatusBlad=16", "MaxProb=2");

            // The first run records the first failure of 5002.
            Uruchom("4");
            // The second run records the second failure and reaches MaxProb=2.
            Assert.Equal("Zamówienia BL: pobrano 1, utworzono 0, przejęto istniejące 0, błędów 1, pominięto 0", Uruchom("4").Last());
            // The third run fetches 5002 but skips it, because both attempts are used up.
            Assert.Equal("Zamówienia BL: pobrano 1, utworzono 0, przejęto istniejące 0, błędów 0, pominięto 1", Uruchom("4").Last());
            // State 3 with two attempts.
            Assert.Equal("3:2", Wiersze("SELECT Stan, LiczbaProb FROM dbo.blOrders WHERE order_id = 5002"));

            // Żaden towar w kartotece: trzy zamówienia z rzędu z błędem, czwarte czeka na kolejny przebieg.
            _s.Wykonaj("DELETE FROM dbo.blOrders");
            _s.Wykonaj("UPDATE CDN.TraNag SET TrN_NumerObcy = NULL");
            _s.Wykonaj("UPDATE CDN.Towary SET Twr_Kod = Twr_Kod + '-X', Twr_EAN = NULL");
            // Statuses 13 to 16 bring in all four orders.
            _s.Parametry(4, "Konto=BL;Zadanie=ZAMOWIENIA;StatusyImport=13+14+15+16;StatusBlad=16");
            var wyniki = Uruchom("4");

            // Orders fail in the order they are fetched, 5003, 5001, 5002, and the third error in
            // a row stops the run before 5004.
            Assert.Equal(new[]
            {
                "BŁĄD zamówienie BL 5003: brak kartoteki towaru: TWR-002 (Koszulka bawełniana)",
                "BŁĄD zamówienie BL 5001: brak kartoteki towaru: TWR-001 (Kubek ceramiczny 300 ml), TWR-002 (Koszulka bawełniana)",
                "BŁĄD zamówienie BL 5002: brak kartoteki towaru: TWR-NIEZNANY (Produkt spoza katalogu), TWR-001 (Kubek ceramiczny 300 ml)",
                "BŁĄD Przerwano po 3 błędach z rzędu.",
                "Zamówienia BL: pobrano 4, utworzono 0, przejęto istniejące 0, błędów 3, pominięto 0",
            }, wyniki);
            // Only the three orders that were tried have rows.
            Assert.Equal("5001:3|5002:3|5003:3", Wiersze("SELECT order_id, Stan FROM dbo.blOrders ORDER BY order_id"));
            // 5003 is moved to StatusBlad 16, while the untried 5004 keeps status 15.
            Assert.Equal(16, StatusBl(5003));
            Assert.Equal(15, StatusBl(5004));
        }

        [Fact]
        public void TylkoZapisZapisujeZamowieniaBezDokumentowErp()
        {
            _s.Parametry(4, "Konto=BL;Zadanie=ZAMOWIENIA;TylkoZapis=TAK");

            // TylkoZapis=TAK stores all four orders and creates no ERP documents.
            Assert.Equal(new[] { "Zamówienia BL (tylko zapis, bez dokumentów ERP): pobrano 4, zapisano 4" }, Uruchom("4"));
            // 5003 and 5004 show state 1, while 5001 and 5002 are in state 0, each with its
            // Baselinker status and invoice flag.
            Assert.Equal("5001:0:12:1|5002:0:12:0|5003:1:13:0|5004:1:13:1",
                Wiersze("SELECT order_id, Stan, order_status_id, want_invoice FROM dbo.blOrders ORDER BY order_id"));
            // Items are stored with SKU and quantity, in the order the service returns them.
            Assert.Equal("5001:TWR-001:2|5001:TWR-002:1|5002:TWR-NIEZNANY:1|5002:TWR-001:1",
                Wiersze("SELECT o.order_id, p.sku, p.quantity FROM dbo.blOrdersProducts p JOIN dbo.blOrders o ON o.Id = p.OrderId ORDER BY p.Id"));
            // No ERP header is added, and 5001 keeps status 12 in Baselinker.
            Assert.Equal(7, _s.Wykonaj("SELECT COUNT(*) FROM CDN.TraNag"));
            Assert.Equal(12, StatusBl(5001));
        }

        // ---------------------------------------------------------------- zdarzenia z dziennika

        [Fact]
        public void AnulowaniaZDziennikaZglaszajaDokumentDoRecznegoAnulowania()
        {
            // Schema 3 loads the journal first, so schema 5 has events to handle.
            Assert.Equal(new[]
            {
                "Dziennik Baselinker: pobrano 6, nowych 6, kursor 6",
                "BŁĄD Zamówienie BL 5004 anulowane: dokument RO/4/2026 WYMAGA RĘCZNEGO ANULOWANIA w ERP",
                "Anulowania BL: zdarzeń 3, zgłoszono anulowań 1",
            }, Uruchom("3,5"));
            // 5004 is in state 4 after its cancellation is reported, and 5003 stays in state 1.
            Assert.Equal("5003:1|5004:4", Wiersze("SELECT order_id, Stan FROM dbo.blOrders ORDER BY order_id"));
            // Entries 3, 5 and 6 are the ones the cancellation task marked processed.
            Assert.Equal("3|5|6", Wiersze("SELECT log_id FROM dbo.blJurnalList WHERE Przetworzony = 1 ORDER BY log_id"));
            // W jednej partii zmiana statusu bez anulowania, a po niej usunięcie tego samego zamówienia.
            _s.Wykonaj("INSERT INTO dbo.blJurnalList (log_id, log_type, order_id, KontoId) VALUES (7, 18, 5003, 1), (8, 4, 5003, 1)");
            // The two entries for 5003 yield one report.
            Assert.Equal(new[] { "BŁĄD Zamówienie BL 5003 anulowane: dokument RO/3/2026 WYMAGA RĘCZNEGO ANULOWANIA w ERP",
                "Anulowania BL: zdarzeń 2, zgłoszono anulowań 1" }, Uruchom("5"));
            // Entries already processed are not handled again.
            Assert.Equal(new[] { "Anulowania BL: zdarzeń 0, zgłoszono anulowań 0" }, Uruchom("5"));
        }

        [Fact]
        public void PrzesylkiZDziennikaZapisujaPaczkeINumerListuWDokumencieErp()
        {
            // Schema 3 fills the journal, and schema 6 handles its one package event.
            Assert.Equal("Przesyłki BL: zdarzeń 1, nowych/zmienionych numerów 1", Uruchom("3,6").Last());
            // Package 7001 of order 5003 is stored with its number and courier code.
            Assert.Equal("7001:5003:620000000000000000000001:inpost", Wiersze("SELECT package_id, order_id, courier_package_nr, courier_code FROM dbo.blPackages"));
            Assert.Equal("620000000000000000000001", _s.Wykonaj("SELECT NrListu FROM dbo.blOrders WHERE order_id = 5003"));
            // The number reaches both the order row and ERP document 3, which is linked to 5003.
            Assert.Equal("620000000000000000000001", _s.Wykonaj("SELECT TrN_NrListu FROM CDN.TraNag WHERE TrN_TrNID = 3"));
        }

        // ---------------------------------------------------------------- wysyłka dokumentów ERP

        [Fact]
        public void NumerListuIdzieDoBaselinkeraRazAZamowieniaSpozaBaselinkeraZostajaZBledemITrzyZRzeduPrzerywajaPrzebieg()
        {
            // Gives document 5 a tracking number and moves its order to id 5999, which the service
            // does not have.
            _s.Wykonaj("UPDATE CDN.TraNag SET TrN_NrListu = 'DPD-4' WHERE TrN_TrNID = 5");
            _s.Wykonaj("UPDATE dbo.blOrders SET order_id = 5999 WHERE order_id = 5004");

            // Document 3 is sent, and document 5 fails with ERROR_ORDER_NOT_FOUND.
            Assert.Equal(new[]
            {
                "BŁĄD RO/4/2026 (zamówienie BL 5999): Baselinker setOrderFields: ERROR_ORDER_NOT_FOUND - Order 5999 not found",
                "Wysłano 1 z 2 (numer listu), błędów 1",
            }, Uruchom("7"));
            // Document 3 ends in state 1 with no failed attempt, and document 5 in state 2 with
            // one attempt.
            Assert.Equal("3:5003:INPOST-0000000003:1:0|5:5999:DPD-4:2:1",
                Wiersze("SELECT Bex_ErpId, Bex_BlOrderId, Bex_Wartosc, Bex_Stan, Bex_LiczbaProb FROM dbo.BlEksporty WHERE Bex_Rodzaj = 'LIST' ORDER BY Bex_ErpId"));
            var zamowienie = Bl("getOrders", "{\"order_id\":5003}")["orders"][0];
            Assert.Equal("INPOST-0000000003", (string)zamowienie["delivery_package_nr"]);
            // Sending the number also set status 14 on order 5003.
            Assert.Equal(14, (long)zamowienie["order_status_id"]);

            // RO/1 i RO/2 z zamówień spoza Baselinkera przed RO/4: trzy błędy z rzędu, RO/5 czeka na kolejny przebieg.
            _s.Wykonaj("INSERT INTO dbo.blOrders (KontoId, Stan, order_id, ErpId) VALUES (1, 1, 5997, 1), (1, 1, 5998, 2), (1, 1, 5996, 6); "
                       + "UPDATE CDN.TraNag SET TrN_NrListu = 'DPD-' + TrN_NumerPelny WHERE TrN_TrNID IN (1, 2)");
            // Skip(3) drops the three per-document error lines. With four documents pending, three
            // errors in a row stop the run.
            Assert.Equal(new[] { "BŁĄD Przerwano po 3 błędach z rzędu.", "Wysłano 0 z 4 (numer listu), błędów 3" }, Uruchom("7").Skip(3));
            // Documents 1 and 2 fail on their first attempt, and document 5 on its second.
            Assert.Equal("1:1|2:1|5:2", Wiersze("SELECT Bex_ErpId, Bex_LiczbaProb FROM dbo.BlEksporty WHERE Bex_Stan = 2 ORDER BY Bex_ErpId"));
        }

        [Fact]
        public void FakturaPdfZErpDolaczanaDoFakturyZamowieniaWBaselinkerze()
        {
            // Schema 8 sends one invoice, ERP document 4, for order 5003.
            Assert.Equal(new[] { "Wysłano 1 z 1 (faktura)" }, Uruchom("8"));
            // The export row records the gross value 118.00, Baselinker invoice 3001 and state 1.
            Assert.Equal("4:FS/1/2026:5003:118.00:3001:1", Wiersze("SELECT Bex_ErpId, Bex_ErpNumer, Bex_BlOrderId, Bex_Wartosc, Bex_BlObiektId, Bex_Stan FROM dbo.BlEksporty"));
            var faktury = (JArray)Bl("getInvoices", "{\"order_id\":5003}")["invoices"];
            // The service holds one invoice for 5003, with the ERP number as its external number.
            Assert.Equal("FS/1/2026", (string)Assert.Single(faktury)["external_invoice_number"]);
            // The logged request carries the PDF file as a data URI.
            Assert.Equal(1, _s.Wykonaj("SELECT COUNT(*) FROM dbo.ApiIntegracjeLog WHERE Ilg_Operacja = 'addOrderInvoiceFile' AND Ilg_Request LIKE '%\"file\":\"data:JVBERi0xLjQK%'"));
            // An invoice already sent is not sent again.
            Assert.Equal(new[] { "Brak dokumentów do wysłania (faktura)" }, Uruchom("8"));
        }

        [Fact]
        public void FakturaBlTylkoDlaChcacychFakturePomijaInneIZapisujeBledy()
        {
            // Faktura=BL lets Baselinker issue the invoice. TylkoChceFakture=TAK limits it to
            // orders with the invoice flag, and StatusFaktura=14 is set after issuing.
            _s.Parametry(8, "Konto=BL;Zadanie=FAKTURY;Faktura=BL;TylkoChceFakture=TAK;StatusFaktura=14");
            // Turns document 5 into a non-buffered invoice so it joins the candidates.
            _s.Wykonaj("UPDATE CDN.TraNag SET TrN_TypDokumentu = 302, TrN_Bufor = 0 WHERE TrN_TrNID = 5");
            // Points document 7 at order 5999, which the service does not have.
            _s.Wykonaj("UPDATE CDN.TraNag SET TrN_NumerObcy = '5999' WHERE TrN_TrNID = 7");
            // Zamówienie 5999 zapisane z innego konta: „chcę fakturę” sprawdzane w Baselinkerze, który go nie ma.
            _s.Wykonaj("INSERT INTO dbo.blOrders (KontoId, Stan, order_id, want_invoice) VALUES (4, 1, 5999, '1')");
            const string nieMa = "Zamówienie BL 5999 nie istnieje w Baselinkerze - nie da się sprawdzić „chcę fakturę”.";

            // Document 4 is skipped, document 5 is sent, and document 7 fails because the flag
            // cannot be checked.
            Assert.Equal(new[]
            {
                "BŁĄD FS/2/2026 (zamówienie BL 5999): " + nieMa,
                "Wysłano 1 z 3 (faktura), pominięto 1 (bez „chcę fakturę”), błędów 1",
            }, Uruchom("8"));
            // The skip is stored as state 3 with its reason, the sent document carries invoice
            // 3002, and the failure is state 2 with its error.
            Assert.Equal("4:3::zamówienie bez zaznaczonego „chcę fakturę”|5:1:3002:|7:2::" + nieMa,
                Wiersze("SELECT Bex_ErpId, Bex_Stan, Bex_BlObiektId, Bex_Blad FROM dbo.BlEksporty ORDER BY Bex_ErpId"));
            // Baselinker issued invoice 3002 for order 5004.
            Assert.Equal(3002, (long)Bl("getInvoices", "{\"order_id\":5004}")["invoices"][0]["invoice_id"]);
            Assert.Equal(14, StatusBl(5004));
            // With Faktura=BL no PDF upload is logged.
            Assert.Equal(0, _s.Wykonaj("SELECT COUNT(*) FROM dbo.ApiIntegracjeLog WHERE Ilg_Operacja = 'addOrderInvoiceFile'"));
        }

        // ---------------------------------------------------------------- katalog, stany, ceny

        [Fact]
        public void TowaryOdswiezajaKatalogIDopasowujaPoSkuIEan()
        {
            // The catalogue of inventory 1 has three products and one variant: two match by SKU,
            // one by EAN, and the parent with variants stays unmatched.
            Assert.Equal(new[] { "Katalog BL 1: 4 pozycji (produktów 3, wariantów 1; głównych z wariantami 1), dopasowanych SKU 2 / EAN 1, brak 0, niejednoznacznych 0" }, Uruchom("9"));
            // Product 203 has variants and is stored as GLOWNY with no ERP link, while 204 matches
            // TWR-004 by EAN.
            Assert.Equal("201:1:TWR-001:SKU:False|202:2:TWR-002:SKU:False|203:::GLOWNY:True|204:4:TWR-004:EAN:False",
                Wiersze("SELECT Blk_BlId, Blk_ErpId, Blk_ErpKod, Blk_Dopasowanie, Blk_MaWarianty FROM dbo.BlKatalog WHERE Blk_Aktywny = 1 ORDER BY Blk_BlId"));
            // Both price groups of product 201 are stored from the catalogue.
            Assert.Equal("105:29.9900|106:26.9900", Wiersze("SELECT Bkc_GrupaId, Bkc_CenaBl FROM dbo.BlKatalogCeny c JOIN dbo.BlKatalog k ON k.Blk_Id = c.Bkc_BlkId WHERE k.Blk_BlId = 201 ORDER BY Bkc_GrupaId"));
        }

        [Fact]
        public void StanyWysylajaRozniceStanuDostepnegoDoBaselinkera()
        {
            // All three matched items differ from Baselinker and all three are sent. The parent
            // with variants is skipped.
            Assert.Equal(new[] { "Stany BL: pozycji dopasowanych 3, różnic 3, wysłano 3, ostrzeżeń 0, pominięto (głównych z wariantami 1, bez jednoznacznego dopasowania 0), TRYB TESTOWY: nie" }, Uruchom("10"));
            // Warehouse bl_1 in the service now holds 27, 6 and 4.
            Assert.Equal(new[] { 27, 6, 4 }, new[] { 201, 202, 204 }.Select(id => (int)ProduktBl(id)["stock"]["bl_1"]));
            // After sending, ERP stock and sent stock agree.
            Assert.Equal("201:27:27|202:6:6|204:4:4", Wiersze("SELECT Blk_BlId, Blk_StanErp, Blk_StanWyslany FROM dbo.BlKatalog WHERE Blk_StanErp IS NOT NULL ORDER BY Blk_BlId"));
            // Stock already sent gives no difference on the next run.
            Assert.Equal("Stany BL: pozycji dopasowanych 3, różnic 0, wysłano 0, ostrzeżeń 0, pominięto (głównych z wariantami 1, bez jednoznacznego dopasowania 0), TRYB TESTOWY: nie", Uruchom("10").Single());
        }

        [Fact]
        public void StanyWTrybieTestowymTylkoLiczaAPozycjeOdrzuconePrzezBaselinkerSaOstrzezeniami()
        {
            // In test mode with Stan=MAGAZYNOWY, differences are counted but nothing is sent.
            _s.Parametry(10, "Konto=BL;Zadanie=STANY;InventoryId=1;Magazyny=MAG1;MagazynBL=bl_1;Stan=MAGAZYNOWY;TrybTestowy=TAK");
            Assert.Equal("Stany BL: pozycji dopasowanych 3, różnic 2, wysłano 0, ostrzeżeń 0, pominięto (głównych z wariantami 1, bez jednoznacznego dopasowania 0), TRYB TESTOWY: tak", Uruchom("10").Single());
            // ERP stock is stored, but Blk_StanWyslany stays empty.
            Assert.Equal("201:25:|202:10:|204:3:", Wiersze("SELECT Blk_BlId, Blk_StanErp, Blk_StanWyslany FROM dbo.BlKatalog WHERE Blk_StanErp IS NOT NULL ORDER BY Blk_BlId"));
            // The service keeps its stock of 10.
            Assert.Equal(10, (int)ProduktBl(201)["stock"]["bl_1"]);

            // Warehouse bl_2 does not exist in the service, so every item is rejected.
            _s.Parametry(10, "Konto=BL;Zadanie=STANY;InventoryId=1;Magazyny=MAG1;MagazynBL=bl_2;TrybTestowy=NIE");
            // Each rejection becomes an error line, and the run still ends with its summary.
            Assert.Equal(new[]
            {
                "BŁĄD BL odrzucił pozycję 201 (TWR-001): Warehouse bl_2 does not exist",
                "BŁĄD BL odrzucił pozycję 202 (TWR-002): Warehouse bl_2 does not exist",
                "BŁĄD BL odrzucił pozycję 204 (TWR-003-XL): Warehouse bl_2 does not exist",
                "Stany BL: pozycji dopasowanych 3, różnic 3, wysłano 0, ostrzeżeń 3, pominięto (głównych z wariantami 1, bez jednoznacznego dopasowania 0), TRYB TESTOWY: nie",
            }, Uruchom("10"));
            // The rejection text is stored on each of the three catalogue rows.
            Assert.Equal(3, _s.Wykonaj("SELECT COUNT(*) FROM dbo.BlKatalog WHERE Blk_Blad = 'Warehouse bl_2 does not exist'"));
        }

        [Fact]
        public void CenyWysylajaZmienionaCeneERPAGrupaZaleznaJestOdrzucana()
        {
            // Raises price number 1 of ERP product 1 to 31.50.
            _s.Wykonaj("UPDATE CDN.TwrCeny SET TwC_Wartosc = 31.50 WHERE TwC_TwrID = 1 AND TwC_TwCNumer = 1");

            // Only that changed price differs, and it is sent.
            Assert.Equal(new[] { "Ceny BL: pozycji dopasowanych 3, różnic 1, wysłano 1, ostrzeżeń 0, bez ceny w ERP 0, TRYB TESTOWY: nie" }, Uruchom("11"));
            // The service now has 31.50 in group 105 for product 201.
            Assert.Equal(31.50m, (decimal)ProduktBl(201)["prices"]["105"]);
            // Only the sent price has Bkc_CenaWyslana; the equal prices were not sent.
            Assert.Equal("201:31.5000:31.5000|202:59.0000:|204:149.0000:",
                Wiersze("SELECT k.Blk_BlId, c.Bkc_CenaErp, c.Bkc_CenaWyslana FROM dbo.BlKatalogCeny c JOIN dbo.BlKatalog k ON k.Blk_Id = c.Bkc_BlkId WHERE c.Bkc_GrupaId = 105 AND c.Bkc_CenaErp IS NOT NULL ORDER BY k.Blk_BlId"));

            _s.Parametry(11, "Konto=BL;Zadanie=CENY;InventoryId=1;GrupyCen=2:106;TrybTestowy=NIE");
            // Group 106 depends on group 105, so the task refuses and sends nothing.
            Assert.Equal(new[] { "BŁĄD Zadanie CENY: grupa cen BL 106 (Hurt PLN) jest zależna od grupy 105 — BL liczy jej ceny sam. Wskaż grupę typu standard. Nic nie wysłano." }, Uruchom("11"));
            // The group 106 price stays at 26.99.
            Assert.Equal(26.99m, (decimal)ProduktBl(201)["prices"]["106"]);
        }
    }

    /// <summary>Reguły Baselinkera bez usług i bazy: mapowanie zamówienia i dopasowanie katalogu.</summary>
    public class BaselinkerRegulyTests
    {
        [Fact]
        public void MapperBierzeNabywceZFakturyZNipemADostaweGdyBrakDanychFaktury()
        {
            // Service lines use code DOSTAWA with VAT 8.
            var parametry = SchematKonfig.ZeSchematu(new[] { "UslugaTransport=DOSTAWA;VatTransport=8" });
            // The order has an invoice company and a tax number, so the invoice data becomes the
            // buyer.
            var zFaktura = BaselinkerMapper.Mapuj(new BlOrder
            {
                OrderId = 77, OrderSource = "Shop", ShopOrderId = 901, Currency = " eur ", PaymentMethodCod = "1", DeliveryPrice = 12.5m,
                DeliveryFullname = "Jan Kowalski", DeliveryCountryCode = "", Phone = "600", Email = "j@k.pl", InvoiceCompany = "Firma",
                InvoiceNip = "PL 123-456-32-18", InvoiceCountryCode = "de", ExternalOrderId = "ALG-1", UserLogin = "jan", UserComments = "szybko",
                Products = new List<BlOrderProduct> { new BlOrderProduct { OrderProductId = 1, Sku = " TWR-001 ", Quantity = 2, PriceBrutto = 10m, TaxRate = 23 } },
            }, parametry);

            // OrderId becomes the foreign number and source "Shop" becomes SKLEP. The currency is
            // trimmed and upper-cased, and PaymentMethodCod "1" gives cash on delivery.
            Assert.Equal(("77", "SKLEP", "901", "EUR", true), (zFaktura.NumerObcy, zFaktura.Zrodlo, zFaktura.SklepZamowienieId, zFaktura.Waluta, zFaktura.Pobranie));
            Assert.Same(zFaktura.Faktura, zFaktura.Nabywca);
            // The tax number keeps only its digits and the invoice country "de" becomes DE. The
            // phone comes from the order, and an empty delivery country defaults to PL.
            Assert.Equal(("1234563218", "DE", "600", "PL"), (zFaktura.Nabywca.Nip, zFaktura.Nabywca.KrajKod, zFaktura.Nabywca.Telefon, zFaktura.Dostawa.KrajKod));
            Assert.Equal("Zam. zewn.: ALG-1 | Login: jan | Klient: szybko", zFaktura.Uwagi);
            // The delivery price 12.5 becomes a DOSTAWA service line with quantity 1 after the
            // products, and the SKU is trimmed.
            Assert.Equal(new[] { "TWR-001:2:10:False", "DOSTAWA:1:12.5:True" },
                zFaktura.Pozycje.Select(p => p.Kod + ":" + p.Ilosc + ":" + p.CenaBrutto.ToString(System.Globalization.CultureInfo.InvariantCulture) + ":" + p.Usluga));
            Assert.Equal(8, zFaktura.Pozycje[1].StawkaVat);

            // Without invoice data, Faktura stays null and the delivery address is the buyer.
            var bezFaktury = BaselinkerMapper.Mapuj(new BlOrder { OrderId = 78, OrderSource = "allegro", ShopOrderId = 5, DeliveryFullname = "Anna" }, parametry);
            Assert.Null(bezFaktury.Faktura);
            Assert.Same(bezFaktury.Dostawa, bezFaktury.Nabywca);
            // "allegro" becomes ALLEGRO with an empty shop order id. No currency gives PLN, and no
            // products or delivery price give no lines.
            Assert.Equal(("ALLEGRO", "", "PLN", false, 0), (bezFaktury.Zrodlo, bezFaktury.SklepZamowienieId, bezFaktury.Waluta, bezFaktury.Pobranie, bezFaktury.Pozycje.Count));
            // Source "personal" maps to RECZNE.
            Assert.Equal("RECZNE", BaselinkerMapper.Mapuj(new BlOrder { OrderSource = "personal" }, parametry).Zrodlo);
        }

        [Fact]
        public void DopasowanieKataloguJednoznaczneTylkoDlaJednegoTowaruIJednejPozycji()
        {
            // Codes DUP and dup differ only in case, so SKU "DUP" matches two products.
            var towary = new[]
            {
                new TowarErp { ErpId = 1, Kod = "A1", Ean = "111" }, new TowarErp { ErpId = 2, Kod = "B1", Ean = "222" },
                new TowarErp { ErpId = 3, Kod = "DUP" }, new TowarErp { ErpId = 4, Kod = "dup", Ean = "444" },
                new TowarErp { ErpId = 5, Kod = "E1", Ean = "555" },
            };
            // Positions 6 and 7 both lead to product 5: position 6 by SKU and position 7 by EAN.
            var pozycje = new[]
            {
                new PozycjaDoDopasowania { BlId = 1, Sku = " a1 ", Ean = "222" },
                new PozycjaDoDopasowania { BlId = 2, Sku = "XX", Ean = "222" },
                new PozycjaDoDopasowania { BlId = 3, Sku = "DUP", Ean = "111" },
                new PozycjaDoDopasowania { BlId = 4, Sku = "A1", MaWarianty = true },
                new PozycjaDoDopasowania { BlId = 5, Sku = "ZZ" },
                new PozycjaDoDopasowania { BlId = 6, Sku = "E1" },
                new PozycjaDoDopasowania { BlId = 7, Sku = "QQ", Ean = "555" },
            };
            // Runs the matching and lists each position in BlId order as its match kind followed
            // by the ERP id, if any.
            string Wynik(IReadOnlyList<string> kolejnosc, bool preferujEan) => string.Join(" ",
                KatalogDopasowanie.Dopasuj(pozycje, towary, kolejnosc, preferujEan).OrderBy(kv => kv.Key).Select(kv => kv.Value.Dopasowanie + (kv.Value.ErpId?.ToString() ?? "")));

            // SKU first: " a1 " matches A1 after trimming and ignoring case, and 2 falls back to
            // EAN 222. Position 3 hits two products, 4 has variants and 5 matches nothing.
            // Positions 6 and 7 both claim product 5, so both are ambiguous.
            Assert.Equal("SKU1 EAN2 NIEJEDNOZNACZNE GLOWNY BRAK NIEJEDNOZNACZNE5 NIEJEDNOZNACZNE5", Wynik(new[] { "SKU", "EAN" }, false));
            // With EAN preferred, position 7's EAN match keeps product 5, and only position 6
            // stays ambiguous.
            Assert.Equal("SKU1 EAN2 NIEJEDNOZNACZNE GLOWNY BRAK NIEJEDNOZNACZNE5 EAN5", Wynik(new[] { "SKU", "EAN" }, true));
            // EAN only: positions 1 and 2 share EAN 222, so both are ambiguous. Position 3 matches
            // product 1 by EAN 111, and positions 5 and 6 have no EAN.
            Assert.Equal("NIEJEDNOZNACZNE2 NIEJEDNOZNACZNE2 EAN1 GLOWNY BRAK BRAK EAN5", Wynik(new[] { "EAN" }, false));
        }
    }
}
