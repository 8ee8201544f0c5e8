/*
 * Runs the Apilo integration jobs against the ERP: syncing dictionaries, importing orders as ERP
 * documents, sending tracking numbers and invoices back to Apilo, and pulling shipment numbers
 * from Apilo. Each job reads its settings from k.Parametry, builds a repository over the shared
 * connection factory and reports through k.Wynik and k.Log. Order import keeps a tracking record
 * per order, and its Stan value decides whether the order is skipped, resumed after document
 * creation, or retried after an error. The tracking-number and invoice jobs share one sending
 * loop. Every Apilo call is blocked on synchronously with WaitResult.
 */
using System;
using System.Collections.Generic;
using Microsoft.Data.SqlClient;
using System.Linq;
using System.Threading.Tasks;
using IntegrationClients.Apilo;
using DokumentLibraryCore.Integracje.Baselinker;
using IntegrationClients.Http;
using Newtonsoft.Json;

namespace DokumentLibraryCore.Integracje.Apilo
{
    /// <summary>
    /// Zadania integracji Apilo: SLOWNIKOWE, ZAMOWIENIA, STATUSY_LISTY, FAKTURY, PRZESYLKI.
    ///
    /// Parametry statusów Apilo:
    ///   • StatusyImport - lista id statusów Apilo, które import pobiera (np. 1,2);
    ///   • StatusOk      - po utworzeniu dokumentu ustawiany ten status (0 = bez zmian);
    ///   • StatusBlad    - status zwrotny przy błędzie (0 = bez zmian).
    /// </summary>
    public static class ApiloZadania
    {
        /// <summary>Kod błędu ERP: nie znaleziono kartoteki -> status zwrotny StatusBrakKartoteki.</summary>
        public const int ErrBrakKartoteki = 2;

        /// <summary>Tyle błędów z rzędu w zadaniu przerywa przebieg.</summary>
        internal const int MaxBledowZRzedu = 3;

        /// <summary>
        /// The test connection factory takes precedence. Otherwise Erp.conn is read each time the
        /// factory is invoked, and the call throws if it is null at that moment.
        /// </summary>
        private static Func<SqlConnection> Polaczenie => BaselinkerZadania.PolaczenieDlaTestow
                                                          ?? (() => Erp.conn ?? throw new InvalidOperationException("Brak połączenia SQL silnika (Erp.conn)."));
        /// <summary>
        /// True only while the test connection factory is set. The value is passed unchanged to
        /// both repositories.
        /// </summary>
        private static bool Zamykaj => BaselinkerZadania.PolaczenieDlaTestow != null;
        /// <summary>
        /// Each access builds a new repository, so jobs read it once into a local variable.
        /// </summary>
        internal static ApiloRepo Repo => new ApiloRepo(Polaczenie, Zamykaj);
        private static SlownikRepo Slowniki => new SlownikRepo(Polaczenie, Zamykaj);
        /// <summary>
        /// Jobs read this before any Apilo fetch, so a missing ERP stops the job before Apilo is
        /// contacted.
        /// </summary>
        private static dsDokument Dokument => (Erp.ERP ?? throw new InvalidOperationException("Brak aktywnego ERP (Erp.ERP)."))
                                               .dokument;

        // ---------------------------------------------------------------- SLOWNIKOWE

