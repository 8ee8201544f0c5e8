using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Threading;

namespace DokumentLibraryCore
{
    /// <summary>
    /// Tryb serwisowy importu włączany dla bieżącego wątku. Włączenie i wyłączenie
    /// są zapisywane w logu i w Trace.
    /// </summary>
    public sealed class TrybSerwisowyImportu : IDisposable
    {
        /// <summary>
        /// Guards only creation of the shared registry.
        /// </summary>
        private static readonly object zamek = new object();
        public const string Klucz = "DokumentLibraryCore.TrybSerwisowyImportu.Watki";

        private readonly int watek;
        private readonly bool wlasciciel;

        private bool zamkniety;

        private TrybSerwisowyImportu(int watek, bool wlasciciel, string powod)
        {
            this.watek = watek;
            this.wlasciciel = wlasciciel;
            if (wlasciciel)
            {
                Log.LogAdd($"TRYB SERWISOWY IMPORTU — START, wątek {watek}, powód: {powod}", 3);
                Trace.WriteLine($"START, wątek {watek}, powód: {powod}", "TrybSerwisowyImportu");
            }
        }

        /// <summary>
        /// Kept in the AppDomain under Klucz, so any code reading that key in the same domain sees
        /// the same registry. The lookup is repeated inside the lock so two threads cannot each
        /// store a separate dictionary.
        /// </summary>
        private static ConcurrentDictionary<int, string> Rejestr()
        {
            // Rejestr wątków z włączonym trybem przechowywany w domenie aplikacji.
            if (AppDomain.CurrentDomain.GetData(Klucz) is ConcurrentDictionary<int, string> istniejacy)
                return istniejacy;

            lock (zamek)
            {
                var dodany = AppDomain.CurrentDomain.GetData(Klucz) as ConcurrentDictionary<int, string>;
                if (dodany == null)
                {
                    dodany = new ConcurrentDictionary<int, string>();
                    AppDomain.CurrentDomain.SetData(Klucz, dodany);
                }

                return dodany;
            }
        }

        /// <summary>Włącza tryb serwisowy dla bieżącego wątku. Podaj powód — bez niego pominięcie walidacji jest nieodtwarzalne.</summary>
        public static TrybSerwisowyImportu Wlacz(string powod)
        {
            if (string.IsNullOrWhiteSpace(powod))
                throw new ArgumentException("TrybSerwisowyImportu.Wlacz: podaj powód — bez niego pominięcie walidacji jest nieodtwarzalne.", nameof(powod));

            // Keyed by managed thread id. Work continuing on another thread does not see the mode,
            // while Dispose from any thread removes the stored thread's entry.
            var watek = Thread.CurrentThread.ManagedThreadId;
            // Only the first Wlacz on a thread owns the entry. A nested call gets a non-owner
            // whose reason is not recorded and whose Dispose leaves the mode on until the outer
            // one ends.
            var wlasciciel = Rejestr().TryAdd(watek, powod);
            return new TrybSerwisowyImportu(watek, wlasciciel, powod);
        }

        /// <summary>Czy bieżący wątek ma włączony tryb serwisowy; jeśli tak — podaje powód.</summary>
        public static bool CzyAktywny(out string powod)
            => Rejestr().TryGetValue(Thread.CurrentThread.ManagedThreadId, out powod);

        /// <summary>Czy bieżący wątek ma włączony tryb serwisowy.</summary>
        public static bool CzyAktywny()
            => CzyAktywny(out _);

        public void Dispose()
        {
            // Repeated Dispose calls do nothing.
            if (zamkniety)
                return;
            zamkniety = true;

            if (!wlasciciel)
                return;

            Rejestr().TryRemove(watek, out _);
            Log.LogAdd($"TRYB SERWISOWY IMPORTU — KONIEC, wątek {watek}", 3);
            Trace.WriteLine($"KONIEC, wątek {watek}", "TrybSerwisowyImportu");
        }
    }
}
