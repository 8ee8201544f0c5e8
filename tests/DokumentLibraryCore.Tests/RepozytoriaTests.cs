/*
 * Checks the integration repositories against a fresh database on every test. Because xUnit builds
 * the class once per test, each test gets its own Srodowisko from the field initializer and loses
 * it in Dispose. Each test writes through a repository bound to the engine's Erp.conn and then
 * reads the resulting rows back with raw SQL through Wykonaj, Liczba or Wiersze. The collection
 * attribute makes these tests run one at a time alongside the other engine tests, which share
 * static state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DokumentLibraryCore.Integracje;
using DokumentLibraryCore.Integracje.Baselinker;
using IntegrationClients.Baselinker;
using IntegrationClients.Http;
using Microsoft.Data.SqlClient;
using Xunit;

namespace DokumentLibraryCore.Tests
{
    /// <summary>
    /// Reguły repozytoriów integracji (upserty, ponowienia, wstawienia idempotentne, kursory) na połączeniu silnika
    /// (Erp.conn), tak jak tworzą je zadania, na danych startowych.
    /// </summary>
    [Collection(Srodowisko.Kolekcja)]
    public class RepozytoriaTests : IDisposable
    {
        private readonly Srodowisko _s = new Srodowisko();

        public void Dispose() => _s.Dispose();

        /// <summary>
        /// ExecuteScalar returns null when the query yields no rows, and Convert.ToInt32 turns that
        /// null into 0, so a missing row reads as 0 here.
        /// </summary>
        private int Liczba(string sql) => Convert.ToInt32(_s.Wykonaj(sql));

        [Fact]
        public void KontoCzytanePoNazwieIIdTokenyZapisywaneAKursorPerKluczZachowujeInne()
        {
            var repo = KontoRepo.ZErp();

            // The name is given padded with spaces and still resolves to account 1, whose system
            // is BASELINKER, so the lookup must trim the name before matching.
            var bl = repo.Pobierz(" BL ");
            Assert.Equal((1, "BASELINKER", true), (bl.Id, bl.System, bl.Aktywne));
            Assert.Equal("APILO-KOD-1", repo.Pobierz(2).Tokeny.AuthCode);

            var wazny = new DateTime(2026, 12, 10, 8, 30, 0, DateTimeKind.Utc);
            // The saved set carries no AuthCode, so the assertion below shows that saving replaces
            // the whole token set: the seeded auth code comes back as null.
            repo.ZapiszTokeny(2, new TokenSet { AccessToken = "at-1", AccessExpiresUtc = wazny, RefreshToken = "rt-1" });
            var tokeny = repo.PobierzTokeny(2);
            Assert.Equal(("at-1", "rt-1", (string)null, (DateTime?)wazny), (tokeny.AccessToken, tokeny.RefreshToken, tokeny.AuthCode, tokeny.AccessExpiresUtc));
            Assert.Equal(DateTimeKind.Utc, tokeny.AccessExpiresUtc.Value.Kind);
            // Saving tokens for an account id that does not exist throws instead of quietly
            // updating zero rows.
            var ex = Assert.Throws<InvalidOperationException>(() => repo.ZapiszTokeny(99, new TokenSet()));
            Assert.Equal("Konto integracji o id 99 nie istnieje - nie zapisano tokenów.", ex.Message);

            // The cursor column is made truncated, invalid JSON. Reading it must return null
            // rather than throw, and the first UstawKursor must rebuild the object.
            _s.Wykonaj("UPDATE dbo.ApiIntegracjeKonta SET Ikn_Kursory = '{\"journal_last_log_id\":' WHERE Ikn_Id = 1");
            Assert.Null(repo.PobierzKursor(1, BaselinkerZadania.KursorDziennika));
            repo.UstawKursor(1, BaselinkerZadania.KursorDziennika, "120");
            repo.UstawKursor(1, "zmiany_od", "2026-12-01T10:00:00");
            // Setting journal_last_log_id a second time overwrites only that key. In the stored
            // JSON the key keeps its first position, the value is stored as a string, and
            // zmiany_od is kept.
            repo.UstawKursor(1, BaselinkerZadania.KursorDziennika, "135");
            Assert.Equal("135", repo.PobierzKursor(1, BaselinkerZadania.KursorDziennika));
            Assert.Equal("2026-12-01T10:00:00", repo.PobierzKursor(1, "zmiany_od"));
            Assert.Equal("{\"journal_last_log_id\":\"135\",\"zmiany_od\":\"2026-12-01T10:00:00\"}",
                _s.Wykonaj("SELECT Ikn_Kursory FROM dbo.ApiIntegracjeKonta WHERE Ikn_Id = 1"));
            // Cursors belong to one account, so account 2 sees none of account 1's keys.
            Assert.Null(repo.PobierzKursor(2, BaselinkerZadania.KursorDziennika));
            Assert.Throws<InvalidOperationException>(() => repo.UstawKursor(99, "k", "1"));
        }

        [Fact]
        public void SlownikZastepujeTylkoSwojRodzajIKontoBezDuplikatowKluczaZKluczemDo50Znakow()
        {
            // Seeds rows that Zastap must not touch: account 1 with another kind, and account 2
            // with the same kind and key. The stale account 1 STATUS row '99' must go.
            _s.Wykonaj("INSERT INTO dbo.ApiIntegracjeSlowniki (Isl_KontoId, Isl_Rodzaj, Isl_Klucz, Isl_Nazwa) VALUES "
                       + "(1, 'STATUS', '99', 'stary'), (1, 'ZRODLO', 'shop:1', 'Sklep'), (2, 'STATUS', '99', 'Apilo')");
            var dlugi = new string('k', 60);

            // Five entries go in. "AB" repeats "ab" ignoring case and is dropped, and the empty
            // key is skipped, so 5 - 2 = 3 rows are written. The 60-character key is cut to 50
            // characters and the 250-character name to 200.
            int zapisano = new SlownikRepo(() => Erp.conn, false).Zastap(1, "STATUS", new[]
            {
                new PozycjaSlownika { Klucz = "12", Nazwa = "Nowe" },
                new PozycjaSlownika { Klucz = "ab", Nazwa = "pierwszy" },
                new PozycjaSlownika { Klucz = "AB", Nazwa = "duplikat" },
                new PozycjaSlownika { Klucz = "", Nazwa = "bez klucza" },
                new PozycjaSlownika { Klucz = dlugi, Nazwa = new string('n', 250), Dane = "{}" }
            });

            Assert.Equal(3, zapisano);
            const string status = "SELECT COUNT(*) FROM dbo.ApiIntegracjeSlowniki WHERE Isl_KontoId = 1 AND Isl_Rodzaj = 'STATUS'";
            Assert.Equal(3, Liczba(status));
            Assert.Equal(0, Liczba(status + " AND Isl_Klucz = '99'"));
            Assert.Equal(1, Liczba(status + " AND Isl_Klucz = '" + dlugi.Substring(0, 50) + "' AND LEN(Isl_Nazwa) = 200 AND Isl_Dane = '{}'"));
            // Among duplicate keys the first entry wins, so 'ab' keeps the name "pierwszy".
            Assert.Equal("pierwszy", _s.Wykonaj("SELECT Isl_Nazwa FROM dbo.ApiIntegracjeSlowniki WHERE Isl_KontoId = 1 AND Isl_Klucz = 'ab'"));
            Assert.Equal(2, Liczba("SELECT COUNT(*) FROM dbo.ApiIntegracjeSlowniki WHERE Isl_Nazwa IN ('Sklep', 'Apilo')"));
        }

        [Fact]
        public void ZdarzeniaBaselinkeraWstawianeRazPerKonto()
        {
            var repo = new BaselinkerRepo(() => Erp.conn, false);
            // Builds a journal entry whose order id is 6000 plus the log id, so each log maps to
            // its own order.
            BlJournalEntry Z(long log, int typ) => new BlJournalEntry { LogId = log, LogType = typ, OrderId = 6000 + log, Date = 1796900000 };
            // Log 20 already exists with no account.
            _s.Wykonaj("INSERT INTO dbo.blJurnalList (log_id, log_type, order_id, KontoId) VALUES (20, 1, 6020, NULL)");

            Assert.Equal(2, repo.ZapiszZdarzenia(1, new[] { Z(10, 1), Z(11, 18) }));
            // Log 11 is already stored for account 1, and log 20, whose account is NULL, also
            // counts as already present. Only log 12 is new, hence 1.
            Assert.Equal(1, repo.ZapiszZdarzenia(1, new[] { Z(11, 18), Z(12, 1), Z(20, 1) }));
            // The same log 10 is inserted again for account 4, because uniqueness is per account.
            Assert.Equal(1, repo.ZapiszZdarzenia(4, new[] { Z(10, 1) }));
            // 1 seeded row + 2 + 1 + 1 = 5 rows.
            Assert.Equal(5, Liczba("SELECT COUNT(*) FROM dbo.blJurnalList"));
        }

        [Fact]
        public void KolejkaWysylkiPomijaWyslaneIPominietePonawiaBledyDoLimituAZmienionaWartoscWraca()
        {
            var repo = new BaselinkerRepo(() => Erp.conn, false);
            // Giving document 5 a tracking number puts it in the LIST queue next to document 3.
            _s.Wykonaj("UPDATE CDN.TraNag SET TrN_NrListu = 'DPD-5' WHERE TrN_TrNID = 5");
            // The last argument acts as the attempt limit in this test. With 2, a document drops
            // out after its second recorded error.
            List<int> Kolejka() => repo.PobierzDoWyslania(1, "LIST", 10, 2).Select(d => d.ErpId).ToList();
            int Proby(int erpId) => Liczba("SELECT Bex_LiczbaProb FROM dbo.BlEksporty WHERE Bex_Rodzaj = 'LIST' AND Bex_ErpId = " + erpId);

            // For account 1 the queue starts as documents 3 and 5, in that order, as the account 4
            // check below also shows.
            var lista = repo.PobierzDoWyslania(1, "LIST", 10, 2);
            var d3 = lista[0];

            // A success with a remote id removes document 3 from the queue, while the first error
            // on document 5 leaves it queued.
            repo.ZapiszWysylke(1, "LIST", d3, "pkg-1", null);
            repo.ZapiszWysylke(1, "LIST", lista[1], null, "limit zapytań");
            Assert.Equal(new[] { 5 }, Kolejka());
            // Export state is kept per account, so account 4 still sees both documents.
            Assert.Equal(new[] { 3, 5 }, repo.PobierzDoWyslania(4, "LIST", 10, 2).Select(d => d.ErpId));
            // The second error reaches the limit of 2. Document 5 leaves the queue with 2 attempts
            // and the last error text stored.
            repo.ZapiszWysylke(1, "LIST", lista[1], null, "limit zapytań");
            Assert.Empty(Kolejka());
            Assert.Equal((2, "limit zapytań"), (Proby(5), (string)_s.Wykonaj("SELECT Bex_Blad FROM dbo.BlEksporty WHERE Bex_ErpId = 5")));

            // Changing the tracking value brings document 5 back even though its attempts were
            // used up.
            _s.Wykonaj("UPDATE CDN.TraNag SET TrN_NrListu = 'DPD-6' WHERE TrN_TrNID = 5");
            var zmieniony = Assert.Single(repo.PobierzDoWyslania(1, "LIST", 10, 2));
            Assert.Equal("DPD-6", zmieniony.Wartosc);
            // An error on the changed value restarts the attempt count at 1 instead of adding to
            // 2.
            repo.ZapiszWysylke(1, "LIST", zmieniony, null, "błąd kuriera");
            Assert.Equal(1, Proby(5));
            // A success sets Bex_Stan to 1 and keeps the attempt count.
            repo.ZapiszWysylke(1, "LIST", zmieniony, "pkg-2", null);
            Assert.Equal((1, 1), (Liczba("SELECT Bex_Stan FROM dbo.BlEksporty WHERE Bex_ErpId = 5"), Proby(5)));
            // A call with neither a remote id nor an error keeps the earlier remote id pkg-1.
            repo.ZapiszWysylke(1, "LIST", d3, null, null);
            Assert.Equal("pkg-1", _s.Wykonaj("SELECT Bex_BlObiektId FROM dbo.BlEksporty WHERE Bex_ErpId = 3"));

            // Rebuilds the table so that only document 3 has a row, in state 3, and document 5 has
            // none. The queue then holds just 5.
            _s.Wykonaj("DELETE FROM dbo.BlEksporty WHERE Bex_Rodzaj = 'LIST'; "
                       + "INSERT INTO dbo.BlEksporty (Bex_KontoId, Bex_Rodzaj, Bex_ErpId, Bex_Wartosc, Bex_Stan) VALUES (1, 'LIST', 3, 'START', 3)");
            Assert.Equal(new[] { 5 }, Kolejka());
        }

        [Fact]
        public void PaczkaZapisywanaRazZeZnacznikiemZmianyNumeruIZdejmujeListZKolejki()
        {
            var repo = new BaselinkerRepo(() => Erp.conn, false);
            var paczka = new BlPackage { PackageId = 701, CourierPackageNr = "INPOST-0000000003", CourierCode = "inpost", TrackingStatus = 1 };

            // The first save of the package reports true, and an identical second save reports
            // false because nothing changed.
            Assert.True(repo.ZapiszPaczke(1, 5003, 1, paczka));
            Assert.False(repo.ZapiszPaczke(1, 5003, 1, paczka));
            // A stored package takes its shipment out of the LIST queue for account 1, even with
            // an attempt limit of 3.
            Assert.Empty(repo.PobierzDoWyslania(1, "LIST", 10, 3));
            paczka.CourierPackageNr = "INPOST-0000000004";
            paczka.TrackingStatus = 5;
            // A changed number and status update the same row (the count stays 1) and report true.
            Assert.True(repo.ZapiszPaczke(1, 5003, 1, paczka));
            Assert.Equal(1, Liczba("SELECT COUNT(*) FROM dbo.blPackages"));
            Assert.Equal(5, Liczba("SELECT tracking_status FROM dbo.blPackages WHERE package_id = 701 AND KontoId = 1 AND OrderDbId = 1"));
        }

        /// <summary>
        /// Builds an order with one line per SKU, line ids starting at 1 and quantity 2 each,
        /// WantInvoice "1" and a delivery price of 15.99.
        /// </summary>
        private static BlOrder Zamowienie(long id, string odbiorca, params string[] sku) => new BlOrder
        {
            OrderId = id, OrderStatusId = 12, Currency = "PLN", DeliveryFullname = odbiorca, WantInvoice = "1", DeliveryPrice = 15.99m,
            Products = sku.Select((s, i) => new BlOrderProduct { OrderProductId = i + 1, Sku = s, Name = "Towar " + s, Quantity = 2, PriceBrutto = 29.99m }).ToList()
        };

        [Fact]
        public void ZamowienieBlNoweWstawianeStan0NadpisywanyZPozycjamiAPrzetworzoneNietkniete()
        {
            var repo = new BlOrdersRepo(() => Erp.conn, false);
            int Pozycje(int id) => Liczba("SELECT COUNT(*) FROM dbo.blOrdersProducts WHERE OrderId = " + id);

            // A new order is stored in state 0 with no ERP id, its two lines and a timestamp.
            var nowe = repo.Zapisz(1, Zamowienie(6001, "Jan Nowy", "TWR-001", "TWR-002"));
            Assert.Equal((6001L, (byte)0, 0), (nowe.OrderId, nowe.Stan, nowe.ErpId));
            Assert.Equal(2, Pozycje(nowe.Id));
            Assert.Equal(15.99m, _s.Wykonaj("SELECT delivery_price FROM dbo.blOrders WHERE Id = " + nowe.Id));
            Assert.Equal(1, Liczba("SELECT COUNT(*) FROM dbo.blOrders WHERE order_id = 6001 AND KontoId = 1 AND Stan = 0 AND TS IS NOT NULL"));

            // Saving the same order id for the same account returns the same row. Its fields are
            // overwritten and its lines replaced: 2 become 1.
            Assert.Equal(nowe.Id, repo.Zapisz(1, Zamowienie(6001, "Jan Poprawiony", "TWR-003")).Id);
            Assert.Equal(1, Pozycje(nowe.Id));
            Assert.Equal("Jan Poprawiony", _s.Wykonaj("SELECT delivery_fullname FROM dbo.blOrders WHERE Id = " + nowe.Id));

            // Marking the row processed records ERP id 8, and the attempt count read back is 0.
            repo.UstawStan(nowe.Id, BlOrdersRepo.StanPrzetworzony, erpId: 8, erpTyp: 308);
            var przetworzone = repo.Znajdz(1, 6001);
            Assert.Equal((BlOrdersRepo.StanPrzetworzony, 0, 8), (przetworzone.Stan, przetworzone.LiczbaProb, przetworzone.ErpId));
            // Once processed, a save returns the stored state and ERP id and leaves the name and
            // lines unchanged.
            var ponowne = repo.Zapisz(1, Zamowienie(6001, "Jan Czwarty", "TWR-002"));
            Assert.Equal((BlOrdersRepo.StanPrzetworzony, 8), (ponowne.Stan, ponowne.ErpId));
            Assert.Equal(1, Pozycje(nowe.Id));
            Assert.Equal("Jan Poprawiony", _s.Wykonaj("SELECT delivery_fullname FROM dbo.blOrders WHERE Id = " + nowe.Id));

            // Orders 5004 and 5003 take their invoice flag from the seed data, and 6001 takes it
            // from WantInvoice "1". The unknown order 9999 gives null.
            Assert.Equal(new bool?[] { true, false, true, null }, new[] { 5004L, 5003, 6001, 9999 }.Select(o => repo.ChceFakture(1, o)));
        }

        [Fact]
        public void KatalogDezaktywujeZniknieteUpsertujeWierszeICenyIZwracaIdABladZnikaPoWysylce()
        {
            var repo = new BlKatalogRepo(() => Erp.conn, false);
            // Every row maps to the same ERP item and carries a stock of 5 under "bl_1". Prices
            // default to empty.
            BlKatalogWiersz W(long blId, string nazwa, Dictionary<long, decimal> ceny = null) => new BlKatalogWiersz
            {
                BlId = blId, Sku = "TWR-" + blId, Nazwa = nazwa, ErpId = 1, ErpKod = "TWR-001", Dopasowanie = "SKU",
                StanyBl = new Dictionary<string, decimal> { ["bl_1"] = 5 }, CenyBl = ceny ?? new Dictionary<long, decimal>()
            };
            var inny = new[] { W(101, "inny magazyn BL") };
            // The second argument scopes the catalog. Rows saved under 2 are unaffected by later
            // saves under 1.
            repo.ZapiszKatalog(1, 2, inny);
            var pierwszy = new[] { W(101, "Kubek", new Dictionary<long, decimal> { [105] = 29.99m }), W(102, "Koszulka") };
            repo.ZapiszKatalog(1, 1, pierwszy);
            // Saving fills in Id on the passed rows. BlId 101 under scope 2 and under scope 1 gets
            // separate rows, giving 3 distinct ids.
            Assert.Equal(3, pierwszy.Concat(inny).Select(w => w.Id).Where(id => id > 0).Distinct().Count());

            var drugi = new[] { W(101, "Kubek 300 ml", new Dictionary<long, decimal> { [105] = 31m, [106] = 20m }) };
            // The second save for scope 1 reuses the row of BlId 101 and updates its name. BlId
            // 102 is absent from it and is deactivated below.
            repo.ZapiszKatalog(1, 1, drugi);
            int id = drugi[0].Id;
            Assert.Equal(pierwszy[0].Id, id);
            Assert.Equal("Kubek 300 ml|1", _s.Wykonaj($"SELECT CONCAT(Blk_Nazwa, '|', Blk_Aktywny) FROM dbo.BlKatalog WHERE Blk_Id = {id}"));
            Assert.Equal("{\"bl_1\":5.0}", _s.Wykonaj($"SELECT Blk_StanyBl FROM dbo.BlKatalog WHERE Blk_Id = {id}"));
            Assert.Equal(0, Liczba($"SELECT Blk_Aktywny FROM dbo.BlKatalog WHERE Blk_Id = {pierwszy[1].Id}"));
            Assert.Equal(1, Liczba($"SELECT Blk_Aktywny FROM dbo.BlKatalog WHERE Blk_Id = {inny[0].Id}"));
            // Group 105 goes from 29.99 to 31 and group 106 is added at 20, so the sum is 31 + 20
            // = 51.
            Assert.Equal(51m, _s.Wykonaj($"SELECT SUM(Bkc_CenaBl) FROM dbo.BlKatalogCeny WHERE Bkc_BlkId = {id}"));

            string Blad() => _s.Wykonaj($"SELECT Blk_Blad FROM dbo.BlKatalog WHERE Blk_Id = {id}") as string;
            repo.ZapiszBlad(new[] { (id, "nieznany produkt") });
            Assert.Equal("nieznany produkt", Blad());
            // Recording sent stock clears the stored error and stamps the time.
            repo.ZapiszStanWyslany(new[] { (id, 7) });
            Assert.Null(Blad());
            Assert.Equal(7, Liczba($"SELECT Blk_StanWyslany FROM dbo.BlKatalog WHERE Blk_Id = {id} AND Blk_StanWyslanyTS IS NOT NULL"));
            repo.ZapiszBlad(new[] { (id, "cena odrzucona") });
            // Recording sent prices also clears the error.
            repo.ZapiszCenyWyslane(new[] { (id, 105L, 31m) });
            Assert.Null(Blad());
            // Group 105's ERP price is written next to its existing BL and sent prices, and group
            // 107 gets a new row. Zip pairs each column with a group: 31, 31, 30.5 and 12.
            repo.ZapiszCenyErp(new[] { (id, 105L, 30.5m), (id, 107L, 12m) });
            Assert.Equal(new object[] { 31m, 31m, 30.5m, 12m }, new[] { "CenaBl", "CenaWyslana", "CenaErp", "CenaErp" }.Zip(new[] { 105, 105, 105, 107 },
                (kolumna, grupa) => _s.Wykonaj($"SELECT Bkc_{kolumna} FROM dbo.BlKatalogCeny WHERE Bkc_BlkId = {id} AND Bkc_GrupaId = {grupa}")));
        }

        [Fact]
        public void DziennikIntegracjiPrzycinaPolaABladZapisuLiczyNiePrzerywajacZadania()
        {
            // The log gets its own connection factory. The object id of 60 characters is longer
            // than the column allows.
            var log = new IntegracjaLog(() => new SqlConnection(_s.Sql.ConnectionString()), "BASELINKER", 1, 1) { ObiektId = new string('o', 60) };
            // The lengths must come back as 60 of 70 for the operation, 50 of 60 for the object id
            // and 8000 of 9000 for the request.
            log.Zapisz(new string('x', 70), request: new string('r', 9000));
            Assert.Equal("60|50|8000", _s.Wiersze("SELECT LEN(Ilg_Operacja), LEN(Ilg_ObiektId), LEN(Ilg_Request) FROM dbo.ApiIntegracjeLog"));

            // Makes every log write fail, as if the log database were unreachable.
            Func<SqlConnection> bezBazy = () => throw new InvalidOperationException("brak bazy logu");
            var nieudany = new IntegracjaLog(bezBazy, "BASELINKER");
            // Zapisz does not throw. It counts the failure and keeps the exception.
            nieudany.Zapisz("PING");
            Assert.Equal((1, "brak bazy logu"), (nieudany.BledyZapisu, nieudany.OstatniBladZapisu.Message));
            // The static hook makes the task's own log fail. The finally block resets it so the
            // failing factory does not leak into later tests.
            IntegracjaKontekst.PolaczenieLoguDlaTestow = bezBazy;
            try
            {
                Assert.Equal("Połączenie z Baselinker OK: 6 statusów zamówień", Assert.Single(_s.Uruchom("1")).Resoult);
            }
            finally
            {
                IntegracjaKontekst.PolaczenieLoguDlaTestow = null;
            }
            // Only the first test row exists, so the failed writes added nothing.
            Assert.Equal(1, Liczba("SELECT COUNT(*) FROM dbo.ApiIntegracjeLog"));
        }
    }
}