        /// <summary>
        /// Słowniki Apilo per konto (STATUS, PLATNOSC, PRZEWOZNIK, KONTO_PRZEWOZNIKA, PLATFORMA, TYP_DOKUMENTU).
        /// Zwraca liczbę wszystkich zapisanych wierszy.
        /// </summary>
        public static int Slownikowe(IntegracjaKontekst k, ApiloClient klient)
        {
            var slow = Slowniki;
            int kontoId = k.Konto.Id;
            int suma = 0;
            var detale = new List<string>();
            // Each pair is a dictionary type and its fetch delegate. The types are fetched and
            // saved one after another.
            foreach (var wczytanie in new (string Typ, Func<Task<List<ApiloMapItem>>> Pob)[]
                     {
                         ("STATUS", () => klient.GetStatusMapAsync()),
                         ("PLATNOSC", () => klient.GetPaymentTypeMapAsync()),
                         ("PRZEWOZNIK", () => klient.GetCarrierMapAsync()),
                         ("KONTO_PRZEWOZNIKA", () => klient.GetCarrierAccountMapAsync()),
                         ("PLATFORMA", () => klient.GetPlatformMapAsync()),
                         ("TYP_DOKUMENTU", () => klient.GetDocumentTypeMapAsync())
                     })
            {
                // If a fetch throws, the remaining types are skipped, while types saved earlier
                // keep their new contents.
                var elementy = wczytanie.Pob().WaitResult();
                // The key is the Apilo id as text. The name falls back to Key when Name is empty,
                // and the whole item is kept as JSON in Dane.
                var items = elementy.Select(x => new PozycjaSlownika
                {
                    Klucz = x.Id.ToString(),
                    Nazwa = string.IsNullOrEmpty(x.Name) ? x.Key : x.Name,
                    Dane = JsonConvert.SerializeObject(x)
                });
                // The count returned by Zastap feeds both the total and the summary, for example
                // "status 5, platnosc 3".
                int n = slow.Zastap(kontoId, wczytanie.Typ, items);
                suma += n;
                detale.Add(wczytanie.Typ.ToLowerInvariant() + " " + n);
            }
            k.Wynik("Słowniki Apilo zapisane: " + string.Join(", ", detale), 0, suma, "konto " + k.Konto.Nazwa);
            return suma;
        }

        // ---------------------------------------------------------------- ZAMOWIENIA

