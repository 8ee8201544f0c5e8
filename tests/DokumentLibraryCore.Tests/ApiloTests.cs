/*
 * Runs the Apilo schema tasks end to end. Each test changes rows in the test database, runs
 * schemas through _s.Uruchom, then compares three things: the returned Error and Resoult values,
 * the rows the tasks wrote, and the order state read back through ApiloClient from the service at
 * _s.AdresSerwisow. Every test gets a new Srodowisko from the field initializer and releases it in
 * Dispose. The Collection attribute puts the class in the shared Srodowisko collection, and xUnit
 * does not run classes in one collection in parallel. ApiloMapperTests checks ApiloMapper.Mapuj on
 * orders built in memory, with no service or database.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DokumentLibraryCore.Integracje;
using DokumentLibraryCore.Integracje.Apilo;
using IntegrationClients.Apilo;
using IntegrationClients.Http;
using Microsoft.Data.SqlClient;
using Xunit;

namespace DokumentLibraryCore.Tests
{
    /// <summary>Zadania schematów Apilo (ApiloRouter) na danych startowych: konto APILO (Ikn_Id 2), schematy 12–17.</summary>
    [Collection(Srodowisko.Kolekcja)]
    public class ApiloTests : IDisposable
    {
        /// <summary>
        /// xUnit creates a new class instance for each test, so each test builds and disposes its
        /// own environment and sees no state left by another test.
        /// </summary>
        private readonly Srodowisko _s = new Srodowisko();

        public void Dispose() => _s.Dispose();

        /// <summary>
        /// Assert.Single fails when the run yields zero or several results, so this helper only
        /// suits schemas expected to report exactly one line.
        /// </summary>
        private string Wynik(string id) => Assert.Single(_s.Uruchom(id)).Resoult;

        /// <summary>
        /// Returns a factory rather than one open connection, so the repository and the token store
        /// open a new connection each time they use it.
        /// </summary>
        private Func<SqlConnection> Polaczenie => () => new SqlConnection(_s.Sql.ConnectionString());

        /// <summary>Stan usługi Apilo tymi samymi wywołaniami co klient, na tokenach zapisanych przez zadanie.</summary>
        private ApiloClient Apilo() => new ApiloClient(new ApiloClientOptions
        {
            BaseUrl = _s.AdresSerwisow + "/apilo/rest/", ClientId = "apilo-app-1", ClientSecret = "apilo-sekret-1"
        }, new KontoTokenStore(new KontoRepo(Polaczenie), 2), null);

        /// <summary>
        /// Reads every order the service holds, using the tokens saved for account 2, and keys the
        /// orders by Apilo id; ToDictionary throws if two orders share an id.
        /// </summary>
        private Dictionary<string, ApiloOrder> ZamowieniaApilo()
        {
            using var klient = Apilo();
            return klient.GetAllOrdersAsync(new ApiloOrdersQuery(), 1).WaitResult().ToDictionary(o => o.Id);
        }

        /// <summary>
        /// The three token columns of account 2 are read by separate scalar queries in this fixed
        /// order: index 0 is the access token, 1 the refresh token and 2 the authorization code.
        /// Tests compare NULL columns with DBNull.Value.
        /// </summary>
        private object[] Tokeny() => new[] { "Ikn_AccessToken", "Ikn_RefreshToken", "Ikn_AuthCode" }
            .Select(k => _s.Wykonaj("SELECT " + k + " FROM dbo.ApiIntegracjeKonta WHERE Ikn_Id = 2")).ToArray();

        /// <summary>
        /// Returns the chosen columns of the ApiloZamowienia row for one Apilo order, joined with
        /// '|', e.g. "2|8|RO/6/2026|0" for state, ERP id, ERP number and attempt count.
        /// </summary>
        private string Zamowienie(string apiloId, string kolumny) =>
            _s.Wiersze("SELECT " + kolumny + " FROM dbo.ApiloZamowienia WHERE Apz_ApiloId = '" + apiloId + "'");

        [Fact]
        public void PingWymieniaKodNaTokenyKolejnyKlientIchUzywaAWygaslyOdswieza()
        {
            // The first PING run starts with only an authorization code stored and no tokens, so
            // the task must exchange the code first.
            var wynik = Assert.Single(_s.Uruchom("12"));

            Assert.Equal((0, "Połączenie z Apilo OK: Sklep testowy (Apilo)", 1001), (wynik.Error, wynik.Resoult, wynik.NewId));
            // After the exchange both tokens are strings and the code column is NULL, which shows
            // the code was consumed.
            var poWymianie = Tokeny();
            Assert.All(poWymianie.Take(2), t => Assert.IsType<string>(t));
            Assert.Equal(DBNull.Value, poWymianie[2]);

            // Zmiana ustawień konta daje nowego klienta (jak nowy start programu): czyta tokeny z konta, kod jest już zużyty.
            _s.Wykonaj("UPDATE dbo.ApiIntegracjeKonta SET Ikn_LimitNaMin = 100 WHERE Ikn_Id = 2");
            Assert.Equal("Połączenie z Apilo OK: Sklep testowy (Apilo)", Wynik("12"));
            // Identical token values show the second client reused the stored tokens and did not
            // call auth/token again.
            Assert.Equal(poWymianie, Tokeny());

            // Changing Ikn_LimitNaMin again forces another new client, and moving Ikn_AccessExpiry
            // one hour into the past makes the stored access token count as expired.
            _s.Wykonaj("UPDATE dbo.ApiIntegracjeKonta SET Ikn_LimitNaMin = 200, Ikn_AccessExpiry = DATEADD(HOUR, -1, SYSUTCDATETIME()) WHERE Ikn_Id = 2");
            Assert.Equal("Połączenie z Apilo OK: Sklep testowy (Apilo)", Wynik("12"));
            var poOdswiezeniu = Tokeny();
            // Both tokens differ after the run, so the refresh replaced the access token and the
            // refresh token.
            Assert.NotEqual(poWymianie[0], poOdswiezeniu[0]);
            Assert.NotEqual(poWymianie[1], poOdswiezeniu[1]);
            // Exactly two successful auth/token calls are logged: the code exchange and the
            // refresh. The middle run made none.
            Assert.Equal(2, _s.Wykonaj("SELECT COUNT(*) FROM dbo.ApiIntegracjeLog WHERE Ilg_Operacja = 'auth/token' AND Ilg_HttpStatus = 201"));
        }

        [Fact]
        public void OdrzuconyKodAutoryzacjiDajeWymagaAutoryzacji()
        {
            // Replaces the seeded code with one the service does not accept, so the exchange fails
            // with HTTP 401.
            _s.Wykonaj("UPDATE dbo.ApiIntegracjeKonta SET Ikn_AuthCode = 'APILO-KOD-OBCY' WHERE Ikn_Id = 2");

            var wynik = Assert.Single(_s.Uruchom("12"));

            Assert.Equal(1, wynik.Error);
            Assert.StartsWith("WYMAGA_AUTORYZACJI: brak ważnego tokenu Apilo", wynik.Resoult);
            // A failed exchange leaves both tokens NULL and keeps the rejected code in place.
            Assert.Equal(new object[] { DBNull.Value, DBNull.Value, "APILO-KOD-OBCY" }, Tokeny());
            Assert.Equal(401, _s.Wykonaj("SELECT Ilg_HttpStatus FROM dbo.ApiIntegracjeLog WHERE Ilg_Operacja = 'auth/token'"));
        }

        [Fact]
        public void SlownikiZapisujaSzescSlownikowKonta()
        {
            // The six dictionary counts add up to 4 + 3 + 2 + 2 + 2 + 3 = 16, the row count
            // checked below for account 2.
            Assert.Equal("Słowniki Apilo zapisane: status 4, platnosc 3, przewoznik 2, konto_przewoznika 2, platforma 2, typ_dokumentu 3", Wynik("13"));
            Assert.Equal(16, _s.Wykonaj("SELECT COUNT(*) FROM dbo.ApiIntegracjeSlowniki WHERE Isl_KontoId = 2"));
            Assert.Equal("DPD - konto główne", _s.Wykonaj("SELECT Isl_Nazwa FROM dbo.ApiIntegracjeSlowniki WHERE Isl_Rodzaj = 'KONTO_PRZEWOZNIKA' AND Isl_Klucz = '12'"));
        }

        [Fact]
        public void ZamowieniaTworzaDokumentyUstawiajaStatusyIZglaszajaBrakKartotekiABezStatusowImportuOdmawiaja()
        {
            // Schema 12 gets no StatusyImport, which the task refuses. Schema 13 imports only
            // status 7, and the service has no orders in it.
            _s.Parametry(12, "Konto=APILO;Zadanie=ZAMOWIENIA");
            _s.Parametry(13, "Konto=APILO;Zadanie=ZAMOWIENIA;StatusyImport=7");

            // Schemas run in the given order. Schema 14 keeps its seeded parameters and reports
            // two lines, an error for AL2600003 and its summary, which makes four results in all.
            var wyniki = _s.Uruchom("12,13,14");

            Assert.Equal(new[]
            {
                (1, "Zadanie ZAMOWIENIA wymaga parametru StatusyImport= (id statusów Apilo do importu - patrz słownik STATUS)."),
                (0, "Brak zamówień do importu w statusach 7"),
                (1, "zamówienie Apilo AL2600003: brak kartoteki towaru: NIEZNANY-999 (Towar spoza kartoteki)"),
                (0, "Zamówienia Apilo: pobrano 3, utworzono 1, przejęto istniejące 0, błędów 1, pominięto 1"),
            }, wyniki.Select(w => (w.Error, w.Resoult)));
            // AL2600001 ends in state 2, linked to the new ERP document 8, with no failed attempt.
            Assert.Equal("2|8|RO/6/2026|0", Zamowienie("AL2600001", "Apz_Stan, Apz_ErpId, Apz_ErpNumer, Apz_LiczbaProb"));
            // ERP header 8 carries the Apilo id as its foreign number and has two item rows.
            Assert.Equal("AL2600001|115.97|2", _s.Wiersze("SELECT TrN_NumerObcy, TrN_RazemBrutto, (SELECT COUNT(*) FROM CDN.TraElem WHERE TrE_TrNId = 8) FROM CDN.TraNag WHERE TrN_TrNID = 8"));
            Assert.Equal("3|1|brak kartoteki towaru: NIEZNANY-999 (Towar spoza kartoteki)", Zamowienie("AL2600003", "Apz_Stan, Apz_LiczbaProb, Apz_OstatniBlad"));
            var apilo = ZamowieniaApilo();
            // In the service AL2600001 moved to status 4 and the failing AL2600003 to 9.
            // AL2600002, the skipped order that already has a tracking row, stays in status 1.
            Assert.Equal((4, 1, 9), (apilo["AL2600001"].Status, apilo["AL2600002"].Status, apilo["AL2600003"].Status));
            // The failed import also adds exactly one note with the error text to the order.
            Assert.Equal("Import do ERP nie powiódł się: brak kartoteki towaru: NIEZNANY-999 (Towar spoza kartoteki)",
                Assert.Single(apilo["AL2600003"].OrderNotes).Comment);
        }

        [Fact]
        public void ZamowieniaPrzejmujaDokumentNiePowielajaGoPoBledzieStatusuIPonawiajaDoMaxProb()
        {
            // StatusOk=1 to status, który zamówienia już mają: Apilo odpowiada updates=0 po utworzeniu dokumentu;
            // StatusBrakKartoteki=0 ma pierwszeństwo przed StatusBlad, więc AL2600003 zostaje w statusie 1 i wraca do importu.
            _s.Parametry(14, "Konto=APILO;Zadanie=ZAMOWIENIA;StatusyImport=1;StatusOk=1;StatusBlad=9;StatusBrakKartoteki=0", "MaxProb=2");
            // Without its ApiloZamowienia row, AL2600002 is imported again. Its ERP document 6
            // already exists, so the run takes that document over instead of creating a second
            // one.
            _s.Wykonaj("DELETE FROM dbo.ApiloZamowienia WHERE Apz_ApiloId = 'AL2600002'");

            // In the first run, setting status 1 on AL2600001 and AL2600002 answers updates=0 and
            // counts as an error. AL2600003 then fails on the unknown product, and these three
            // errors in a row stop the run.
            var pierwsze = _s.Uruchom("14");
            // From the second run on StatusOk is 4, a status the orders do not have yet, so
            // setting it changes them.
            _s.Parametry(14, "Konto=APILO;Zadanie=ZAMOWIENIA;StatusyImport=1;StatusOk=4;StatusBlad=9;StatusBrakKartoteki=0", "MaxProb=2");
            // In the second run AL2600001 and AL2600002 already have ERP documents, so only their
            // status is set. AL2600003 fails a second time and reaches MaxProb=2.
            var drugie = _s.Uruchom("14").Last().Resoult;
            // In the third run only AL2600003 is still in status 1, and it is skipped because its
            // two attempts are used up.
            var trzecie = _s.Uruchom("14").Last().Resoult;

            string BezZmiany(string id) => "zamówienie Apilo " + id + ": Apilo nie zmieniło statusu zamówienia " + id
                + " na 1 (updates=0) - sprawdź id statusu w słowniku STATUS.";
            Assert.Equal(new[] { BezZmiany("AL2600001"), BezZmiany("AL2600002"),
                "zamówienie Apilo AL2600003: brak kartoteki towaru: NIEZNANY-999 (Towar spoza kartoteki)", "Przerwano po 3 błędach z rzędu.",
                "Zamówienia Apilo: pobrano 3, utworzono 1, przejęto istniejące 1, błędów 3, pominięto 0" }, pierwsze.Select(w => w.Resoult));
            Assert.Equal("Zamówienia Apilo: pobrano 3, utworzono 0, przejęto istniejące 0, błędów 1, pominięto 0", drugie);
            Assert.Equal("Zamówienia Apilo: pobrano 1, utworzono 0, przejęto istniejące 0, błędów 0, pominięto 1", trzecie);
            Assert.Equal("2|6|RO/5/2026", Zamowienie("AL2600002", "Apz_Stan, Apz_ErpId, Apz_ErpNumer"));
            // AL2600001 keeps document 8 and the single attempt counted in the first run.
            Assert.Equal("2|8|1", Zamowienie("AL2600001", "Apz_Stan, Apz_ErpId, Apz_LiczbaProb"));
            // One ERP header per foreign number shows that no document was duplicated across the
            // three runs.
            Assert.Equal(1, _s.Wykonaj("SELECT COUNT(*) FROM CDN.TraNag WHERE TrN_NumerObcy = 'AL2600001'"));
            Assert.Equal(1, _s.Wykonaj("SELECT COUNT(*) FROM CDN.TraNag WHERE TrN_NumerObcy = 'AL2600002' AND TrN_TypDokumentu = 308"));
            Assert.Equal("3|2", Zamowienie("AL2600003", "Apz_Stan, Apz_LiczbaProb"));
            var apilo = ZamowieniaApilo()["AL2600003"];
            // After two failed attempts AL2600003 still has status 1 and only a single note.
            Assert.Equal(1, apilo.Status);
            Assert.Single(apilo.OrderNotes);
        }

        [Fact]
        public void StatusyListyTworzaPrzesylkeWApiloRazDlaNumeruZErp()
        {
            // Schema 15 sends the ERP tracking number of the document linked to AL2600002.
            var wynik = Assert.Single(_s.Uruchom("15"));

            Assert.Equal(("Wysłano 1 z 1 (numer listu)", 1), (wynik.Resoult, wynik.NewId));
            using (var klient = Apilo())
            {
                // The service holds exactly one shipment, created with the ERP tracking number and
                // carrier provider 12.
                var przesylka = Assert.Single(klient.GetOrderShipmentsAsync("AL2600002").WaitResult());
                Assert.Equal(("DPD-000000000001", 12), (przesylka.Tracking, przesylka.CarrierProviderId));
                // The local shipment row records source ERP, status 1, and the shipment and media
                // ids returned by the service.
                Assert.Equal("ERP|1|12|" + przesylka.Id + "|" + przesylka.Media, _s.Wiersze(
                    "SELECT Apr_Zrodlo, Apr_Status, Apr_CarrierProviderId, Apr_ApiloShipmentId, Apr_MediaId FROM dbo.ApiloPrzesylki WHERE Apr_Tracking = 'DPD-000000000001'"));
            }
            // Creating the shipment also moved the order to status 7.
            Assert.Equal(7, ZamowieniaApilo()["AL2600002"].Status);
            // The second run finds nothing to send, so each tracking number goes to Apilo only
            // once.
            Assert.Equal("Brak dokumentów do wysłania (numer listu)", Wynik("15"));
        }

        [Fact]
        public void BladWysylkiListuLiczyProbyIKonczySieNaMaxProb()
        {
            // The service does not know carrier 99 and answers HTTP 400. MaxProb=2 caps the
            // attempts.
            _s.Parametry(15, "Konto=APILO;Zadanie=STATUSY_LISTY;Przewoznik=99;MaxProb=2");

            var pierwsze = _s.Uruchom("15");
            // The second run fails the same way and raises the attempt count to 2.
            _s.Uruchom("15");

            Assert.Equal(new[] { (1, "RO/5/2026 (zamówienie Apilo AL2600002): Apilo orders/shipment/create: HTTP 400 - Nieznany carrierProviderId: 99"),
                (0, "Wysłano 0 z 1 (numer listu), błędów 1") }, pierwsze.Select(w => (w.Error, w.Resoult)));
            // After two failures the row is in status 2 with two attempts and the last error text.
            Assert.Equal("2|2|Apilo orders/shipment/create: HTTP 400 - Nieznany carrierProviderId: 99",
                _s.Wiersze("SELECT Apr_Status, Apr_LiczbaProb, Apr_OstatniBlad FROM dbo.ApiloPrzesylki"));
            // With MaxProb reached, the document is no longer picked up.
            Assert.Equal("Brak dokumentów do wysłania (numer listu)", Wynik("15"));
        }

        [Fact]
        public void FakturyWysylajaPdfZErpAPonownieWyslanaJestOdrzucona()
        {
            var wynik = Assert.Single(_s.Uruchom("16"));

            Assert.Equal(("Wysłano 1 z 1 (faktura)", 1), (wynik.Resoult, wynik.NewId));
            // The ApiloDokumenty row for ERP document 7 holds the Apilo order, the number, type 1,
            // state 1, zero attempts and a positive Apilo document id.
            Assert.Equal("AL2600002|FS/2/2026|1|1|0", _s.Wiersze(
                "SELECT Apd_ApiloOrderId, Apd_Numer, Apd_Typ, Apd_Stan, Apd_LiczbaProb FROM dbo.ApiloDokumenty WHERE Apd_KontoId = 2 AND Apd_ErpId = 7 AND Apd_ApiloDocId > 0"));
            // The PDF upload is logged with a file name built from the document number, with
            // slashes turned into underscores.
            Assert.Contains("(plik FS_2_2026.pdf, ", (string)_s.Wykonaj("SELECT Ilg_Request FROM dbo.ApiIntegracjeLog WHERE Ilg_Operacja = 'media' AND Ilg_HttpStatus = 201"));
            // An invoice with a log row is not sent again.
            Assert.Equal("Brak dokumentów do wysłania (faktura)", Wynik("16"));

            // Bez wpisu w dzienniku faktura idzie drugi raz, a Apilo ma już ten dokument przy zamówieniu.
            _s.Wykonaj("DELETE FROM dbo.ApiloDokumenty");
            // The service answers 409 because the order already has a document with this number.
            Assert.Equal("FS/2/2026 (zamówienie Apilo AL2600002): Apilo orders/documents: HTTP 409 - Dokument FS/2/2026 jest już przypisany do zamówienia",
                _s.Uruchom("16")[0].Resoult);
            // The new log row records the conflict as state 2 with one attempt.
            Assert.Equal("2|1", _s.Wiersze("SELECT Apd_Stan, Apd_LiczbaProb FROM dbo.ApiloDokumenty WHERE Apd_ErpId = 7"));
        }

        [Fact]
        public void PrzesylkiZapisujaNumerZApiloWZamowieniuIDokumencieErpINieOdsylajaGo()
        {
            // Schema 14 imports the orders first, so schema 17 has linked orders to check. Last
            // picks the schema 17 summary.
            Assert.Equal("Przesyłki Apilo: sprawdzono zamówień 2, nowych/zmienionych numerów 1", _s.Uruchom("14,17").Last().Resoult);

            // The tracking number from Apilo is stored both in the order row and in the linked ERP
            // header.
            Assert.Equal("620000000000000000000001", Zamowienie("AL2600001", "Apz_NrListu"));
            Assert.Equal("620000000000000000000001", _s.Wykonaj("SELECT TrN_NrListu FROM CDN.TraNag WHERE TrN_NumerObcy = 'AL2600001'"));
            // The shipment row that came from Apilo records source APILO, shipment id 1 and
            // carrier 11.
            Assert.Equal("1|11", _s.Wiersze("SELECT Apr_ApiloShipmentId, Apr_CarrierProviderId FROM dbo.ApiloPrzesylki WHERE Apr_Zrodlo = 'APILO'"));
            // A second check finds no new or changed number.
            Assert.Equal("Przesyłki Apilo: sprawdzono zamówień 1, nowych/zmienionych numerów 0", Wynik("17"));
            // Numer, który przyszedł z Apilo, nie wraca do Apilo jako list z ERP.
            Assert.Equal("Wysłano 1 z 1 (numer listu)", Wynik("15"));
            // The one line sent by schema 15 is AL2600002's own ERP number.
            Assert.Equal("AL2600002", _s.Wykonaj("SELECT Apr_ApiloOrderId FROM dbo.ApiloPrzesylki WHERE Apr_Zrodlo = 'ERP'"));
        }

        [Fact]
        public void RouterOdpowiadaNaBrakINieznaneZadanieKontoBezAdresuLubDanychAplikacjiBladApiITransportu()
        {
            // Schema 13 lacks Zadanie= and schema 14 names a task that does not exist. Both are
            // refused before any call to Apilo.
            _s.Parametry(13, "Konto=APILO");
            _s.Parametry(14, "Konto=APILO;Zadanie=NIEMA");
            var wyniki = _s.Uruchom("13,14").ToList();
            // The updates accumulate, each keeping the earlier ones, and schema 12 runs after
            // each. In the last step the base URL still points at the unreachable port, yet the
            // missing secret is reported instead of a connection error.
            foreach (var zmiana in new[] { "Ikn_BaseUrl = ' '", "Ikn_BaseUrl = '" + _s.AdresSerwisow + "/apilo/brak/'", "Ikn_BaseUrl = 'http://127.0.0.1:1/apilo/rest/'", "Ikn_ClientSecret = NULL" })
            {
                _s.Wykonaj("UPDATE dbo.ApiIntegracjeKonta SET " + zmiana + " WHERE Ikn_Id = 2");
                wyniki.AddRange(_s.Uruchom("12"));
            }

            const string dostepne = "Dostępne: PING, SLOWNIKI, ZAMOWIENIA, STATUSY_LISTY, FAKTURY, PRZESYLKI.";
            Assert.Equal(new[]
            {
                "Brak parametru Zadanie= w Isc_Parm schematu. " + dostepne,
                "Nieznane zadanie Apilo 'NIEMA'. " + dostepne,
                "Konto 'APILO' nie ma adresu instancji Apilo (Ikn_BaseUrl, np. https://firma.apilo.com/rest/).",
                "Apilo auth/token: HTTP 404",
                "auth/token: Connection refused (127.0.0.1:1)",
                "Konto 'APILO' nie ma danych aplikacji Apilo (Ikn_ClientId / Ikn_ClientSecret).",
            }, wyniki.Select(w => w.Resoult));
            Assert.All(wyniki, w => Assert.Equal(1, w.Error));
            // Only two HTTP log rows exist: 404 from the wrong path, and an empty status for the
            // refused connection. The blank URL and the missing secret wrote none.
            Assert.Equal("auth/token|404,auth/token|", _s.Wiersze("SELECT Ilg_Operacja, Ilg_HttpStatus FROM dbo.ApiIntegracjeLog WHERE Ilg_Operacja <> 'SCHEMAT' ORDER BY Ilg_Id"));
        }

        [Fact]
        public void RepozytoriumNieRuszaZamowienPrzetworzonychAPonowioneZastepujeILiczyProby()
        {
            var repo = new ApiloRepo(Polaczenie);
            // Builds order AL9 with the given external id and one item per given id, each with
            // quantity 1.
            ApiloOrder Zam(string ext, params int[] pozycje) => new ApiloOrder
            {
                Id = "AL9", IdExternal = ext, Status = 1, OrderItems = pozycje.Select(p => new ApiloOrderItem { Id = p, Quantity = 1 }).ToList()
            };

            // The first save creates the row. Setting state 3 with an error marks it as failed.
            var nowe = repo.Zapisz(2, Zam("A", 1, 2));
            repo.UstawStan(nowe.Id, 3, blad: "błąd 1");
            // Saving the failed order again keeps its row id and state 3 but replaces its data
            // with the new external id and items.
            var ponowione = repo.Zapisz(2, Zam("B", 3));
            // Links the order to ERP document 55 with type 308, then records an error while
            // keeping state 1.
            repo.UstawStan(nowe.Id, 1, 55, 308, "RO/9/2026");
            repo.UstawStan(nowe.Id, 1, blad: "status nieustawiony");
            // This save of an order that already has an ERP document leaves the stored row as it
            // was.
            var utworzone = repo.Zapisz(2, Zam("C", 4, 5, 6));

            Assert.Equal((nowe.Id, 3, 1), (ponowione.Id, ponowione.Stan, ponowione.LiczbaProb));
            // The order linked to ERP keeps state 1 and ErpId 55, and now shows two attempts.
            Assert.Equal((1, 2, 55), (utworzone.Stan, utworzone.LiczbaProb, utworzone.ErpId));
            // The row still holds external id B and one item with Apilo item id 3, not items 4, 5
            // and 6 from the last save.
            Assert.Equal("B|RO/9/2026|status nieustawiony|1|3", Zamowienie("AL9",
                "Apz_IdExternal, Apz_ErpNumer, Apz_OstatniBlad, (SELECT COUNT(*) FROM dbo.ApiloPozycje WHERE App_ZamId = Apz_Id), (SELECT MIN(App_ApiloItemId) FROM dbo.ApiloPozycje WHERE App_ZamId = Apz_Id)"));
            // Lookup is per account, so account 3 does not find AL9.
            Assert.Null(repo.Znajdz(3, "AL9"));

            var przesylka = new ApiloShipment { Id = 70, Tracking = "T1" };
            // The first save of a tracking number reports a change, the same number again does
            // not, and a new number for the same shipment does.
            Assert.Equal(new[] { true, false, true }, new[] { "T1", "T1", "T2" }.Select(t =>
            {
                przesylka.Tracking = t;
                return repo.ZapiszPrzesylkeZApilo(2, nowe.Id, "AL9", przesylka);
            }));
            // The three saves share a single row for shipment id 70.
            Assert.Equal(1, _s.Wykonaj("SELECT COUNT(*) FROM dbo.ApiloPrzesylki WHERE Apr_ApiloShipmentId = 70"));
        }
    }

    /// <summary>ApiloMapper: zamówienie Apilo na wspólny model zamówienia.</summary>
    public class ApiloMapperTests
    {
        /// <summary>
        /// Payment types 2 and 5 count as cash on delivery. Service items become the DOSTAWA line,
        /// and transport VAT is 8.
        /// </summary>
        private static readonly SchematKonfig Parametry = SchematKonfig.ZeSchematu(new[] { "PlatnosciPobranie=2+5;UslugaTransport=DOSTAWA;VatTransport=8" });

        /// <summary>
        /// Builds an address with a padded street and a lower-case country. The phone is set only
        /// when an email is given.
        /// </summary>
        private static ApiloAddress Adres(string nazwa, string email = null, string nip = null) => new ApiloAddress
        {
            Name = nazwa, CompanyTaxNumber = nip, StreetName = " Długa ", StreetNumber = "5", City = "Warszawa", Country = "de", Email = email, Phone = email == null ? null : "600"
        };

        [Fact]
        public void MapperBierzeAdresyZKlientaNabywceZNipuUslugeJakoTransportIUwagi()
        {
            var o = new ApiloOrder
            {
                Id = "AL1", IdExternal = " SKLEP-1 ", CustomerLogin = "jan", PaymentType = 5, OriginalCurrency = " eur ", IsInvoice = true,
                AddressCustomer = Adres("Klient", "k@example.com"), AddressDelivery = Adres("Odbiorca"), AddressInvoice = Adres("Firma", nip: "PL 525-000-00-00"),
                OrderItems = new List<ApiloOrderItem>
                {
                    new ApiloOrderItem { Id = 1, Type = 1, Sku = " TWR-001 ", Quantity = 2, OriginalPriceWithTax = 10m, Tax = "23%" },
                    new ApiloOrderItem { Id = 2, Type = 2, Sku = "x", Quantity = 2, OriginalPriceWithTax = 7.5m, Tax = "brak" },
                    new ApiloOrderItem { Id = 3, Type = 1, Sku = "TWR-002", Quantity = 1, Tax = "5,5" },
                },
                OrderNotes = new List<ApiloOrderNote> { new ApiloOrderNote { Type = 1, Comment = "szybko" }, new ApiloOrderNote { Type = 2, Comment = "wewnętrzna" } },
            };

            var z = ApiloMapper.Mapuj(o, Parametry);

            // Currency " eur " is trimmed and upper-cased. Payment type 5 is in 2+5, so Pobranie
            // is true. The remarks take only the type 1 note and skip the type 2 note.
            Assert.Equal(("EUR", true, "5", "Zam. zewn.: SKLEP-1 | Login: jan | Klient: szybko"), (z.Waluta, z.Pobranie, z.FormaPlatnosci, z.Uwagi));
            // Delivery uses the delivery name, the street trimmed and joined with the number, the
            // country upper-cased, and the email and phone from the customer address.
            Assert.Equal(("Odbiorca", "Długa 5", "DE", "k@example.com", "600"), (z.Dostawa.Nazwa, z.Dostawa.Ulica, z.Dostawa.KrajKod, z.Dostawa.Email, z.Dostawa.Telefon));
            Assert.Same(z.Faktura, z.Nabywca);
            // The invoice address has a tax number, so it is also the buyer. "PL 525-000-00-00"
            // keeps only its digits, 5250000000.
            Assert.Equal(("5250000000", "k@example.com"), (z.Nabywca.Nip, z.Nabywca.Email));
            // Tax "23%" gives 23 and "5,5" gives 5.5. The type 2 item becomes the DOSTAWA service
            // line with VAT 8 from the parameters, although its tax is "brak".
            Assert.Equal(new[] { ("TWR-001", 23m, false), ("DOSTAWA", 8m, true), ("TWR-002", 5.5m, false) }, z.Pozycje.Select(p => (p.Kod, p.StawkaVat, p.Usluga)));
            // The delivery cost is the service line total, 2 × 7.5 = 15.
            Assert.Equal(15m, z.KosztDostawy);
        }

        [Fact]
        public void BezNipuNabywcaJestOdbiorcaABezAdresuDostawyAdresKlienta()
        {
            var o = new ApiloOrder { Id = "AL2", PaymentType = 1, IsInvoice = true, AddressCustomer = Adres("Klient", "k@example.com"), AddressInvoice = Adres("Osoba") };

            var z = ApiloMapper.Mapuj(o, Parametry);

            // With no currency the result is PLN, payment type 1 is not in 2+5, and with no notes,
            // login or external id the remarks are empty.
            Assert.Equal(("PLN", false, ""), (z.Waluta, z.Pobranie, z.Uwagi));
            // With no delivery address, the customer address is used for delivery.
            Assert.Equal(("Klient", "k@example.com"), (z.Dostawa.Nazwa, z.Dostawa.Email));
            Assert.Equal("Osoba", z.Faktura.Nazwa);
            // The invoice address has no tax number, so the buyer is the delivery address.
            Assert.Same(z.Dostawa, z.Nabywca);
            // No items give an empty item list, with no service line.
            Assert.Empty(z.Pozycje);
        }
    }
}
