/*
 * Reads document headers from the ERP database with the schema's header query, narrowed to one
 * document when an id is given, and sends each one to EasyShip as an order. For each document, a
 * tracking row in EasyshipRepo is marked as sending before the API call and then as sent or
 * failed. That lets a later pass detect an interrupted attempt and look the order up by its number
 * before sending it again. Outcomes go to the log and the ERP results list through Wynik, and the
 * schema's export markers are set through updateAfterImport or updateAfterError.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using IntegrationClients.Easyship;
using Microsoft.Data.SqlClient;
using Newtonsoft.Json;

namespace DokumentLibraryCore.Easyship
{
    /// <summary>
    /// Eksport dostaw do EasyShip. Tryb cykliczny (impRecordId == 0) albo eksport jednego dokumentu
    /// (impRecordId > 0). Stan wysyłki śledzony w EasyshipRepo.
    /// </summary>
    public sealed class EasyshipEksport
    {
        /// <summary>
        /// These paths are only written into repo.Log entries as labels; the client calls below do
        /// not receive them.
        /// </summary>
        private const string UrlCreateOrder = "api/Orders/Create/Order";
        private const string UrlGetOrdersSql = "api/Orders/Get/Orders/Sql";

        private readonly dsDokument _dokument;
        private readonly dsSchematyImportu.ImportSchematRow _schemat;

        /// <summary>
        /// Drops null properties so the logged request and response JSON stays short; used only for
        /// logging and the repo log, not for the call itself.
        /// </summary>
        private static readonly JsonSerializerSettings JsonLog = new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore };

        public EasyshipEksport(dsDokument dokument, dsSchematyImportu.ImportSchematRow schemat)
        {
            _dokument = dokument;
            _schemat = schemat;
        }

        /// <summary>
        /// impRecordId 0 runs the cyclic pass and a positive id exports just that document; returns
        /// the number of documents sent or taken over, and 0 after a config, connection or read
        /// error has been reported.
        /// </summary>
        public int Wykonaj(string parms, int impRecordId)
        {
            // Configuration is validated before any ERP connection is opened, so a bad schema
            // never reaches the database.
            var konfig = EasyshipKonfig.Z(_schemat);
            string bladKonfig = konfig.Blad();
            if (bladKonfig != null)
            {
                Wynik(impRecordId, "", "Błąd konfiguracji schematu " + _schemat.Isc_Id + ": " + bladKonfig, 0, 1);
                return 0;
            }

            Erp.PolaczRemoteSql(_schemat);
            SqlConnection conn = Erp.conn;
            if (conn == null)
            {
                Wynik(impRecordId, "", "Brak połączenia z bazą ERP", 0, 1);
                return 0;
            }

            string query = dsSchematyImportu.prepareNagQuery(_schemat, parms);
            if (impRecordId > 0)
            {
                // Eksport jednego dokumentu: filtr dokumentu dokładany do zapytania nagłówków.
                query = dsSchematyImportu.DolozWarunek(query, EasyshipKonfig.KolumnaIdDokumentu(query) + " = " + impRecordId);
            }
            Log.LogAdd("Easyship eksport: " + query, 4);

            try
            {
                // Fills _dokument.Naglowki, which the loop below iterates; any exception here
                // aborts the whole run.
                _dokument.getNagFromDataBase(conn, query, true);
            }
            catch (Exception ex)
            {
                Wynik(impRecordId, "", "Błąd odczytu dokumentów z Isc_ImpNagQuery schematu " + _schemat.Isc_Id + ": " + ex.Message, 0, 1);
                return 0;
            }

            var nagi = _dokument.Naglowki.Rows.Cast<dsDokument.NaglowkiRow>().ToList();
            Log.LogAdd("Easyship eksport: dokumentów do wysłania " + nagi.Count, 3);
            // An empty result is normal in cyclic mode; only a requested single document is
            // reported as not matching.
            if (nagi.Count == 0 && impRecordId > 0)
            {
                Wynik(impRecordId, "", "Dokument nie spełnia warunków schematu (już wysłany, niezatwierdzony, zrealizowany?)");
            }

            var repo = new EasyshipRepo(conn);
            int ok = 0;
            int odlozone = 0;
            // Each document has its own try/catch so one failure does not stop the rest;
            // exceptions reaching the catch skip PoBledzie, so updateAfterError is not called for
            // them.
            foreach (var nag in nagi)
            {
                // Odkładanie na dane zamówienia Baselinkera tylko w trybie cyklicznym (impRecordId == 0).
                if (impRecordId == 0 && EasyshipMapper.CzekaNaDaneBl(nag, konfig))
                {
                    odlozone++;
                    Log.LogAdd("Easyship eksport [" + nag.TrN_NumerPelny + "]: odłożone — brak danych zamówienia Baselinkera w blOrders", 3);
                    continue;
                }
                try
                {
                    if (WyslijJeden(nag, conn, repo, konfig)) ok++;
                }
                catch (Exception ex)
                {
                    Log.LogAdd("Easyship eksport: nieoczekiwany błąd dla " + nag.TrN_NumerPelny + ": " + ex, 4);
                    Wynik(nag.TrN_TrNID, nag.TrN_NumerPelny, "Nieoczekiwany błąd: " + ex.Message, 0, 1);
                }
            }

            if (odlozone > 0)
            {
                // One summary entry with trnId 0 covers all deferred documents instead of one per
                // document.
                Wynik(0, "", "Odłożono " + odlozone + " RO z Baselinkera — czekają na dane zamówienia (BL_ZAMOWIENIA z TylkoZapis=1), najwyżej " + konfig.CzekajNaDaneBlMin + " min od zatwierdzenia");
            }
            return ok;
        }

        /// <summary>
        /// Returns true only when an EasyShip order id is known, either newly created or found from
        /// an earlier uncertain attempt.
        /// </summary>
        private bool WyslijJeden(dsDokument.NaglowkiRow nag, SqlConnection conn, EasyshipRepo repo, EasyshipKonfig k)
        {
            int trnId = nag.TrN_TrNID;
            string numer = nag.TrN_NumerPelny;
            var klient = k.Klient();

            // Pozycje dokumentu do sprawdzenia kompletności.
            _dokument.getElemFromDataBase(conn, trnId, 0, "", "", _schemat.Isc_ImpElemQuery);

            var braki = new List<string>();
            EasyshipOrder zamowienie = EasyshipMapper.ZbudujZamowienie(nag, _dokument.Elements, k, braki);
            // Falls back to the full document number when the mapper sets no order number; this
            // value is used to match the API response.
            string orderNb = zamowienie.OrderNb ?? numer;

            // Stan zapasowy: poprzednia próba mogła zostać przerwana między "Wysylanie" a zapisem wyniku
            // (restart) — zanim wyślemy kolejną, sprawdzamy czy zamówienie nie weszło.
            EasyshipZamowienieInfo istniejace = repo.Pobierz(trnId);
            // Only a record still in Wysylanie after at least one attempt is checked; the stored
            // order number is preferred so the lookup uses what was actually sent earlier.
            if (istniejace != null && istniejace.Stan == EasyshipStan.Wysylanie && istniejace.LiczbaProb > 0)
            {
                int? znaleziony = ZnajdzIstniejace(klient, repo, istniejace.Id, trnId, istniejace.OrderNb ?? orderNb, k);
                if (znaleziony != null)
                {
                    repo.OznaczWyslane(istniejace.Id, znaleziony.Value, null);
                    repo.ZapiszPozycje(istniejace.Id, zamowienie.EspOrderLines);
                    dsSchematyImportu.updateAfterImport(trnId, new dsSchematyImportu.ImportResoult(znaleziony.Value, numer, 0) { ErrMsg = "" }, _schemat);
                    Wynik(trnId, numer, "Zamówienie było już w EasyShip (poprzednia próba niepewna) — przejęto id", znaleziony.Value);
                    return true;
                }
            }

            string numerObcy = (nag.Table.Columns.Contains("Es_NumerObcy") && !nag.IsNull("Es_NumerObcy"))
                ? Convert.ToString(nag["Es_NumerObcy"]) ?? ""
                : "";
            // The record is marked as sending before validation and the call, and the returned id
            // is used for every later update of this attempt.
            int eszId = repo.OznaczWysylanie(_schemat.Isc_Id, trnId, numer, numerObcy, orderNb, zamowienie.Courier ?? "");
            string request = JsonConvert.SerializeObject(new List<EasyshipOrder> { zamowienie }, JsonLog);

            // Missing data is recorded as BladWysylki without calling the API, but the built
            // request is still logged for diagnosis.
            if (braki.Count > 0)
            {
                string msg = "Dane dokumentu niekompletne: " + string.Join("; ", braki);
                repo.OznaczBlad(eszId, EasyshipStan.BladWysylki, msg);
                repo.Log(eszId, trnId, "CREATE_ORDER", null, null, request, null, msg);
                PoBledzie(trnId, numer, msg);
                return false;
            }

            List<EasyshipOrder> wynik;
            try
            {
                // The async call is waited on synchronously; exceptions other than
                // EasyshipApiException propagate to the catch in Wykonaj.
                wynik = klient.CreateOrderAsync(new List<EasyshipOrder> { zamowienie }, k.SendToWms, k.Location).GetAwaiter().GetResult();
            }
            catch (EasyshipApiException ex)
            {
                // 4xx = odrzucenie walidacji — retry sensowne dopiero po poprawieniu danych.
                bool odrzucenieWalidacji = ex.StatusCode >= 400 && ex.StatusCode < 500;
                repo.Log(eszId, trnId, "CREATE_ORDER", UrlCreateOrder, ex.StatusCode, request, ex.RawBody, ex.Message);
                // Example: 422 leaves BladWysylki, while 503 or a status outside 4xx leaves
                // Wysylanie, so the next pass first checks whether the order arrived.
                repo.OznaczBlad(eszId, odrzucenieWalidacji ? EasyshipStan.BladWysylki : EasyshipStan.Wysylanie, ex.Message);
                PoBledzie(trnId, numer, ex.Message);
                return false;
            }

            string response = JsonConvert.SerializeObject(wynik, JsonLog);
            // Prefers an entry with the same order number and a nonzero id, else any entry with a
            // nonzero id; id 0 counts as not created.
            EasyshipOrder utworzone = wynik?.FirstOrDefault(o => o.OrderNb == orderNb && o.Id != 0) ?? wynik?.FirstOrDefault(o => o.Id != 0);
            // A null or id-less response is treated as uncertain and kept in Wysylanie, not as a
            // rejection.
            if (utworzone == null)
            {
                repo.Log(eszId, trnId, "CREATE_ORDER", UrlCreateOrder, null, request, response, "API nie zwróciło id zamówienia (odpowiedź pusta) — weryfikacja w następnym przebiegu");
                repo.OznaczBlad(eszId, EasyshipStan.Wysylanie, "API nie zwróciło id zamówienia (odpowiedź pusta) — weryfikacja w następnym przebiegu");
                PoBledzie(trnId, numer, "API nie zwróciło id zamówienia (odpowiedź pusta) — weryfikacja w następnym przebiegu");
                return false;
            }

            // 201 is logged as a fixed value; the real status code is not available here.
            repo.Log(eszId, trnId, "CREATE_ORDER", UrlCreateOrder, 201, request, response, null);
            repo.OznaczWyslane(eszId, utworzone.Id, utworzone.Status);
            repo.ZapiszPozycje(eszId, zamowienie.EspOrderLines ?? new List<EasyshipOrderLine>());

            // Znacznik Isc_Eksport jak przy każdym normalnym eksporcie.
            var wynikEksportu = new dsSchematyImportu.ImportResoult(utworzone.Id, numer, 0) { ErrMsg = "" };
            dsSchematyImportu.updateAfterImport(trnId, wynikEksportu, _schemat);
            // The after-query error from updateAfterImport is passed on as the extra info text of
            // the result entry.
            Wynik(trnId, numer, "Wysłano do EasyShip, id " + utworzone.Id + ", status " + (utworzone.Status ?? "-"), utworzone.Id, 0, wynikEksportu.AfterQueryError);
            return true;
        }

        /// <summary>Szuka zamówienia w EasyShip po numerze.</summary>
        private int? ZnajdzIstniejace(EasyshipClient klient, EasyshipRepo repo, int eszId, int trnId, string numer, EasyshipKonfig k)
        {
            // The filter is the order number, the company (null when Company is empty) and the
            // outbound order type. The method returns the id of the first entry with exactly that
            // number and a nonzero id, or null. API errors are logged and rethrown to the caller.
            var filtrNumeru = new EasyshipOrder
            {
                OrderNb = numer,
                CompanyName = string.IsNullOrEmpty(k.Company) ? null : k.Company,
                OrderType = EasyshipMapper.OrderTypeOutbound,
            };
            try
            {
                var lista = klient.GetOrdersSqlAsync(filtrNumeru).GetAwaiter().GetResult();
                var znaleziony = lista?.FirstOrDefault(o => o.OrderNb == numer && o.Id != 0);
                repo.Log(eszId, trnId, "GET_ORDERS_SQL", UrlGetOrdersSql, 200,
                    JsonConvert.SerializeObject(filtrNumeru, JsonLog), znaleziony == null ? "brak" : JsonConvert.SerializeObject(znaleziony, JsonLog));
                return znaleziony?.Id;
            }
            catch (EasyshipApiException ex)
            {
                repo.Log(eszId, trnId, "GET_ORDERS_SQL", UrlGetOrdersSql, ex.StatusCode, JsonConvert.SerializeObject(filtrNumeru, JsonLog), ex.RawBody, ex.Message);
                throw;
            }
        }

        /// <summary>Zapisuje błąd eksportu konkretnego dokumentu.</summary>
        private void PoBledzie(int trnId, string numer, string msg)
        {
            // New id 0 and ErrStatus 1 mark the document as failed for updateAfterError.
            var wynik = new dsSchematyImportu.ImportResoult(0, numer, 0) { ErrStatus = 1, ErrMsg = msg };
            dsSchematyImportu.updateAfterError(trnId, wynik, _schemat);
            Wynik(trnId, numer, msg, 0, 1);
        }

        /// <summary>Wpis do logu i do listy wyników ERP.</summary>
        private void Wynik(int trnId, string numer, string msg, int noweId = 0, int blad = 0, string info = null)
        {
            // Level 4 for errors, 3 for informational messages.
            Log.LogAdd("Easyship eksport [" + numer + "]: " + msg, blad != 0 ? 4 : 3);
            // Without an ERP results list, the message only goes to the log.
            Erp.ERP?.ResultsList?.AddInfo(trnId, 0, numer, msg, noweId, info ?? "", blad);
        }
    }
}