        /// <summary>Zamówienia Apilo -> dokumenty w ERP.</summary>
        public static int Zamowienia(IntegracjaKontekst k, ApiloClient klient)
        {
            var statusyImport = k.Parametry.ListaInt("StatusyImport");
            // With no import statuses the job only reports an error result and returns 0.
            if (statusyImport.Count == 0)
            {
                k.Wynik("Zadanie ZAMOWIENIA wymaga parametru StatusyImport= (id statusów Apilo do importu - patrz słownik STATUS).",
                        1, 0, "");
                return 0;
            }
            int statusOk = k.Parametry.Int("StatusOk", 0);
            int statusBlad = k.Parametry.Int("StatusBlad", 0);
            // Falls back to StatusBlad, so a single error status covers both cases unless this
            // parameter is set.
            int statusBrakKartoteki = k.Parametry.Int("StatusBrakKartoteki", statusBlad);
            // Clamped to at least 1, so DniWstecz=0 still looks one day back.
            int dniWstecz = Math.Max(1, k.Parametry.Int("DniWstecz", 14));
            int limit = Math.Max(1, k.Parametry.Int("Limit", 50));
            int maxProb = Math.Max(1, k.Parametry.Int("MaxProb", 5));
            int typDokumentu = k.Parametry.Int("TypDokumentu", 308);

            var repo = Repo;
            var dok = Dokument;

            // pobieranie per status
            var pobrane = new List<ApiloOrder>();
            // One fetch per status, each passing limit * 4 (200 with the default Limit of 50) and
            // the same updated-after cutoff.
            foreach (int status in statusyImport)
                pobrane.AddRange(klient.GetAllOrdersAsync(
                    new ApiloOrdersQuery { Status = status, UpdatedAfter = DateTimeOffset.UtcNow.AddDays(-dniWstecz) },
                    limit * 4).WaitResult());
            // Drops orders without an Id and keeps one copy of an order returned under two
            // statuses. The result is sorted oldest OrderedAt first.
            pobrane = pobrane.Where(z => !string.IsNullOrEmpty(z.Id))
                             .GroupBy(z => z.Id).Select(g => g.First())
                             .OrderBy(z => z.OrderedAt).ToList();

            int utworzone = 0, przejete = 0, bledy = 0, pominiete = 0, przetworzone = 0, seriaBledow = 0;
            foreach (var o in pobrane)
            {
                // The skip check runs before the limit check, so skipped orders do not use up
                // Limit.
                var rec = repo.Zapisz(k.Konto.Id, o);
                // już przetworzone albo przekroczony limit prób -> pomijamy
                if (rec.Stan == 2 || rec.Stan == 4 || (rec.Stan == 3 && rec.LiczbaProb >= maxProb))
                {
                    pominiete++;
                    continue;
                }
                // Only orders that are actually attempted count toward Limit.
                if (przetworzone >= limit) break;
                przetworzone++;

                string opis = "zamówienie Apilo " + o.Id;
                // Stan 1 means a document already exists from an earlier run, so only the status
                // update and the final Stan 2 are left.
                bool utworzonoJuz = rec.Stan == 1;
                try
                {
                    int dokId = rec.ErpId;
                    string numer = "";
                    if (!utworzonoJuz)
                    {
                        // dokument już istnieje w ERP? -> przejmij, nie zakładaj drugi raz
                        var istniejacy = dok.znajdzDokumentPoNumerzeObcym(o.Id, typDokumentu);
                        if (istniejacy != null)
                        {
                            dokId = istniejacy.Value.Item1;
                            numer = istniejacy.Value.Item2;
                            przejete++;
                            k.Log.Zapisz("PRZEJECIE", null, null, null, opis + " -> istniejący dokument " + numer, null);
                        }
                        else
                        {
                            var zz = ApiloMapper.Mapuj(o, k.Parametry);
                            // Every job parameter is copied into Opcje, overwriting any value the
                            // mapper put under the same key.
                            foreach (var par in k.Parametry.Wszystkie) zz.Opcje[par.Key] = par.Value;
                            var result = dok.utworzDokumentZZamowieniaZewnetrznego(zz, k.Schemat.Schemat);
                            // Either a nonzero ErrStatus or a zero Id counts as failure.
                            if (result.ErrStatus != 0 || result.Id == 0)
                            {
                                string blad = string.IsNullOrEmpty(result.ErrMsg) ? "ERP nie utworzył dokumentu" : result.ErrMsg;
                                // ErrStatus 2 (missing record) selects statusBrakKartoteki. Any
                                // other error selects statusBlad.
                                OznaczBlad(k, klient, repo, rec, o, blad,
                                           result.ErrStatus == ErrBrakKartoteki ? statusBrakKartoteki : statusBlad);
                                bledy++;
                                if (++seriaBledow >= MaxBledowZRzedu)
                                {
                                    k.Wynik("Przerwano po " + MaxBledowZRzedu + " błędach z rzędu.", 1, 0, "");
                                    break;
                                }
                                continue;
                            }
                            dokId = result.Id;
                            numer = result.Numer ?? "";
                            utworzone++;
                            k.Log.Zapisz("UTWORZ_DOKUMENT", null, null, null, opis + " -> " + numer, null);
                        }
                        // Stan 1 is saved before the Apilo status update. If that update throws,
                        // the catch keeps Stan 1, and the next run skips document creation.
                        repo.UstawStan(rec.Id, 1, dokId, typDokumentu, numer, null);
                        utworzonoJuz = true;
                    }
                    if (statusOk > 0)
                        UstawStatus(klient, o.Id, statusOk);
                    // The consecutive-error counter is reset only after an order completes fully.
                    repo.UstawStan(rec.Id, 2, dokId, typDokumentu, null, null);
                    seriaBledow = 0;
                }
                catch (Exception ex) when (!(ex is OperationCanceledException))
                {
                    // For ApiloApiException, only the operation and HTTP status are reported. The
                    // filter lets OperationCanceledException propagate.
                    string blad = ex is ApiloApiException a ? ("Apilo " + a.Operation + ": HTTP " + a.HttpStatus) : ex.Message;
                    // Orders that already have a document stay at Stan 1. Other failures go to
                    // Stan 3, which counts toward MaxProb.
                    repo.UstawStan(rec.Id, utworzonoJuz ? (byte)1 : (byte)3, 0, 0, null, blad);
                    k.Wynik(opis + ": " + blad, 1, 0, "");
                    bledy++;
                    if (++seriaBledow >= MaxBledowZRzedu)
                    {
                        k.Wynik("Przerwano po " + MaxBledowZRzedu + " błędach z rzędu.", 1, 0, "");
                        break;
                    }
                }
            }
            // The count passed here is utworzone only, while the return value also includes
            // taken-over documents.
            k.Wynik(pobrane.Count > 0
                    ? "Zamówienia Apilo: pobrano " + pobrane.Count + ", utworzono " + utworzone
                      + ", przejęto istniejące " + przejete + ", błędów " + bledy + ", pominięto " + pominiete
                    : "Brak zamówień do importu w statusach " + string.Join(",", statusyImport),
                    0, utworzone, "konto " + k.Konto.Nazwa);
            return utworzone + przejete;
        }

