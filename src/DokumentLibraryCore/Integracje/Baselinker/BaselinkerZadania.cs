/*
 * Runs the engine's Baselinker integration tasks for one account: replacing stored dictionaries
 * (order statuses, sources, couriers, price groups), pulling the event journal from a saved
 * cursor, and pushing ERP shipment numbers and invoices onto Baselinker orders. Each public task
 * reads its settings from k.Parametry, calls the client synchronously through WaitResult, writes
 * through repositories, and reports through k.Wynik. Both document tasks share WyslijDokumenty,
 * which walks the queue of unsent documents, can skip some, records every outcome and stops after
 * MaxBledowZRzedu failures in a row. Two test hooks can replace the SQL connection and the PDF
 * source.
 */
using System.Collections.Generic;
using System.Data;
using System.Linq;
using IntegrationClients.Baselinker;
using IntegrationClients.Http;
using Microsoft.Data.SqlClient;

namespace DokumentLibraryCore.Integracje.Baselinker
{
    /// <summary>
    /// Zadania integracji silnika z Baselinkerem. Każde ma postać
    /// <c>public static int &lt;Nazwa&gt;(IntegracjaKontekst k, BaselinkerClient klient)</c>.
    ///
    /// Wysyłka dokumentów ERP (numery listów, faktury) idzie przez wspólną pętlę po
    /// kolejce dokumentów niewysłanych, z zapisem wyniku każdej wysyłki.
    /// </summary>
    public static class BaselinkerZadania
    {
        /// <summary>
        /// Consecutive-failure threshold for WyslijDokumenty; a success or a skip resets the
        /// counter, so fail, fail, ok, fail keeps going, while three fails in a row stop the loop.
        /// </summary>
        internal const int MaxBledowZRzedu = 3;
        /// <summary>
        /// Key under which Zdarzenia reads and stores the account's last journal id through
        /// KontoRepo.
        /// </summary>
        public const string KursorDziennika = "journal_last_log_id";

        /// <summary>
        /// When set, every repository uses this factory instead of Erp.conn, and Zamykaj becomes
        /// true.
        /// </summary>
        internal static System.Func<SqlConnection> PolaczenieDlaTestow { get; set; }

        /// <summary>
        /// Plik PDF dokumentu po ErpId (ERP: dokument.pobierzPlikDokumentu) -
        /// wstrzykiwany w testach; null = wymagany host z Erp.ERP.
        /// </summary>
        internal static System.Func<int, byte[]> PlikDokumentuDlaTestow { get; set; }

        /// <summary>
        /// Without the hook, a missing Erp.conn throws only when the factory is called, not when
        /// this property is read.
        /// </summary>
        static System.Func<SqlConnection> Polaczenie => PolaczenieDlaTestow
            ?? (() => Erp.conn ?? throw new System.InvalidOperationException("Brak połączenia SQL silnika (Erp.conn)."));

        /// <summary>
        /// Passed to every repository as its second constructor argument; true only while the test
        /// connection hook is set.
        /// </summary>
        static bool Zamykaj => PolaczenieDlaTestow != null;

        /// <summary>
        /// A null ERP or a null dokument gives false, so PDF invoices are refused unless the test
        /// file hook is set.
        /// </summary>
        internal static bool ObslugujePlikDokumentu =>
            PlikDokumentuDlaTestow != null || (Erp.ERP?.dokument?.ObslugujePlikDokumentu ?? false);

        /// <summary>
        /// Each of these properties builds a new repository on every read, so methods that use one
        /// several times keep it in a local.
        /// </summary>
        static KontoRepo Konta => new KontoRepo(Polaczenie, Zamykaj);
        static BaselinkerRepo Repo => new BaselinkerRepo(Polaczenie, Zamykaj);
        static SlownikRepo Slowniki => new SlownikRepo(Polaczenie, Zamykaj);
        internal static BaselinkerRepo Repozytorium => Repo;
        internal static BlOrdersRepo ZamowieniaRepo => new BlOrdersRepo(Polaczenie, Zamykaj);
        internal static BlKatalogRepo KatalogRepo => new BlKatalogRepo(Polaczenie, Zamykaj);

