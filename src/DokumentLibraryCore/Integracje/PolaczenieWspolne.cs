using System;
using System.Data;
using Microsoft.Data.SqlClient;

namespace DokumentLibraryCore.Integracje
{
    /// <summary>
    /// Jedna procedura otwierania połączenia dla repozytoriów tej przestrzeni nazw
    /// (Konta, Slowniki).
    ///
    ///  * Połączenie bywa już otwarte (Erp.conn) — sprawdzamy stan i otwieramy tylko
    ///    zamknięte.
    ///  * Przy zamykaj = true połączenie jest zwalniane po operacji; w przeciwnym razie
    ///    zamykane tylko wtedy, gdy zostało tu otwarte.
    /// </summary>
    internal static class PolaczenieWspolne
    {
        /// <summary>
        /// With zamykaj true the connection is disposed even when it arrived already open, so a
        /// shared connection such as Erp.conn needs zamykaj false.
        /// </summary>
        public static T Wykonaj<T>(Func<SqlConnection> polaczenie, bool zamykaj, Func<SqlConnection, T> operacja)
        {
            var conn = polaczenie();
            bool otwarlem = false;
            try
            {
                if (conn.State != ConnectionState.Open)
                {
                    conn.Open();   // kto nie otworzył — ten zamyka (i gdy sam tworzy — zawsze przez Dispose)
                    otwarlem = true;
                }
                // With zamykaj false, Close runs only if this call opened the connection, so the
                // caller's open connection stays open.
                return operacja(conn);
            }
            finally
            {
                if (zamykaj)
                {
                    conn.Dispose();
                }
                else if (otwarlem)
                {
                    conn.Close();
                }
            }
        }

        public static void Wykonaj(Func<SqlConnection> polaczenie, bool zamykaj, Action<SqlConnection> operacja)
        {
            Wykonaj<object>(polaczenie, zamykaj, conn => { operacja(conn); return null; });
        }
    }
}