        /// <summary>
        /// A false result becomes an InvalidOperationException, which the callers' catch filters
        /// include.
        /// </summary>
        private static void UstawStatus(ApiloClient klient, string orderId, int status)
        {
            // updates=0 oznacza, że status nie został zmieniony
            if (!klient.UpdateOrderStatusAsync(orderId, status).WaitResult())
                throw new InvalidOperationException("Apilo nie zmieniło statusu zamówienia " + orderId + " na " + status
                                                    + " (updates=0) - sprawdź id statusu w słowniku STATUS.");
        }

        private static void OznaczBlad(IntegracjaKontekst k, ApiloClient klient, ApiloRepo repo,
                                       ApZamowienieRekord rec, ApiloOrder o, string powod, int statusZwrotny)
        {
            // Marks the order as failed (Stan 3) with the reason before Apilo is notified.
            repo.UstawStan(rec.Id, 3, 0, 0, null, powod);
            k.Wynik("zamówienie Apilo " + o.Id + ": " + powod, 1, 0, "");
            // wpisujemy notatkę w Apilo tylko raz (przy pierwszej nieudanej próbie)
            if (rec.LiczbaProb == 0)
            {
                try
                {
                    klient.AddOrderNoteAsync(o.Id, 2, "Import do ERP nie powiódł się: " + powod).WaitResult();
                    // The status is changed only if it differs from the order's current status,
                    // which avoids a needless call.
                    if (statusZwrotny > 0 && o.Status != statusZwrotny)
                        UstawStatus(klient, o.Id, statusZwrotny);
                }
                catch (Exception ex) when (ex is ApiloApiException || ex is ApiTransportException || ex is InvalidOperationException)
                {
                    // A failure to notify Apilo is only logged. It never adds to the job's error
                    // count.
                    k.Log.Zapisz("STATUS_BLAD", null, null, null, null,
                                 "nie udało się zgłosić błędu w Apilo: " + ex.Message);
                }
            }
        }

        // ---------------------------------------------------------------- STATUSY_LISTY

        public static int StatusyListy(IntegracjaKontekst k, ApiloClient klient)
        {
            // A Przewoznik of 0 sends no carrier provider id.
            int przewoznik = k.Parametry.Int("Przewoznik", 0);
            int statusPo = k.Parametry.Int("StatusList", 0);
            int maxProb = Math.Max(1, k.Parametry.Int("MaxProb", 5));
            var repo = Repo;
            // The false flag selects tracking-number entries, at most Limit (default 100),
            // filtered by MaxProb.
            var lista = repo.PobierzDoWyslania(k.Konto.Id, false, Math.Max(1, k.Parametry.Int("Limit", 100)), maxProb);
            return Wyslij(k, lista, "numer listu", d =>
            {
                // The same value Wartosc is sent both as the external id and as the tracking
                // number.
                var shipment = klient.CreateOrderShipmentAsync(d.ApiloId, new ApiloCreateShipmentRequest
                {
                    IdExternal = d.Wartosc,
                    Tracking = d.Wartosc,
                    PostDate = DateTimeOffset.UtcNow,
                    CarrierProviderId = przewoznik > 0 ? (int?)przewoznik : null
                }).WaitResult();
                // If Apilo returns no shipment, the shipment id and media are saved as null.
                repo.ZapiszPrzesylkeWyslana(k.Konto.Id, d.ApiloId, d.Wartosc, shipment?.Id,
                                            przewoznik > 0 ? (int?)przewoznik : null, shipment?.Media);
                if (statusPo > 0)
                    UstawStatus(klient, d.ApiloId, statusPo);
            }, (d, blad) => repo.ZapiszBladPrzesylki(k.Konto.Id, d.ApiloId, d.Wartosc, blad));
        }

