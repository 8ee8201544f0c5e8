/*
 * Imports Baselinker orders into ERP documents or, with the TylkoZapis flag, only stores them in
 * the order repository. Zamowienia fetches orders per import status since a cutoff date and
 * removes duplicates. It then saves each order to the repository and uses the stored state to
 * decide whether to skip it, create or take over an ERP document, or only finish the Baselinker
 * status update. A record reaches StanSprzedane once its document is known and StanPrzetworzony
 * once the BL status is set; on failure it goes to StanBlad, whose attempt count caps retries at
 * MaxProb. Both entry points use the repository from BaselinkerZadania and the optional clock
 * override TerazDlaTestow.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using IntegrationClients.Baselinker;
using IntegrationClients.Http;

namespace DokumentLibraryCore.Integracje.Baselinker
{
    /// <summary>Import zamówień BL do dokumentów ERP (domyślnie typ 308): pobranie zamówień wg statusów importu
    /// i daty od, zapis w repozytorium zamówień, mapowanie w BaselinkerMapper i utworzenie dokumentu przez
    /// dsDokument.utworzDokumentZZamowieniaZewnetrznego. Istniejący dokument o numerze obcym = numer BL jest
    /// przejmowany zamiast tworzenia nowego. Błędy zamówienia liczone są w próbach (do MaxProb).</summary>
    public static class BaselinkerZamowienia
    {
        /// <summary>Kod błędu ERP oznaczający brak kartoteki dla pozycji — zamówienie dostaje wtedy
        /// status StatusBrakKartoteki.</summary>
        public const int ErrBrakKartoteki = 2;

        /// <summary>
        /// When set, replaces the current UTC time used for the fetch cutoff in both entry points;
        /// null means DateTimeOffset.UtcNow.
        /// </summary>
        internal static Func<DateTimeOffset> TerazDlaTestow { get; set; }

        /// <summary>Import zamówień wg parametrów: StatusyImport= (lista id statusów BL), StatusOk, StatusBlad,
        /// StatusBrakKartoteki, DniWstecz=14, Limit (porcja na przebieg), MaxProb (domyślnie 5), TypDokumentu.
        /// Wynik: liczba utworzonych i przejętych dokumentów.</summary>
        public static int Zamowienia(IntegracjaKontekst k, BaselinkerClient klient)
        {
            // With TylkoZapis the whole document path is bypassed and only repository records are
            // written.
            if (k.Parametry.Flaga("TylkoZapis", false)) return ZapiszBezDokumentow(k, klient);

            var statusy = k.Parametry.ListaInt("StatusyImport");
            // Without import statuses nothing is fetched; the task reports an error result and
            // returns 0.
            if (statusy.Count == 0)
            {
                k.Wynik("Zadanie ZAMOWIENIA wymaga parametru StatusyImport= (id statusów BL do importu, np. 11 - patrz słownik STATUS).", 1, 0, "");
                return 0;
            }
            var statusOk = k.Parametry.Int("StatusOk", 0);
            var statusBlad = k.Parametry.Int("StatusBlad", 0);
            // Missing-card failures fall back to the general error status when StatusBrakKartoteki
            // is not given; 0 for either means no status is set in BL.
            var statusBrakKartoteki = k.Parametry.Int("StatusBrakKartoteki", statusBlad);
            // Math.Max keeps these at least 1, e.g. DniWstecz=0 or -3 still looks back one day.
            var dniWstecz = Math.Max(1, k.Parametry.Int("DniWstecz", 14));
            var limit = Math.Max(1, k.Parametry.Int("Limit", 50));
            var maxProb = Math.Max(1, k.Parametry.Int("MaxProb", 5));
            var typDokumentu = k.Parametry.Int("TypDokumentu", 308);
            var repo = BaselinkerZadania.ZamowieniaRepo;
            var dok = (Erp.ERP ?? throw new InvalidOperationException("Brak aktywnego ERP (Erp.ERP).")).dokument;

            // Cutoff as Unix seconds: with DniWstecz=14 it is now minus 14 days, sent as the
            // confirmation-date lower bound.
            var od = (TerazDlaTestow?.Invoke() ?? DateTimeOffset.UtcNow).AddDays(-dniWstecz).ToUnixTimeSeconds();
            var pobrane = new List<BlOrder>();
            foreach (var statusId in statusy)
            {
                // The page cap is four times the per-run limit, e.g. Limit=50 allows 200 pages per
                // status.
                var porcja = klient.GetAllOrdersAsync(new GetOrdersRequest { StatusId = statusId, DateConfirmedFrom = od },
                    maxStron: limit * 4).WaitResult();
                pobrane.AddRange(porcja);
            }
            // An order can come back under more than one status, so the first copy per OrderId is
            // kept; sorting oldest-confirmed first makes the per-run limit take the oldest orders.
            pobrane = pobrane.GroupBy(z => z.OrderId).Select(g => g.First()).OrderBy(z => z.DateConfirmed).ToList();

            int utworzono = 0, przejeto = 0, bledy = 0, pominieto = 0, przetworzono = 0, kolejneBledy = 0;
            foreach (var o in pobrane)
            {
                // Every fetched order is saved before its state is checked, so the returned record
                // carries the stored state, ERP id and attempt count.
                var rec = repo.Zapisz(k.Konto.Id, o);
                if (rec.Stan == BlOrdersRepo.StanPrzetworzony || rec.Stan == BlOrdersRepo.StanAnulowane)
                {
                    pominieto++; continue;
                }
                if (rec.Stan == BlOrdersRepo.StanBlad && rec.LiczbaProb >= maxProb)
                {
                    pominieto++; continue;
                }
                // Skipped orders do not count towards the limit; the order that hits it has
                // already been saved by Zapisz.
                if (przetworzono >= limit) break; // reszta w kolejnym przebiegu
                przetworzono++;

                var opisZamowienia = $"zamówienie BL {o.OrderId}";
                // True when the document already exists from an earlier run, so a later failure in
                // this pass keeps the record sold instead of errored and no second document is
                // created.
                bool sprzedazWykonana = rec.Stan == BlOrdersRepo.StanSprzedane;
                try
                {
                    var erpId = rec.ErpId;
                    string erpNumer = "";

                    if (rec.Stan != BlOrdersRepo.StanSprzedane)
                    {
                        // Lookup by the BL order id as the foreign number and the configured type,
                        // so a document created earlier (e.g. after a save-only run) is reused.
                        var istniejacy = dok.znajdzDokumentPoNumerzeObcym(o.OrderId.ToString(), typDokumentu);
                        if (istniejacy.HasValue)
                        {
                            // przejęcie dokumentu utworzonego wcześniej dla tego zamówienia
                            erpId = istniejacy.Value.Item1; erpNumer = istniejacy.Value.Item2;
                            przejeto++;
                            k.Log.Zapisz("PRZEJECIE", null, null, null, $"{opisZamowienia} -> istniejący dokument {erpNumer}");
                        }
                        else
                        {
                            var zam = BaselinkerMapper.Mapuj(o, k.Parametry);
                            // All task parameters overwrite mapper-set options with the same key.
                            foreach (var kv in k.Parametry.Wszystkie) zam.Opcje[kv.Key] = kv.Value;
                            var res = dok.utworzDokumentZZamowieniaZewnetrznego(zam, k.Schemat.Schemat);
                            if (res.ErrStatus != 0 || res.Id == 0)
                            {
                                var powod = string.IsNullOrEmpty(res.ErrMsg) ? "ERP nie utworzył dokumentu" : res.ErrMsg;
                                // Error code 2 selects the missing-card status, any other code the
                                // general error status.
                                OznaczBlad(k, klient, repo, rec, o, powod, res.ErrStatus == ErrBrakKartoteki ? statusBrakKartoteki : statusBlad, maxProb);
                                bledy++; kolejneBledy++;
                                // kolejneBledy is reset only after a fully processed order, so the
                                // run stops after MaxBledowZRzedu failures with no success in
                                // between.
                                if (kolejneBledy >= BaselinkerZadania.MaxBledowZRzedu) { k.Wynik("Przerwano po 3 błędach z rzędu.", 1, 0, ""); break; }
                                continue;
                            }
                            erpId = res.Id; erpNumer = res.Numer ?? "";
                            utworzono++;
                            k.Log.Zapisz("UTWORZ_DOKUMENT", null, null, null, $"{opisZamowienia} -> {erpNumer}");
                        }
                        // The sold state and ERP id are stored before calling BL, so if the status
                        // update fails the next run skips document creation.
                        repo.UstawStan(rec.Id, BlOrdersRepo.StanSprzedane, erpId, typDokumentu);
                        sprzedazWykonana = true;
                    }

                    // StatusOk=0 leaves the BL status untouched; the record is still marked
                    // processed.
                    if (statusOk > 0) klient.SetOrderStatusAsync(o.OrderId, statusOk).WaitResult();
                    repo.UstawStan(rec.Id, BlOrdersRepo.StanPrzetworzony, erpId, typDokumentu);
                    kolejneBledy = 0;
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    // API errors are summarised by method and error code, others by message;
                    // cancellation is not caught and ends the run.
                    var powod = ex is BaselinkerApiException bl ? $"Baselinker {bl.Method}: {bl.ErrorCode ?? "błąd"}" : ex.Message;
                    repo.UstawStan(rec.Id, sprzedazWykonana ? BlOrdersRepo.StanSprzedane : BlOrdersRepo.StanBlad, 0, 0, powod);
                    k.Wynik($"{opisZamowienia}: {powod}", 1, (int)o.OrderId);
                    bledy++; kolejneBledy++;
                    if (kolejneBledy >= BaselinkerZadania.MaxBledowZRzedu) { k.Wynik("Przerwano po 3 błędach z rzędu.", 1, 0, ""); break; }
                }
            }

            // The third argument carries only the created count, while the return value also
            // includes taken-over documents.
            k.Wynik(pobrane.Count == 0
                    ? $"Brak zamówień do importu w statusach {string.Join(",", statusy)}"
                    : $"Zamówienia BL: pobrano {pobrane.Count}, utworzono {utworzono}, przejęto istniejące {przejeto}, błędów {bledy}, pominięto {pominieto}",
                0, utworzono, $"konto {k.Konto.Nazwa}");
            return utworzono + przejeto;
        }

        /// <summary>Import TYLKO zapisu zamówień w repozytorium, bez tworzenia dokumentów ERP. Parametry:
        /// StatusyZapisu=CSV (puste = wszystkie statusy), DniWstecz, Limit. Późniejszy właściwy import
        /// przejmuje istniejące dokumenty po numerze obcym.</summary>
        public static int ZapiszBezDokumentow(IntegracjaKontekst k, BaselinkerClient klient)
        {
            var statusy = k.Parametry.ListaInt("StatusyZapisu");
            var dniWstecz = Math.Max(1, k.Parametry.Int("DniWstecz", 14));
            // Here Limit is the page cap itself, default 1000; saved records are not capped per
            // run.
            var limit = Math.Max(1, k.Parametry.Int("Limit", 1000));
            var od = (TerazDlaTestow?.Invoke() ?? DateTimeOffset.UtcNow).AddDays(-dniWstecz).ToUnixTimeSeconds();

            var pobrane = new List<BlOrder>();
            // An empty StatusyZapisu list becomes a single null status, i.e. one request without a
            // status filter.
            foreach (var statusId in statusy.Count > 0 ? statusy.Select(s => (int?)s) : new int?[] { null })
                pobrane.AddRange(klient.GetAllOrdersAsync(new GetOrdersRequest { StatusId = statusId, DateConfirmedFrom = od },
                    maxStron: limit).WaitResult());
            pobrane = pobrane.GroupBy(z => z.OrderId).Select(g => g.First()).OrderBy(z => z.DateConfirmed).ToList();

            var repo = BaselinkerZadania.ZamowieniaRepo;
            int zapisano = 0, bledy = 0;
            foreach (var o in pobrane)
            {
                try { repo.Zapisz(k.Konto.Id, o); zapisano++; }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    k.Wynik($"zamówienie BL {o.OrderId} (tylko zapis): {ex.Message}", 1, checked((int)o.OrderId));
                    // bledy is never reset, so three write failures in total stop the loop, not
                    // three in a row.
                    if (++bledy >= 3) { k.Wynik("Przerwano po 3 błędach zapisu.", 1, 0, ""); break; }
                }
            }
            k.Wynik($"Zamówienia BL (tylko zapis, bez dokumentów ERP): pobrano {pobrane.Count}, zapisano {zapisano}" + (bledy > 0 ? $", błędów {bledy}" : ""),
                0, 0, $"konto {k.Konto.Nazwa}");
            return zapisano;
        }

        /// <summary>
        /// The error state is stored before any BL call, so the local failure is kept even if BL
        /// cannot be reached.
        /// </summary>
        private static void OznaczBlad(IntegracjaKontekst k, BaselinkerClient klient, BlOrdersRepo repo,
            BlZamowienieRekord rec, BlOrder o, string powod, int statusZwrotny, int maxProb)
        {
            repo.UstawStan(rec.Id, BlOrdersRepo.StanBlad, 0, 0, powod);
            k.Wynik($"zamówienie BL {o.OrderId}: {powod}", 1, (int)o.OrderId);
            // Status błędu w BL ustawiamy tylko przy pierwszej próbie.
            if (statusZwrotny > 0 && rec.LiczbaProb == 0 && o.OrderStatusId != statusZwrotny)
            {
                // LiczbaProb is the count read at Zapisz, before this failure; API and transport
                // errors here are only logged, so they do not reach the caller's catch.
                try { klient.SetOrderStatusAsync(o.OrderId, statusZwrotny).WaitResult(); }
                catch (Exception ex) when (ex is BaselinkerApiException or ApiTransportException)
                { k.Log.Zapisz("STATUS_BLAD", null, null, null, null, $"nie udało się ustawić statusu błędu w BL: {ex.Message}"); }
            }
        }
    }
}
