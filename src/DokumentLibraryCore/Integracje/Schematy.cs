/*
 * Routes schema execution to registered handlers. SchematKontekst carries the engine, the schema
 * row and an optional document and goods to a handler. SchematDispatcher keeps one process-wide,
 * lock-guarded map from (rodzaj, kierunek, typ) to factories, and Rejestr fills it with the
 * built-in entries. SprobujWykonac builds a new handler from the context on every call, runs it,
 * and returns its result through the out parameter.
 */
using System;
using System.Collections.Generic;
using DokumentLibraryCore;

namespace DokumentLibraryCore.Integracje
{
    /// <summary>
    /// Co handler schematu dostaje przy wykonaniu: silnik, wiersz schematu oraz
    /// opcjonalnie dokument i towary.
    /// </summary>
    public sealed class SchematKontekst
    {
        public SchematKontekst(Erp erp, dsSchematyImportu.ImportSchematRow schemat)
        {
            Erp = erp;
            Schemat = schemat;
        }

        public Erp Erp { get; }

        public dsSchematyImportu.ImportSchematRow Schemat { get; }

        /// <summary>Dokument, na którym działa handler; może być null.</summary>
        public dsDokument Dokument { get; set; }

        /// <summary>
        /// Optional like Dokument; nothing here sets it, so the caller fills it in before execution
        /// if the handler needs it.
        /// </summary>
        public dsTowary Towary { get; set; }

        /// <summary>Konfiguracja schematu (kolumny Isc_Parm1..4).</summary>
        public SchematKonfig Konfig => SchematKonfig.Z(Schemat);
    }

    /// <summary>
    /// Rejestr handlerów schematów według rodzaju, kierunku i typu.
    /// Wbudowane handlery rejestruje Rejestr.ZarejestrujWbudowane().
    /// </summary>
    public static class SchematDispatcher
    {
        private static readonly object _lock = new object();
        /// <summary>
        /// The key is the three enum values cast to int, and each triple holds one factory.
        /// Dictionary is not thread-safe, so every read and write goes through _lock.
        /// </summary>
        private static readonly Dictionary<(int rodzaj, int kierunek, int typ), Func<SchematKontekst, ISchematHandler>> _rejestr
            = new Dictionary<(int, int, int), Func<SchematKontekst, ISchematHandler>>();

        static SchematDispatcher()
        {
            // The static constructor runs before any member of the dispatcher is first used, so
            // the built-in entries are always present. They are registered with nadpisz false, so
            // a later Zarejestruj for the same triple must pass nadpisz true or it throws.
            Rejestr.ZarejestrujWbudowane();
        }

        /// <summary>
        /// Zarejestruj handler schematu. Fabryka dostaje kontekst BIEŻĄCEGO wykonania —
        /// handler nie może dostać źródła danych w konstruktorze, bo rejestr żyje
        /// przez całą sesję silnika, a dane (tokeny, ustawienia) mogą się zmienić w locie.
        /// </summary>
        public static void Zarejestruj(int rodzaj, int kierunek, int typ,
            Func<SchematKontekst, ISchematHandler> fabryka, bool nadpisz = false)
        {
            if (fabryka == null) throw new ArgumentNullException(nameof(fabryka));
            lock (_lock)
            {
                var klucz = (rodzaj, kierunek, typ);
                // A duplicate key without nadpisz throws instead of silently replacing the entry.
                // With nadpisz true the newer factory replaces the older one.
                if (!nadpisz && _rejestr.ContainsKey(klucz))
                {
                    throw new InvalidOperationException($"Handler schematu (rodzaj {rodzaj}, kierunek {kierunek}, typ {typ}) jest już zarejestrowany.");
                }
                _rejestr[klucz] = fabryka;
            }
        }

        public static void Zarejestruj(dsSchematyImportu.RodzajSchematu rodzaj,
            dsSchematyImportu.KierunekSchematu kierunek, dsSchematyImportu.TypSchematu typ,
            Func<SchematKontekst, ISchematHandler> fabryka, bool nadpisz = false)
        {
            // The enum values are only cast to int, so keys registered through either overload
            // match each other.
            Zarejestruj((int)rodzaj, (int)kierunek, (int)typ, fabryka, nadpisz);
        }

        public static bool MaHandler(int rodzaj, int kierunek, int typ)
        {
            lock (_lock)
            {
                return _rejestr.ContainsKey((rodzaj, kierunek, typ));
            }
        }