        // ---------------------------------------------------------------- FAKTURY

        public static int Faktury(IntegracjaKontekst k, ApiloClient klient)
        {
            var dok = Dokument;
            // A test file source bypasses the ERP capability check.
            if (BaselinkerZadania.PlikDokumentuDlaTestow == null && !dok.ObslugujePlikDokumentu)
            {
                k.Wynik("FAKTURY wymagają hosta z ERP — pobierzPlikDokumentu nie jest zaimplementowane dla tego ERP.", 1, 0, "");
                return 0;
            }
            int statusPo = k.Parametry.Int("StatusFaktura", 0);
            int maxProb = Math.Max(1, k.Parametry.Int("MaxProb", 5));
            var repo = Repo;
            var lista = repo.PobierzDoWyslania(k.Konto.Id, true, Math.Max(1, k.Parametry.Int("Limit", 20)), maxProb);
            return Wyslij(k, lista, "faktura", d =>
            {
                // A test file delegate replaces the ERP file fetch. An empty or missing file
                // counts as an item error.
                var plik = (BaselinkerZadania.PlikDokumentuDlaTestow ?? (id => dok.pobierzPlikDokumentu(id)))(d.ErpId);
                if (plik == null || plik.Length == 0)
                    throw new InvalidOperationException("ERP nie zwrócił pliku dokumentu " + d.Numer + ".");
                // Characters other than letters, digits, '-' and '_' become '_', so "FV/12/3"
                // gives "FV_12_3.pdf".
                string nazwaPliku = new string(d.Numer.Select(c => char.IsLetterOrDigit(c) || c == '-' || c == '_' ? c : '_').ToArray()) + ".pdf";
                // The document number is passed twice, followed by net, gross, currency and the
                // PDF bytes.
                var odp = klient.AddOrderInvoiceAsync(d.ApiloId, d.Numer, d.Numer, d.Netto, d.Brutto, d.Waluta,
                                                     plik, nazwaPliku).WaitResult();
                // A null response saves a null id and type 0.
                repo.ZapiszDokument(k.Konto.Id, d, odp?.Id, null, odp?.Type ?? 0, null);
                if (statusPo > 0)
                    UstawStatus(klient, d.ApiloId, statusPo);
            }, (d, blad) => repo.ZapiszDokument(k.Konto.Id, d, null, null, 0, blad));
        }

