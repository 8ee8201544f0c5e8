using System;
using System.Collections.Generic;
using System.Data;
using Microsoft.Data.SqlClient;

namespace DokumentLibraryCore.Integracje
{
    /// <summary>Jeden wpis słownika integracji (składowa zbiorczego zapisu)</summary>
    public sealed class PozycjaSlownika
    {
        public string Klucz { get; set; } = "";
        /// <summary>
        /// Nazwa and Dane may be null and are stored as SQL NULL. An empty Klucz makes the entry be
        /// skipped.
        /// </summary>
        public string Nazwa { get; set; }
        public string Dane { get; set; }
    }

    /// <summary>
    /// Dostęp do tabeli dbo.ApiIntegracjeSlowniki — słowniki komunikacyjne
    /// (identyfikator po stronie bazy ⇄ identyfikator w API).
    ///
    /// Klasa celowo NIE używa robustSQL ani NieQuery — patrz KontoRepo.
    /// </summary>
    public sealed class SlownikRepo
    {
        private readonly Func<SqlConnection> _polaczenie;
        private readonly bool _zamykaj;

        /// <param name="zamykaj">false = nie zamykaj połączenia (Erp.conn wspólny z silnikiem)</param>
        public SlownikRepo(Func<SqlConnection> polaczenie, bool zamykaj = true)
        {
            _polaczenie = polaczenie ?? throw new ArgumentNullException(nameof(polaczenie));
            _zamykaj = zamykaj;
        }

        /// <summary>
        /// Zastępuje cały słownik rodzaju dla konta nowym zbiorem (pobranie w całości) —
        /// DELETE + INSERT w jednej transakcji. Duplikaty klucza w zbiorze: zostaje pierwszy.
        /// </summary>
        /// <returns>Liczba zapisanych wpisów</returns>
        public int Zastap(int kontoId, string rodzaj, IEnumerable<PozycjaSlownika> pozycje)
        {
            return PolaczenieWspolne.Wykonaj(_polaczenie, _zamykaj, conn =>
            {
                // The delete and all inserts share one transaction. An exception before Commit
                // disposes it uncommitted, so the previous dictionary stays in place.
                using (var tx = conn.BeginTransaction())
                {
                    using (var cmd = new SqlCommand(
                        "DELETE FROM dbo.ApiIntegracjeSlowniki WHERE Isl_KontoId = @k AND Isl_Rodzaj = @r", conn, tx))
                    {
                        cmd.Parameters.Add("@k", System.Data.SqlDbType.Int).Value = kontoId;
                        cmd.Parameters.Add("@r", System.Data.SqlDbType.VarChar, 30).Value = rodzaj;
                        cmd.ExecuteNonQuery();
                    }

                    int zapisano = 0;
                    // Duplicates are compared case-insensitively on the full key, before it is cut
                    // to 50 characters.
                    var widziane = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    foreach (var poz in pozycje)
                    {
                        // Null or empty keys and repeats are skipped and not counted.
                        if (string.IsNullOrEmpty(poz.Klucz) || !widziane.Add(poz.Klucz)) continue;

                        using (var cmd = new SqlCommand(
                            "INSERT INTO dbo.ApiIntegracjeSlowniki (Isl_KontoId, Isl_Rodzaj, Isl_Klucz, Isl_Nazwa, Isl_Dane) "
                            + "VALUES (@k, @r, @kl, @n, @d)", conn, tx))
                        {
                            cmd.Parameters.Add("@k", System.Data.SqlDbType.Int).Value = kontoId;
                            cmd.Parameters.Add("@r", System.Data.SqlDbType.VarChar, 30).Value = rodzaj;
                            // A key longer than 50 characters keeps its first 50. Nazwa is cut the
                            // same way at 200, so a 230-character name keeps 200.
                            cmd.Parameters.Add("@kl", System.Data.SqlDbType.NVarChar, 50).Value = poz.Klucz.Length > 50 ? poz.Klucz.Substring(0, 50) : poz.Klucz;
                            cmd.Parameters.Add("@n", System.Data.SqlDbType.NVarChar, 200).Value = (object)(poz.Nazwa?.Length > 200 ? poz.Nazwa.Substring(0, 200) : poz.Nazwa) ?? DBNull.Value;
                            // Size -1 maps to NVARCHAR(MAX), so Dane is never truncated.
                            cmd.Parameters.Add("@d", System.Data.SqlDbType.NVarChar, -1).Value = (object)poz.Dane ?? DBNull.Value;
                            cmd.ExecuteNonQuery();
                            zapisano++;
                        }
                    }

                    tx.Commit();
                    // Counts inserted rows only, so it is below the input size when keys were
                    // empty or repeated.
                    return zapisano;
                }
            });
        }
    }
}
