/*
 * Checks documents that were already sent to EasyShip against their current state there, and
 * creates an ERP document from the quantities EasyShip reports as realized. Wykonaj validates the
 * schema configuration and loads the header rows from the schema's header query into the shared
 * dsDokument, optionally narrowed to one document. For each row it reads the stored shipment
 * record through EasyshipRepo and hands it to Sprawdz. Sprawdz moves the state from Wyslane to
 * Zrealizowane and then to Zakonczone, calls UtworzDokument for the ERP document and stores the
 * tracking number. Every outcome goes through Wynik to the log and to the ERP results list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DokumentLibraryCore.Integracje;
using IntegrationClients.Easyship;

namespace DokumentLibraryCore.Easyship
{
    /// <summary>Stan wysyłki dokumentu do EasyShip (dbo.EasyshipZamowienia.Esz_Stan, TINYINT).</summary>
    public enum EasyshipStan : byte
    {
        /// <summary>
        /// Stored as a TINYINT. Wykonaj skips Wysylanie, because it is below Wyslane, and it also
        /// skips BladWysylki and Przekazana.
        /// </summary>
        Wysylanie = 1,
        Wyslane = 2,
        BladWysylki = 3,
        Zrealizowane = 4,
        Zakonczone = 5,
        Przekazana = 6,
    }

    /// <summary>
    /// Import z EasyShip: dla dokumentów z zapytania nagłówków schematu, już wysłanych (EasyshipRepo),
    /// odczyt zamówienia w EasyShip, zapis statusu WMS, po realizacji zapis zrealizowanych pozycji
    /// i utworzenie z nich dokumentu ERP, a gdy kurier ma paczkę — numer listu i link śledzenia.
    /// </summary>
    public sealed class EasyshipSync
    {
        /// <summary>
        /// Compared case-insensitively; a null status is compared as "", so it never counts as
        /// realized.
        /// </summary>
        private static readonly string[] StatusyZrealizowane = { "REALIZED", "SHIPPED" };

        private readonly dsDokument _dokument;
        private readonly dsSchematyImportu.ImportSchematRow _schemat;

        public EasyshipSync(dsDokument dokument, dsSchematyImportu.ImportSchematRow schemat)
        {
            _dokument = dokument;
            _schemat = schemat;
        }

        /// <summary>
        /// Returns the number of ERP documents created in this run, not the number of headers
        /// checked, so a run that only updates statuses returns 0.
        /// </summary>
        public int Wykonaj(int impRecordId)
        {
            var konfig = EasyshipKonfig.Z(_schemat);
            string bladKonfig = konfig.Blad();
            if (bladKonfig != null)
            {
                // A configuration error reports one failed result under the requested id and
                // returns before any connection is opened.
                Wynik(impRecordId, "", "Błąd konfiguracji schematu " + _schemat.Isc_Id + ": " + bladKonfig, 0, 1);
                return 0;
            }
            // The remote connection is opened before the header query runs; the headers and the
            // repository below both use Erp.conn.
            Erp.PolaczRemoteSql(_schemat);
            string query = dsSchematyImportu.prepareNagQuery(_schemat, "");
            if (impRecordId > 0)
            {
                // Narrows the run to one document. For example, with impRecordId 15 the condition
                // "<id column> = 15" is added through DolozWarunek, and the column is taken from
                // the query text. A value of 0 or less keeps every row.
                query = dsSchematyImportu.DolozWarunek(query, EasyshipKonfig.KolumnaIdDokumentu(query) + " = " + impRecordId);
            }
            try
            {
                _dokument.getNagFromDataBase(Erp.conn, query, true);
            }
            catch (Exception ex)
            {
                Wynik(impRecordId, "", "Błąd odczytu dokumentów z Isc_ImpNagQuery schematu " + _schemat.Isc_Id + ": " + ex.Message, 0, 1);
                return 0;
            }

            var repo = new EasyshipRepo(Erp.conn);
            int utworzone = 0;
            // Iterates over a list copy of the rows.
            foreach (var nag in _dokument.Naglowki.Rows.Cast<dsDokument.NaglowkiRow>().ToList())
            {
                var info = repo.Pobierz(nag.TrN_TrNID);
                // Continues only for Wyslane, Zrealizowane and Zakonczone. Zrealizowane means an
                // earlier document attempt did not finish. Zakonczone means only the tracking
                // number may still be missing.
                if (info == null || info.EspOrderId == null || info.Stan < EasyshipStan.Wyslane || info.Stan == EasyshipStan.BladWysylki
                    || info.Stan == EasyshipStan.Przekazana)
                {
                    continue;
                }
                try
                {
                    if (Sprawdz(nag, info, repo, konfig)) utworzone++;
                }
                catch (Exception ex)
                {
                    // A failure in one document is reported with error 1, and the loop moves on to
                    // the next header.
                    Wynik(nag.TrN_TrNID, nag.TrN_NumerPelny, ex.Message, 0, 1);
                }
            }
            return utworzone;
        }

        /// <summary>Jeden dokument; true, gdy powstał z niego dokument ERP.</summary>
        private bool Sprawdz(dsDokument.NaglowkiRow nag, EasyshipZamowienieInfo info, EasyshipRepo repo, EasyshipKonfig k)
        {
            int trnId = nag.TrN_TrNID;
            string numer = nag.TrN_NumerPelny;
            // The company filter is sent only when it is configured. The returned orders are then
            // matched on EspOrderId, and a null result from the client is treated like "not
            // found".
            var filtr = new EasyshipOrder { OrderNb = info.OrderNb, CompanyName = string.IsNullOrEmpty(k.Company) ? null : k.Company, OrderType = EasyshipMapper.OrderTypeOutbound };
            var zamowienie = k.Klient().GetOrdersSqlAsync(filtr).GetAwaiter().GetResult()?.FirstOrDefault(o => o.Id == info.EspOrderId);
            if (zamowienie == null)
            {
                Wynik(trnId, numer, "Zamówienia " + info.EspOrderId + " (" + info.OrderNb + ") nie ma w EasyShip", 0, 1);
                return false;
            }

            bool zrealizowane = StatusyZrealizowane.Contains(zamowienie.Status ?? "", StringComparer.OrdinalIgnoreCase);
            var stan = info.Stan;
            // Only a move from Wyslane to a realized status stores the new state and the realized
            // lines, which become an empty list when EasyShip returns null. In every other case
            // only the status text is saved, with no new state.
            if (stan == EasyshipStan.Wyslane && zrealizowane)
            {
                repo.ZapiszStatusWms(info.Id, zamowienie.Status, EasyshipStan.Zrealizowane);
                repo.ZapiszRealizacje(info.Id, zamowienie.EspOrderLines ?? new List<EasyshipOrderLine>());
                stan = EasyshipStan.Zrealizowane;
            }
            else
            {
                repo.ZapiszStatusWms(info.Id, zamowienie.Status, null);
            }

            bool utworzony = false;
            if (stan == EasyshipStan.Zrealizowane)
            {
                // The lines are read back from the repository, so a document left at Zrealizowane
                // by an earlier run uses the lines that were stored then.
                var wynik = UtworzDokument(repo.PobierzRealizacje(info.Id), info, zamowienie, k);
                if (wynik.ErrStatus != 0 || wynik.Id == 0)
                {
                    // A result with Id 0 and ErrStatus 0 is still a failure and is reported with
                    // status 1. OznaczDokument is skipped.
                    Wynik(trnId, numer, "Dokument z realizacji EasyShip nie powstał: " + wynik.ErrMsg, 0, wynik.ErrStatus == 0 ? 1 : wynik.ErrStatus);
                    return false;
                }
                repo.OznaczDokument(info.Id, wynik.Id, wynik.Numer);
                Wynik(trnId, numer, "Zrealizowane w EasyShip, utworzono dokument " + wynik.Numer, wynik.Id);
                // Moves the local state forward so that the tracking check below can run in the
                // same pass.
                stan = EasyshipStan.Zakonczone;
                utworzony = true;
            }
            if (stan == EasyshipStan.Zakonczone && !string.IsNullOrWhiteSpace(zamowienie.TrackingNumber))
            {
                repo.OznaczPrzesylke(info.Id, zamowienie.TrackingNumber.Trim(), zamowienie.TrackingUrl);
                Wynik(trnId, numer, "Przesyłka " + zamowienie.TrackingNumber.Trim() + " przekazana kurierowi");
            }
            // True only when a document was created in this call; storing the tracking number
            // alone does not count.
            return utworzony;
        }

        /// <summary>Dokument ERP z zrealizowanych ilości (typ z parametru TypDokumentu, domyślnie 306 — WZ).</summary>
        private dsSchematyImportu.ImportResoult UtworzDokument(List<EasyshipRealizacja> realizacje, EasyshipZamowienieInfo info, EasyshipOrder zamowienie, EasyshipKonfig k)
        {
            // The external order carries the EasyShip id and the order number, with "" when the
            // number is missing. The order date is the time of this run.
            var zz = new ZamowienieZewnetrzne
            {
                System = "EASYSHIP",
                ZewnetrznyId = zamowienie.Id.ToString(),
                NumerObcy = info.OrderNb ?? "",
                DataZamowienia = DateTime.Now,
            };
            // The document type comes from the schema parameter TypDokumentu, and "306" is used
            // when that parameter is not set.
            zz.Opcje["TypDokumentu"] = k.Parametr("TypDokumentu", "306");
            foreach (var r in realizacje.Where(r => r.IloscZrealizowana > 0))
            {
                // The product code is put into both Kod and Ean. Lines with a zero or negative
                // realized quantity are left out above.
                zz.Pozycje.Add(new PozycjaZamowieniaZewnetrznego { ZewnetrznyId = r.TrEId.ToString(), Kod = r.TwrKod, Ean = r.TwrKod, Ilosc = r.IloscZrealizowana });
            }
            if (zz.Pozycje.Count == 0)
            {
                // No positive lines gives Id 0 with ErrStatus 1, and Sprawdz reports this as a
                // failure.
                return new dsSchematyImportu.ImportResoult(0, "", 1) { ErrMsg = "brak zrealizowanych pozycji" };
            }
            // The base dsDokument throws NotSupportedException here. Wykonaj catches it and
            // reports it for this document.
            return _dokument.utworzDokumentZZamowieniaZewnetrznego(zz, _schemat);
        }

        private void Wynik(int trnId, string numer, string msg, int noweId = 0, int blad = 0)
        {
            // Level 4 when blad is non-zero, otherwise level 3. The results list is skipped when
            // no ERP instance or list exists.
            Log.LogAdd("Easyship import [" + numer + "]: " + msg, blad != 0 ? 4 : 3);
            Erp.ERP?.ResultsList?.AddInfo(trnId, 0, numer, msg, noweId, "", blad);
        }
    }
}