        /// <summary>Statusy, źródła, przewoźnicy i grupy cen -> dbo.ApiIntegracjeSlowniki.</summary>
        public static int Slownikowe(IntegracjaKontekst k, BaselinkerClient klient)
        {
            int konto = k.Konto.Id;
            var slow = Slowniki;
            // Each Zastap call works on one dictionary kind for the account and returns a count;
            // the four counts are summed into the result.
            int nStatusy = slow.Zastap(konto, "STATUS",
                klient.GetOrderStatusListAsync().WaitResult()
                    .Select(s => new PozycjaSlownika { Klucz = s.Id.ToString(), Nazwa = s.Name,
                        Dane = Newtonsoft.Json.JsonConvert.SerializeObject(s) }));
            // Source keys join type and id, e.g. type A with id 5 gives "A:5".
            int nZrodla = slow.Zastap(konto, "ZRODLO",
                klient.GetOrderSourcesAsync().WaitResult()
                    .Select(z => new PozycjaSlownika { Klucz = z.Type + ":" + z.Id, Nazwa = z.Name,
                        Dane = Newtonsoft.Json.JsonConvert.SerializeObject(z) }));
            int nPrzewoznicy = slow.Zastap(konto, "PRZEWOZNIK",
                klient.GetCouriersListAsync().WaitResult()
                    .Select(c => new PozycjaSlownika { Klucz = c.Code, Nazwa = c.Name,
                        Dane = Newtonsoft.Json.JsonConvert.SerializeObject(c) }));
            // Grupy cen wymagają modułu BL - konto bez niego nie blokuje pozostałych słowników.
            string uwaga = "";
            // Stays 0 if the price-group call fails; the first three dictionaries are already
            // written by then.
            int ncen = 0;
            try
            {
                // Only BaselinkerApiException is caught and turned into a note with its error
                // code; any other exception ends the task.
                ncen = slow.Zastap(konto, "GRUPA_CEN",
                    klient.GetInventoryPriceGroupsAsync().WaitResult()
                        .Select(g => new PozycjaSlownika { Klucz = g.PriceGroupId.ToString(), Nazwa = g.Name,
                            Dane = Newtonsoft.Json.JsonConvert.SerializeObject(g) }));
            }
            catch (BaselinkerApiException x) { uwaga = "; grupy cen pominięte (" + (x.ErrorCode ?? "błąd") + ")"; }
            int n = nStatusy + nZrodla + nPrzewoznicy + ncen;
            k.Wynik("Słowniki Baselinker zapisane: statusy " + nStatusy + ", źródła " + nZrodla
                    + ", przewoźnicy " + nPrzewoznicy + ", grupy cen " + ncen + uwaga,
                    0, n, "konto " + k.Konto.Nazwa);
            return n;
        }

        /// <summary>
        /// Dziennik zdarzeń BL -> dbo.blJurnalList. Start = zapamiętany
        /// kursor konta; filtr typów i limit z parametrów zadania; kursor ruszamy
        /// wyłącznie do przodu, do ostatniego pobranego wpisu.
        /// </summary>
        public static int Zdarzenia(IntegracjaKontekst k, BaselinkerClient klient)
        {
            var konta = Konta;
            // A missing or unparsable cursor starts the journal from 0.
            long start = long.TryParse(konta.PobierzKursor(k.Konto.Id, KursorDziennika), out long ks) ? ks : 0;
            // An empty type list is sent as null, so no type filter is applied; the limit is at
            // least 1 and defaults to 5000.
            var typy = k.Parametry.ListaInt("TypyZdarzen");
            int limit = System.Math.Max(1, k.Parametry.Int("Limit", 5000));
            var (wpisy, kursor) = klient.GetJournalAllAsync(start, typy.Count > 0 ? typy : null, limit).WaitResult();
            // The repository is not called when nothing was fetched; the reported count is what
            // ZapiszZdarzenia returns, not the number fetched.
            int nowe = wpisy.Count == 0 ? 0 : Repo.ZapiszZdarzenia(k.Konto.Id, wpisy);
            // The cursor only moves forward: with start 1200 and a returned 1180 it stays at 1200.
            if (kursor > start) konta.UstawKursor(k.Konto.Id, KursorDziennika, kursor.ToString());
            k.Wynik("Dziennik Baselinker: pobrano " + wpisy.Count + ", nowych " + nowe + ", kursor " + kursor, 0, nowe, "konto " + k.Konto.Nazwa);
            return nowe;
        }

        /// <summary>Numery listów -> Baselinker: setorderfields(delivery_package_nr) i opcjonalnie setorderstatus.</summary>
        public static int StatusyListy(IntegracjaKontekst k, BaselinkerClient klient)
        {
            // Any value of 0 or below leaves the order status unchanged.
            int statusPo = k.Parametry.Int("StatusList", 0); // 0 = nie zmieniaj statusu
            // With an empty module the delivery_package_module field is not sent at all.
            string modul = k.Parametry.Tekst("ModulListu", "");
            // The lambda returns null, so each sent shipment number is recorded with no response
            // text.
            return WyslijDokumenty(k, "LIST", "numer listu", d =>
            {
                var pola = new Dictionary<string, object> { ["delivery_package_nr"] = d.Wartosc };
                if (modul != "") pola["delivery_package_module"] = modul;
                // Fields are set before the status; if this call throws, the status is not changed
                // and the row is recorded as an error.
                klient.SetOrderFieldsAsync(d.BlOrderId, pola).WaitResult();
                if (statusPo > 0) klient.SetOrderStatusAsync(d.BlOrderId, statusPo).WaitResult();
                return null;
            });
        }

