/*
 * Writes one row per event to dbo.ApiIntegracjeLog: HTTP clients report each request through
 * ILogSink.Log, which forwards to Zapisz, and other code calls Zapisz directly. System, account
 * and schema ids are fixed at construction, while ObiektTyp and ObiektId are read at every write,
 * so they must be set before the calls whose rows should carry them. A failed insert does not
 * throw; it is counted in BledyZapisu and kept in OstatniBladZapisu.
 */
using System;
using System.Collections.Generic;
using Microsoft.Data.SqlClient;
using IntegrationClients.Http;

namespace DokumentLibraryCore.Integracje
{
    /// <summary>
    /// Trwałe zapisywanie prób integracyjnych do dbo.ApiIntegracjeLog (tabela w sql/integracje-wspolne.sql):
    /// każde żądanie (jako <see cref="ILogSink"/> dla klientów z IntegrationClients)
    /// oraz zdarzenia zapisywane przez <see cref="Zapisz"/>.
    /// </summary>
    public sealed class IntegracjaLog : ILogSink
    {
        /// <summary>
        /// Column limits: operacja is cut to 60 characters, ObiektId to 50, and each request,
        /// response or error text to 8000; system and ObiektTyp use a literal 20.
        /// </summary>
        private const int MaxOperacja = 60;
        private const int MaxObiektId = 50;
        private const int MaxTekst = 8000;

        private readonly Func<SqlConnection> _polaczenie;
        /// <summary>
        /// Passed with the connection factory to PolaczenieWspolne.Wykonaj on each write;
        /// IntegracjaKontekst.Utworz sets it to true only when a test connection factory is in use.
        /// </summary>
        private readonly bool _zamykaj;
        private readonly string _system;
        private readonly int? _kontoId;
        private readonly int? _schematId;
        /// <summary>
        /// Texts masked out of request, response and error before they are stored.
        /// </summary>
        private readonly IEnumerable<string> _sekrety;

        public IntegracjaLog(Func<SqlConnection> polaczenie, string system, int? kontoId = null, int? schematId = null,
            bool zamykaj = true, IEnumerable<string> sekrety = null)
        {
            _polaczenie = polaczenie ?? throw new ArgumentNullException(nameof(polaczenie));
            _system = system;
            _kontoId = kontoId;
            _schematId = schematId;
            _zamykaj = zamykaj;
            _sekrety = sekrety;
        }

        public int BledyZapisu { get; private set; }

        public Exception OstatniBladZapisu { get; private set; }

        /// <summary>Typ i identyfikator obiektu – wpisywane w Ilg_ObiektTyp/Ilg_ObiektId.</summary>
        public string ObiektTyp { get; set; }

        public string ObiektId { get; set; }

        /// <summary>
        /// Maps an API entry onto Zapisz; the operation becomes Ilg_Operacja and the elapsed time
        /// is cast to int.
        /// </summary>
        void ILogSink.Log(ApiLogEntry entry)
        {
            Zapisz(entry.Operation, entry.StatusCode, (int)entry.ElapsedMs, entry.Request, entry.Response, entry.Error);
        }

        /// <summary>Zapisuje wiersz dziennika z bieżącym <see cref="ObiektTyp"/>/<see cref="ObiektId"/>; błąd zapisu zwiększa <see cref="BledyZapisu"/>.</summary>
        public void Zapisz(string operacja, int? httpStatus = null, int? czasMs = null, string request = null, string response = null, string blad = null)
        {
            try
            {
                PolaczenieWspolne.Wykonaj(_polaczenie, _zamykaj, conn =>
                {
                    using (var cmd = new SqlCommand("INSERT INTO dbo.ApiIntegracjeLog (Ilg_System, Ilg_KontoId, Ilg_SchematId, Ilg_ObiektTyp, Ilg_ObiektId, Ilg_Operacja, Ilg_HttpStatus, Ilg_CzasMs, Ilg_Request, Ilg_Response, Ilg_Blad) VALUES (@sys, @konto, @schemat, @otyp, @oid, @op, @http, @czas, @req, @resp, @blad)", conn))
                    {
                        // A null system or operation is stored as an empty string; the other null
                        // values are stored as SQL NULL.
                        cmd.Parameters.Add("@sys", global::System.Data.SqlDbType.VarChar, 20).Value = Przytnij(_system, 20) ?? "";
                        cmd.Parameters.Add("@konto", global::System.Data.SqlDbType.Int).Value = (object)_kontoId ?? DBNull.Value;
                        cmd.Parameters.Add("@schemat", global::System.Data.SqlDbType.Int).Value = (object)_schematId ?? DBNull.Value;
                        cmd.Parameters.Add("@otyp", global::System.Data.SqlDbType.VarChar, 20).Value = (object)Przytnij(ObiektTyp, 20) ?? DBNull.Value;
                        cmd.Parameters.Add("@oid", global::System.Data.SqlDbType.NVarChar, MaxObiektId).Value = (object)Przytnij(ObiektId, MaxObiektId) ?? DBNull.Value;
                        cmd.Parameters.Add("@op", global::System.Data.SqlDbType.VarChar, MaxOperacja).Value = Przytnij(operacja, MaxOperacja) ?? "";
                        cmd.Parameters.Add("@http", global::System.Data.SqlDbType.Int).Value = (object)httpStatus ?? DBNull.Value;
                        cmd.Parameters.Add("@czas", global::System.Data.SqlDbType.Int).Value = (object)czasMs ?? DBNull.Value;
                        // Size -1 means nvarchar(max); the 8000-character limit comes from
                        // Przygotuj.
                        cmd.Parameters.Add("@req", global::System.Data.SqlDbType.NVarChar, -1).Value = (object)Przygotuj(request) ?? DBNull.Value;
                        cmd.Parameters.Add("@resp", global::System.Data.SqlDbType.NVarChar, -1).Value = (object)Przygotuj(response) ?? DBNull.Value;
                        cmd.Parameters.Add("@blad", global::System.Data.SqlDbType.NVarChar, -1).Value = (object)Przygotuj(blad) ?? DBNull.Value;
                        cmd.ExecuteNonQuery();
                    }
                });
            }
            catch (Exception e)
            {
                // Connection and insert errors are swallowed, so the integration step goes on;
                // callers check BledyZapisu to see lost rows.
                BledyZapisu++;
                OstatniBladZapisu = e;
            }
        }

        // maskowanie sekretów i obcięcie do limitu kolumny; null gdy brak tekstu
        private string Przygotuj(string tekst)
        {
            // Masking runs before cutting, so a secret that crosses the 8000th character is masked
            // before any cut. Example: a 9000-character response keeps its first 8000 characters
            // after masking.
            return tekst == null ? null : Przytnij(SecretMasker.Apply(tekst, _sekrety), MaxTekst);
        }

        internal static string Przytnij(string tekst, int max)
        {
            // Keeps the first max characters; null and shorter text are returned unchanged. For
            // example, a 25-character system becomes its first 20 characters.
            return tekst != null && tekst.Length > max ? tekst.Substring(0, max) : tekst;
        }
    }
}
