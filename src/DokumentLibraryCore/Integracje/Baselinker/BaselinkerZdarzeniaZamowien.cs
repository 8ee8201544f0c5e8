/*
 * Turns stored Baselinker order events into local actions for orders already saved in the
 * repository. Anulowania reads deletion and status-change events and decides from the event type
 * or the current BL status whether an order is cancelled. It then marks the record cancelled and
 * reports the ERP document's state so an operator can cancel it. Przesylki groups package events
 * per order, stores the packages from the API and writes the first courier number to the order
 * record and optionally to the ERP document. Events are marked processed once handled; in
 * Przesylki, groups that fail on the API stay open for the next run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using IntegrationClients.Baselinker;
using IntegrationClients.Http;

namespace DokumentLibraryCore.Integracje.Baselinker
{
    /// <summary>Obsługa zdarzeń zamówień BL: anulowania i przesyłki. Zdarzenia pobierane z repozytorium
    /// dotyczą tylko zamówień zapisanych lokalnie. Anulowania trafiają wyłącznie do wyniku zadania —
    /// dokument w ERP anuluje operator ręcznie.</summary>
    public static class BaselinkerZdarzeniaZamowien
    {
        public const int ZdarzenieUsuniecie = 4;       // usunięcie zamówienia w BL
        /// <summary>
        /// Package event type read by Przesylki.
        /// </summary>
        public const int ZdarzeniePaczka = 9;

        /// <summary>Zdarzenie zmiany statusu zamówienia w BL.</summary>
        public const int ZdarzenieZmianaStatusu = 18;

        /// <summary>Anulowania zamówień: usunięcie zamówienia albo zmiana statusu na jeden ze StatusyAnulowane
        /// (status dociągany z API). Wynik zadania = liczba wykrytych anulowań.</summary>
        public static int Anulowania(IntegracjaKontekst k, BaselinkerClient klient)
        {
            var statusyAnulowane = new HashSet<int>(k.Parametry.ListaInt("StatusyAnulowane"));
            var limit = Math.Max(1, k.Parametry.Int("Limit", 200));
            var repo = BaselinkerZadania.Repozytorium;
            var repoZam = BaselinkerZadania.ZamowieniaRepo;
            var dok = (Erp.ERP ?? throw new InvalidOperationException("Brak aktywnego ERP (Erp.ERP).")).dokument;

            var zdarzenia = repo.PobierzZdarzenia(k.Konto.Id, new[] { ZdarzenieUsuniecie, ZdarzenieZmianaStatusu }, limit);
            int wykryte = 0;
            // Orders already reported as cancelled in this run; their later events are just
            // closed.
            var juzRozpatrzone = new HashSet<long>();
            foreach (var z in zdarzenia)
            {
                var rek = z.OrderId == 0 ? null : repoZam.Znajdz(k.Konto.Id, z.OrderId);
                // Events with no local record, no ERP document or an already cancelled record are
                // closed without action.
                if (rek == null || rek.ErpId <= 0 || rek.Stan == BlOrdersRepo.StanAnulowane || juzRozpatrzone.Contains(z.OrderId))
                { repo.OznaczZdarzeniePrzetworzone(z.Id); continue; }

                bool anulowane = z.LogType == ZdarzenieUsuniecie;
                if (!anulowane && statusyAnulowane.Count > 0)
                {
                    // Reads the order's current BL status, not its status at event time; an empty
                    // response means not cancelled. Without StatusyAnulowane, status-change events
                    // never count.
                    var bl = klient.GetOrdersAsync(new GetOrdersRequest { OrderId = z.OrderId }).WaitResult();
                    anulowane = bl.Count > 0 && statusyAnulowane.Contains(bl[0].OrderStatusId);
                }
                if (anulowane)
                {
                    // Dokument w ERP anuluje operator; tu tylko oznaczenie lokalne i zgłoszenie w wyniku zadania.
                    var st = dok.pobierzStatusDokumentu(rek.ErpId);
                    // Three outcomes: document missing in ERP, already cancelled, or needing
                    // manual cancellation.
                    var opisStanu = !st.Istnieje ? $"dokument {rek.ErpId} nie istnieje w ERP"
                        : st.Anulowany ? $"dokument {st.Numer} jest już anulowany"
                        : $"dokument {st.Numer} WYMAGA RĘCZNEGO ANULOWANIA w ERP";
                    repoZam.UstawStan(rek.Id, BlOrdersRepo.StanAnulowane);
                    juzRozpatrzone.Add(z.OrderId);
                    // Flagged as an error only when the document exists and is not cancelled, i.e.
                    // when manual action is needed.
                    k.Wynik($"Zamówienie BL {z.OrderId} anulowane: {opisStanu}", st.Istnieje && !st.Anulowany ? 1 : 0, (int)z.OrderId);
                    wykryte++;
                }
                // Every event reaching here is closed, whether or not it meant a cancellation.
                repo.OznaczZdarzeniePrzetworzone(z.Id);
            }
            k.Wynik($"Anulowania BL: zdarzeń {zdarzenia.Count}, zgłoszono anulowań {wykryte}",
                0, wykryte, $"konto {k.Konto.Nazwa}");
            return wykryte;
        }

        /// <summary>Paczki zamówień: zapis paczek w repozytorium i — przy ListDoERP — pierwszy numer paczki
        /// kuriera jako numer listu przewozowego dokumentu ERP. Błąd API zostawia zdarzenia do ponowienia.</summary>
        public static int Przesylki(IntegracjaKontekst k, BaselinkerClient klient)
        {
            bool listDoERP = k.Parametry.Flaga("ListDoERP", true);
            var limit = Math.Max(1, k.Parametry.Int("Limit", 200));

            var repo = BaselinkerZadania.Repozytorium;
            var repoZam = BaselinkerZadania.ZamowieniaRepo;
            var dok = (Erp.ERP ?? throw new InvalidOperationException("Brak aktywnego ERP (Erp.ERP).")).dokument;

            var zdarzenia = repo.PobierzZdarzenia(k.Konto.Id, new[] { ZdarzeniePaczka }, limit);
            int wykryte = 0, bledy = 0;
            // kilka zdarzeń tego samego zamówienia obsługujemy raz i zamykamy wszystkie naraz
            foreach (var grupa in zdarzenia.GroupBy(z => z.OrderId)
                .Select(g => (ost: g.OrderByDescending(z => z.LogId).First(), wszystkie: g.ToList())))
            {
                // All events in a group share one OrderId; a group with OrderId 0 or no local
                // record is closed without an API call.
                var rek = grupa.ost.OrderId == 0 ? null : repoZam.Znajdz(k.Konto.Id, grupa.ost.OrderId);
                if (rek == null) { Zamknij(repo, grupa.wszystkie); continue; }
                try
                {
                    var paczki = klient.GetOrderPackagesAsync(grupa.ost.OrderId).WaitResult();
                    string doListu = null;
                    foreach (var p in paczki)
                    {
                        // Counts only packages the repository reports as new or changed.
                        if (repo.ZapiszPaczke(k.Konto.Id, grupa.ost.OrderId, rek.Id, p)) wykryte++;
                        // The first non-blank courier number in API order, trimmed, becomes the
                        // waybill number.
                        if (!string.IsNullOrWhiteSpace(p.CourierPackageNr) && doListu == null)
                            doListu = p.CourierPackageNr.Trim();
                    }
                    if (doListu != null)
                    {
                        repo.UstawNrListuZamowienia(rek.Id, doListu);
                        // ERP is updated only with ListDoERP (default true) and a known ERP
                        // document id.
                        if (listDoERP && rek.ErpId > 0) dok.zapiszNumerListu(rek.ErpId, null, doListu);
                    }
                    Zamknij(repo, grupa.wszystkie);
                }
                catch (Exception ex) when (ex is BaselinkerApiException or ApiTransportException or NotSupportedException)
                {
                    // Events of a failed group stay open for retry; errors count in total, not in
                    // a row, and other exception types propagate out of the task.
                    bledy++;
                    k.Wynik($"Paczki zamówienia BL {grupa.ost.OrderId}: {ex.Message}", 1, (int)grupa.ost.OrderId);
                    if (bledy >= 3) { k.Wynik("Przerwano po 3 błędach.", 1, 0, ""); break; }
                }
            }
            k.Wynik($"Przesyłki BL: zdarzeń {zdarzenia.Count}, nowych/zmienionych numerów {wykryte}" + (bledy > 0 ? $", błędów {bledy}" : ""),
                0, wykryte, $"konto {k.Konto.Nazwa}");
            return wykryte;
        }

        private static void Zamknij(BaselinkerRepo repo, List<BaselinkerRepo.ZdarzenieDoPrzetworzenia> lista)
        {
            foreach (var z in lista) repo.OznaczZdarzeniePrzetworzone(z.Id);
        }
    }
}