        /// <summary>
        /// Faktura ERP-owa -> Baselinker: add_invoice + add_invoice_file (plik)
        /// oraz opcjonalnie zmiana statusu zamówienia. <c>TylkoChceFakture</c>
        /// (domyślnie NIE): faktura idzie tylko do zamówień Baselinkera z zaznaczonym
        /// ptaszkiem „Chcę fakturę"; pozostałe wiersze są oznaczane jako pominięte.
        /// </summary>
        public static int Faktury(IntegracjaKontekst k, BaselinkerClient klient)
        {
            // Any value other than "BL" (case-insensitive) means PDF mode, which is the default.
            bool pdf = !string.Equals(k.Parametry.Tekst("Faktura", "PDF"), "BL", System.StringComparison.OrdinalIgnoreCase);
            // A series of 0 or below is passed as null to AddInvoiceAsync.
            long? seria = k.Parametry.Int("SeriaFaktur", 0) > 0 ? k.Parametry.Int("SeriaFaktur", 0) : (long?)null;
            int statusPo = k.Parametry.Int("StatusFaktura", 0);
            bool tylkoChceFakture = k.Parametry.Flaga("TylkoChceFakture", false);
            // Stops the whole task before the queue is read, so no row is marked failed just
            // because PDF files are unavailable.
            if (pdf && !ObslugujePlikDokumentu)
            {
                k.Wynik("FAKTURY (PDF) wymagają hosta z ERP — pobierzPlikDokumentu nie jest zaimplementowane dla tego ERP.",
                        1, 0, "");
                return 0;
            }
            return WyslijDokumenty(k, "FAKTURA", "faktura", d =>
            {
                byte[] plik = null;
                if (pdf)
                {
                    // A null or empty file throws InvalidOperationException, which WyslijDokumenty
                    // records as a failure of that row.
                    plik = (PlikDokumentuDlaTestow ?? PobierzPlikZErp)(d.ErpId);
                    if (plik == null || plik.Length == 0)
                        throw new System.InvalidOperationException("ERP nie zwrócił pliku dokumentu " + d.Numer + ".");
                }
                // Idempotencja po stronie BL: faktura już spięta z zamówieniem (np. dodana
                // wcześniej z innego źródła) - nie dublujemy dodawania.
                var istniejace = klient.GetInvoicesAsync(new GetInvoicesRequest { OrderId = d.BlOrderId }).WaitResult();
                // The first invoice already linked to the order is reused; a new one is added only
                // when the list is empty.
                long invoiceId = istniejace.Count > 0
                    ? istniejace[0].InvoiceId
                    : klient.AddInvoiceAsync(d.BlOrderId, seria).WaitResult();
                // In PDF mode the file is attached even to a reused invoice.
                if (pdf) klient.AddOrderInvoiceFileAsync(invoiceId, plik, d.Numer).WaitResult();
                if (statusPo > 0) klient.SetOrderStatusAsync(d.BlOrderId, statusPo).WaitResult();
                // The invoice id becomes the response stored for the row.
                return invoiceId.ToString();
            }, tylkoChceFakture ? (System.Func<BlDokumentDoWyslania, string>)(d => PowodPominieciaBezFaktury(k, klient, d)) : null);
        }

        /// <summary>
        /// Bez zaznaczonego „chcę fakturę" -> powód pominięcia, null = wysyłaj.
        /// Najpierw kolumna want_invoice w dbo.blOrders (zapisana przy pobieraniu
        /// zamówień przez ERP); brak wiersza -> zapytanie getorders(order_id).
        /// </summary>
        private static string PowodPominieciaBezFaktury(IntegracjaKontekst k, BaselinkerClient klient, BlDokumentDoWyslania d)
        {
            // Null means there is no local order row, which triggers the API lookup below.
            bool? chce = ZamowieniaRepo.ChceFakture(k.Konto.Id, d.BlOrderId);
            if (chce == null)
            {
                var zamowienie = klient.GetOrdersAsync(new GetOrdersRequest { OrderId = d.BlOrderId }).WaitResult()
                    .FirstOrDefault(x => x.OrderId == d.BlOrderId);
                if (zamowienie == null)
                    throw new System.InvalidOperationException(
                        "Zamówienie BL " + d.BlOrderId + " nie istnieje w Baselinkerze - nie da się sprawdzić „chcę fakturę”.");
                // Only the exact string "1" counts as wanting an invoice.
                chce = zamowienie.WantInvoice == "1";
            }
            // False, whether from the database or the API, yields the skip reason; an order
            // missing in Baselinker throws instead and counts as a row error.
            return chce == true ? null : "zamówienie bez zaznaczonego „chcę fakturę”";
        }