        /// <summary>
        /// Próba wykonania schematu przez rejestr. False = handler nieznany — kod wołający
        /// zachowuje się tak, jakby schematu nie było.
        /// </summary>
        public static bool SprobujWykonac(SchematKontekst kontekst, int kierunek, string parms, int impRecordId, out int wynik)
        {
            wynik = 0;
            var schemat = kontekst.Schemat;
            Func<SchematKontekst, ISchematHandler> fabryka;
            lock (_lock)
            {
                // Rodzaj and typ come from the schema row, but kierunek comes from the caller. The
                // same row can therefore reach either the import or the export handler, for
                // example a Baselinker Dokumenty row with kierunek Eksport.
                _rejestr.TryGetValue((schemat.Isc_Rodzaj, kierunek, schemat.Isc_Typ), out fabryka);
            }
            if (fabryka == null) return false;
            // The factory and the handler run outside the lock, so a long handler does not block
            // registration or lookups. A null parms is passed on as an empty string.
            wynik = fabryka(kontekst).Wykonaj(parms ?? "", impRecordId);
            return true;
        }

        /// <summary>Tylko testy jednostkowe — przywraca domyślny zestaw.</summary>
        public static void ZresetujDlaTestow()
        {
            // Clears the map and then registers the built-ins again, which drops any handlers
            // added at runtime.
            lock (_lock) _rejestr.Clear();
            Rejestr.ZarejestrujWbudowane();
        }
    }

    public static class Rejestr
    {
        /// <summary>
        /// Wbudowane schematy. Wywoływane ze statycznego konstruktora SchematDispatcher
        /// oraz z ZresetujDlaTestow.
        /// </summary>
        public static void ZarejestrujWbudowane()
        {
            // Easyship — import
            SchematDispatcher.Zarejestruj(dsSchematyImportu.RodzajSchematu.Dokumenty,
                dsSchematyImportu.KierunekSchematu.Import, dsSchematyImportu.TypSchematu.Easyship,
                k => new DelegatHandlera((parms, rec) => new DokumentLibraryCore.Easyship.EasyshipSync(k.Dokument, k.Schemat).Wykonaj(rec)));

            // Easyship — eksport
            SchematDispatcher.Zarejestruj(dsSchematyImportu.RodzajSchematu.Dokumenty,
                dsSchematyImportu.KierunekSchematu.Eksport, dsSchematyImportu.TypSchematu.Easyship,
                k => new DelegatHandlera((parms, rec) => new DokumentLibraryCore.Easyship.EasyshipEksport(k.Dokument, k.Schemat).Wykonaj(parms, rec)));

            // Baselinker
            {
                var dokumenty = dsSchematyImportu.RodzajSchematu.Dokumenty;
                var towary = dsSchematyImportu.RodzajSchematu.Towary;
                var platnosci = dsSchematyImportu.RodzajSchematu.Platnosci;
                var import = dsSchematyImportu.KierunekSchematu.Import;
                var eksport = dsSchematyImportu.KierunekSchematu.Eksport;

                // Four (rodzaj, kierunek) pairs times two types give eight registrations. Only
                // Baselinker adds Platnosci import below; payments export and Apilo payments have
                // no entry, so SprobujWykonac returns false for them.
                foreach (var (rodzaj, kierunek) in new[] { (dokumenty, import), (dokumenty, eksport), (towary, import), (towary, eksport) })
                {
                    // The router receives the whole context of the current execution rather than
                    // separate fields.
                    SchematDispatcher.Zarejestruj(rodzaj, kierunek, dsSchematyImportu.TypSchematu.Baselinker,
                        k => new DokumentLibraryCore.Integracje.Baselinker.BaselinkerRouter(k));
                    SchematDispatcher.Zarejestruj(rodzaj, kierunek, dsSchematyImportu.TypSchematu.Apilo,
                        k => new DokumentLibraryCore.Integracje.Apilo.ApiloRouter(k));
                }

                SchematDispatcher.Zarejestruj(platnosci, import, dsSchematyImportu.TypSchematu.Baselinker,
                    k => new DokumentLibraryCore.Integracje.Baselinker.BaselinkerRouter(k));
            }
        }

        /// <summary>
        /// Wraps a delegate taking (parms, impRecordId) and returning int as an ISchematHandler, so
        /// a lambda can be registered without its own handler class.
        /// </summary>
        public sealed class DelegatHandlera : ISchematHandler
        {
            private readonly Func<string, int, int> _wykonaj;
            public DelegatHandlera(Func<string, int, int> wykonaj) { _wykonaj = wykonaj; }
            public int Wykonaj(string parms, int impRecordId) { return _wykonaj(parms, impRecordId); }
        }
    }
}