        /// <summary>Wspólna pętla wysyłania z przerwaniem po serii błędów z rzędu.</summary>
        private static int Wyslij(IntegracjaKontekst k, List<ApDokumentDoWyslania> lista, string opis,
                                  Action<ApDokumentDoWyslania> wyslij, Action<ApDokumentDoWyslania, string> zapiszBlad)
        {
            // bledy counts all failures, while seriaBledow counts only consecutive ones and is
            // reset on success.
            int ok = 0, bledy = 0, seriaBledow = 0;
            foreach (var d in lista)
            {
                // Sets the log object for each document so that entries written during the send
                // are attributed to it. It is cleared after the loop.
                k.Log.ObiektTyp = "DOKUMENT";
                k.Log.ObiektId = d.ErpId.ToString();
                try
                {
                    wyslij(d);
                    ok++;
                    seriaBledow = 0;
                    k.Log.Zapisz("WYSLIJ", null, null, null, opis + " " + d.Wartosc + " -> zamówienie Apilo " + d.ApiloId, null);
                }
                catch (Exception ex) when (ex is ApiloApiException || ex is ApiTransportException
                                           || ex is InvalidOperationException || ex is NotSupportedException)
                {
                    // Apilo errors add the API message when one is present.
                    string blad = ex is ApiloApiException a
                                  ? ("Apilo " + a.Operation + ": HTTP " + a.HttpStatus
                                     + (string.IsNullOrEmpty(a.ApiMessage) ? "" : " - " + a.ApiMessage))
                                  : ex.Message;
                    // The error callback is optional.
                    zapiszBlad?.Invoke(d, blad);
                    bledy++;
                    // The ERP id goes into the result, tying the error to the document.
                    k.Wynik(d.Numer + " (zamówienie Apilo " + d.ApiloId + "): " + blad, 1, d.ErpId, "");
                    if (++seriaBledow >= MaxBledowZRzedu)
                    {
                        k.Wynik("Przerwano po " + MaxBledowZRzedu + " błędach z rzędu.", 1, 0, "");
                        break;
                    }
                }
            }
            k.Log.ObiektTyp = null;
            k.Log.ObiektId = null;
            k.Wynik(lista.Count > 0
                    ? "Wysłano " + ok + " z " + lista.Count + " (" + opis + ")" + (bledy > 0 ? ", błędów " + bledy : "")
                    : "Brak dokumentów do wysłania (" + opis + ")",
                    0, ok, "konto " + k.Konto.Nazwa);
            return ok;
        }

        // ---------------------------------------------------------------- PRZESYLKI

        public static int Przesylki(IntegracjaKontekst k, ApiloClient klient)
        {
            // The tracking number is written to the ERP document unless ListDoERP is turned off.
            bool listDoERP = k.Parametry.Flaga("ListDoERP", true);
            var repo = Repo;
            var dok = Dokument;
            // Fetches orders that still lack a tracking number, looking back DniPrzesylki days
            // (default 7) with up to Limit orders (default 100).
            var kandydaci = repo.PobierzBezNumeruListu(k.Konto.Id, Math.Max(1, k.Parametry.Int("DniPrzesylki", 7)),
                                                       Math.Max(1, k.Parametry.Int("Limit", 100)));
            int zmienione = 0, bledy = 0;
            foreach (var rec in kandydaci)
            {
                try
                {
                    var shipments = klient.GetOrderShipmentsAsync(rec.ApiloId).WaitResult();
                    string najnowszyTracking = null;
                    foreach (var sh in shipments)
                    {
                        // Every shipment is saved, and it counts only when the repository reports
                        // a new or changed record.
                        if (repo.ZapiszPrzesylkeZApilo(k.Konto.Id, rec.Id, rec.ApiloId, sh))
                            zmienione++;
                        // The first shipment in Apilo's returned order with a non-blank tracking
                        // number is used.
                        if (!string.IsNullOrWhiteSpace(sh.Tracking) && najnowszyTracking == null)
                            najnowszyTracking = sh.Tracking.Trim();
                    }
                    if (najnowszyTracking != null)
                    {
                        repo.UstawNrListu(rec.Id, najnowszyTracking);
                        if (listDoERP)
                            dok.zapiszNumerListu(rec.ErpId, null, najnowszyTracking, null);
                    }
                }
                catch (Exception ex) when (ex is ApiloApiException || ex is ApiTransportException || ex is NotSupportedException)
                {
                    bledy++;
                    k.Wynik("Przesyłki zamówienia Apilo " + rec.ApiloId + ": " + ex.Message, 1, 0, "");
                    // bledy is never reset here, so three failures in total stop the loop, not
                    // three in a row.
                    if (bledy >= MaxBledowZRzedu)
                    {
                        k.Wynik("Przerwano po " + MaxBledowZRzedu + " błędach.", 1, 0, "");
                        break;
                    }
                }
            }
            // The count passed on is the number of new or changed shipment records.
            k.Wynik("Przesyłki Apilo: sprawdzono zamówień " + kandydaci.Count + ", nowych/zmienionych numerów " + zmienione
                    + (bledy > 0 ? ", błędów " + bledy : ""), 0, zmienione, "konto " + k.Konto.Nazwa);
            return zmienione;
        }
    }
}