        /// <summary>
        /// A null ERP throws InvalidOperationException, which is caught in WyslijDokumenty as a row
        /// failure.
        /// </summary>
        private static byte[] PobierzPlikZErp(int erpId) =>
            (Erp.ERP ?? throw new System.InvalidOperationException("Brak aktywnego ERP (Erp.ERP).")).dokument.pobierzPlikDokumentu(erpId);

        /// <summary>
        /// Wspólny szkielet „wyślij niewysłane dokumenty": pętla po kolejce, opcjonalne
        /// pominięcie, zapis wyniku lub błędu dla każdego wiersza kolejki; przerwanie po
        /// <see cref="MaxBledowZRzedu"/> błędach z rzędu.
        /// </summary>
        private static int WyslijDokumenty(IntegracjaKontekst k, string rodzaj, string opis, System.Func<BlDokumentDoWyslania, string> wyslij,
            System.Func<BlDokumentDoWyslania, string> pomin = null)
        {
            // Defaults to 20 for invoices and 100 for other kinds, never below 1.
            int limit = System.Math.Max(1, k.Parametry.Int("Limit", rodzaj == "FAKTURA" ? 20 : 100));
            // Passed with the limit to PobierzDoWyslania; never below 1.
            int maxProb = System.Math.Max(1, k.Parametry.Int("MaxProb", 5));
            var repo = Repo;
            var dokumenty = repo.PobierzDoWyslania(k.Konto.Id, rodzaj, limit, maxProb);
            int ok = 0, niepowodzen = 0, pominietych = 0;
            int bledowZRzedu = 0;
            foreach (var d in dokumenty)
            {
                // Log entries and results written while handling this document are tied to its ERP
                // id until the fields are cleared after the loop.
                k.Log.ObiektTyp = "DOKUMENT"; k.Log.ObiektId = d.ErpId.ToString();
                try
                {
                    // The skip check runs inside try, so its exceptions count as failures like
                    // send errors.
                    string powod = pomin?.Invoke(d);
                    if (powod != null)
                    {
                        // Nie wysłane (np. bez zaznaczonego „chcę fakturę") - wiersz jako
                        // pominięty: wypada z kolejki i nie wraca przy kolejnych przebiegach.
                        repo.ZapiszPominiecie(k.Konto.Id, rodzaj, d, powod);
                        pominietych++; bledowZRzedu = 0;
                        continue;
                    }
                    string odpowiedz = wyslij(d);
                    repo.ZapiszWysylke(k.Konto.Id, rodzaj, d, odpowiedz, null);
                    ok++; bledowZRzedu = 0;
                    k.Log.Zapisz("WYSLIJ_" + rodzaj, null, null, null, opis + " " + d.Wartosc + " -> zamówienie BL " + d.BlOrderId);
                }
                catch (System.Exception e) when (e is BaselinkerApiException || e is ApiTransportException || e is System.InvalidOperationException || e is System.NotSupportedException)
                {
                    // API errors read as "Baselinker M: C - text"; with an empty message the part
                    // after the code is dropped, and a null code becomes "błąd".
                    string blad = e is BaselinkerApiException ba
                        ? "Baselinker " + ba.Method + ": " + (ba.ErrorCode ?? "błąd") + (string.IsNullOrEmpty(ba.ErrorMessage) ? "" : " - " + ba.ErrorMessage)
                        : e.Message;
                    repo.ZapiszWysylke(k.Konto.Id, rodzaj, d, null, blad);
                    niepowodzen++; bledowZRzedu++;
                    k.Wynik(d.Numer + " (zamówienie BL " + d.BlOrderId + "): " + blad, 1, d.ErpId, "");
                    // The third failure in a row is recorded before the break, so it still appears
                    // in the totals.
                    if (bledowZRzedu >= MaxBledowZRzedu) { k.Wynik("Przerwano po " + MaxBledowZRzedu + " błędach z rzędu.", 1, 0, ""); break; }
                }
            }
            k.Log.ObiektTyp = null; k.Log.ObiektId = null;
            k.Wynik(dokumenty.Count == 0 ? "Brak dokumentów do wysłania (" + opis + ")"
                    : "Wysłano " + ok + " z " + dokumenty.Count + " (" + opis + ")"
                      + (pominietych > 0 ? ", pominięto " + pominietych + " (bez „chcę fakturę”)" : "")
                      + (niepowodzen > 0 ? ", błędów " + niepowodzen : ""),
                    0, ok, "konto " + k.Konto.Nazwa);
            // Only successful sends are returned; skips and failures appear just in the summary.
            return ok;
        }
    }
}
