using System;
using System.Data;
using Microsoft.Data.SqlClient;
using IntegrationClients.Http;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace DokumentLibraryCore.Integracje
{
    /// <summary>
    /// Dostęp do tabeli dbo.ApiIntegracjeKonta — kont/połączeń z zewnętrznymi API.
    ///
    /// Klasa celowo NIE używa robustSQL ani NieQuery: ma przyjmować dowolne połączenie
    /// przez funkcję-fabrykę. ZErp() buduje instancję wskazującą na Erp.conn.
    /// </summary>
    public sealed partial class KontoRepo
    {
        private readonly Func<SqlConnection> _polaczenie;
        private readonly bool _zamykaj;

        /// <summary>
        /// The column order is fixed: Czytaj reads these columns by position, 0 to 13.
        /// </summary>
        private const string Kolumny = "Ikn_Id, Ikn_Nazwa, Ikn_System, Ikn_Aktywne, Ikn_BaseUrl, "
            + "Ikn_ClientId, Ikn_ClientSecret, Ikn_AccessToken, Ikn_AccessExpiry, Ikn_RefreshToken, "
            + "Ikn_RefreshExpiry, Ikn_AuthCode, Ikn_Parametry, Ikn_LimitNaMin";

        /// <param name="zamykaj">
        ///   true = po każdej operacji połączenie jest zwalniane (Dispose).
        ///   false = połączenie wspólne (np. Erp.conn) nie jest zwalniane; zamykane jest
        ///   tylko wtedy, gdy otworzyło je repozytorium.
        /// </param>
        public KontoRepo(Func<SqlConnection> polaczenie, bool zamykaj = true)
        {
            _polaczenie = polaczenie ?? throw new ArgumentNullException(nameof(polaczenie));
            _zamykaj = zamykaj;
        }

        /// <summary>
        /// Repozytorium na połączeniu silnika (Erp.conn). Nie zwalnia połączenia —
        /// ono należy do silnika.
        /// </summary>
        public static KontoRepo ZErp()
        {
            return new KontoRepo(() => Erp.conn
                ?? throw new InvalidOperationException("Brak połączenia SQL silnika (Erp.conn)."),
                zamykaj: false);
        }

        #region Odczyt

        /// <summary>Konto po nazwie. Null gdy brak.</summary>
        public Konto Pobierz(string nazwa)
        {
            // A null or blank name returns null without querying.
            if (string.IsNullOrWhiteSpace(nazwa)) return null;
            return Wykonaj(conn =>
            {
                using (var cmd = new SqlCommand("SELECT " + Kolumny
                    + " FROM dbo.ApiIntegracjeKonta WHERE Ikn_Nazwa = @nazwa", conn))
                {
                    // The name is trimmed, so spaces around Konto= still match the stored name.
                    cmd.Parameters.Add("@nazwa", System.Data.SqlDbType.VarChar, 50).Value = nazwa.Trim();
                    using (var r = cmd.ExecuteReader())
                    {
                        // Only the first matching row is read.
                        return r.Read() ? Czytaj(r) : null;
                    }
                }
            });
        }

        /// <summary>Konto po identyfikatorze. Null gdy brak.</summary>
        public Konto Pobierz(int id)
        {
            return Wykonaj(conn =>
            {
                using (var cmd = new SqlCommand("SELECT " + Kolumny
                    + " FROM dbo.ApiIntegracjeKonta WHERE Ikn_Id = @id", conn))
                {
                    cmd.Parameters.Add("@id", System.Data.SqlDbType.Int).Value = id;
                    using (var r = cmd.ExecuteReader())
                    {
                        return r.Read() ? Czytaj(r) : null;
                    }
                }
            });
        }

        private static Konto Czytaj(SqlDataReader r)
        {
            // Columns 0 to 3 are read without a null check, so a NULL in any of them throws.
            return new Konto
            {
                Id = r.GetInt32(0),
                Nazwa = r.GetString(1),
                System = r.GetString(2),
                Aktywne = r.GetBoolean(3),
                BaseUrl = TekstLubNull(r, 4),
                ClientId = TekstLubNull(r, 5),
                ClientSecret = TekstLubNull(r, 6),
                Tokeny = new TokenSet
                {
                    AccessToken = TekstLubNull(r, 7),
                    AccessExpiresUtc = DataLubNull(r, 8),
                    RefreshToken = TekstLubNull(r, 9),
                    RefreshExpiresUtc = DataLubNull(r, 10),
                    AuthCode = TekstLubNull(r, 11)
                },
                Parametry = SchematKonfig.ZKonta(TekstLubNull(r, 12)),
                LimitNaMin = r.IsDBNull(13) ? (int?)null : r.GetInt32(13)
            };
        }

        private static string TekstLubNull(SqlDataReader r, int i) =>
            r.IsDBNull(i) ? null : r.GetString(i);

        /// <summary>
        /// Stored times are labelled as UTC without conversion.
        /// </summary>
        private static DateTime? DataLubNull(SqlDataReader r, int i) =>
            r.IsDBNull(i) ? (DateTime?)null : DateTime.SpecifyKind(r.GetDateTime(i), DateTimeKind.Utc);

        #endregion

        #region Tokeny

        /// <summary>Bieżące tokeny konta. Null gdy konto nie istnieje.</summary>
        public TokenSet PobierzTokeny(int kontoId) => Pobierz(kontoId)?.Tokeny;

        /// <summary>
        /// Zapisuje tokeny konta i znacznik czasu modyfikacji. Nazwa konta nie jest tu modyfikowana.
        /// Rzuca InvalidOperationException gdy konto nie istnieje (nic nie zapisano).
        /// </summary>
        public void ZapiszTokeny(int kontoId, TokenSet tokeny)
        {
            // The lambda returns 0 only because Wykonaj requires a result type.
            Wykonaj(conn =>
            {
                using (var cmd = new SqlCommand(
                    "UPDATE dbo.ApiIntegracjeKonta SET "
                    + "Ikn_AccessToken = @at, Ikn_AccessExpiry = @ae, Ikn_RefreshToken = @rt, "
                    + "Ikn_RefreshExpiry = @re, Ikn_AuthCode = @ac, Ikn_TS_Mod = SYSDATETIME() "
                    + "WHERE Ikn_Id = @id", conn))
                {
                    // Size -1 means nvarchar(max). A null token writes DBNull, which clears the
                    // stored value.
                    cmd.Parameters.Add("@at", System.Data.SqlDbType.NVarChar, -1).Value = (object)tokeny.AccessToken ?? DBNull.Value;
                    cmd.Parameters.Add("@ae", System.Data.SqlDbType.DateTime2).Value = (object)tokeny.AccessExpiresUtc ?? DBNull.Value;
                    cmd.Parameters.Add("@rt", System.Data.SqlDbType.NVarChar, -1).Value = (object)tokeny.RefreshToken ?? DBNull.Value;
                    cmd.Parameters.Add("@re", System.Data.SqlDbType.DateTime2).Value = (object)tokeny.RefreshExpiresUtc ?? DBNull.Value;
                    cmd.Parameters.Add("@ac", System.Data.SqlDbType.NVarChar, -1).Value = (object)tokeny.AuthCode ?? DBNull.Value;
                    cmd.Parameters.Add("@id", System.Data.SqlDbType.Int).Value = kontoId;
                    // Zero affected rows is the only sign that the account does not exist.
                    if (cmd.ExecuteNonQuery() == 0)
                    {
                        throw new InvalidOperationException(
                            "Konto integracji o id " + kontoId + " nie istnieje - nie zapisano tokenów.");
                    }
                    return 0;
                }
            });
        }

        #endregion

        #region Kursory

        /// <summary>
        /// Odczytuje kursor danego klucza ze słownika JSON w polu Ikn_Kursory.
        /// Kursory trzymamy w słowniku per klucz, bo konto może obsługiwać kilka kanałów.
        /// </summary>
        public string PobierzKursor(int kontoId, string klucz)
        {
            return Wykonaj(conn =>
            {
                using (var cmd = new SqlCommand(
                    "SELECT Ikn_Kursory FROM dbo.ApiIntegracjeKonta WHERE Ikn_Id = @id", conn))
                {
                    cmd.Parameters.Add("@id", System.Data.SqlDbType.Int).Value = kontoId;
                    // ExecuteScalar gives null for a missing row and DBNull for a NULL column. The
                    // `as string` cast turns both into null, so either case reads as "no cursor".
                    return OdczytajKursor(cmd.ExecuteScalar() as string, klucz);
                }
            });
        }

        /// <summary>
        /// Zapisuje kursor jednego klucza, nie ruszając pozostałych — odczyt i zapis
        /// są jedną transakcją (UPDLOCK), inaczej równoległy zapis innego klucza
        /// mógłby zgubić cudzy kursor.
        /// </summary>
        public void UstawKursor(int kontoId, string klucz, string wartosc)
        {
            Wykonaj(conn =>
            {
                // The UPDLOCK taken by the SELECT is held until Commit. A second writer on the
                // same account waits here instead of overwriting this read-modify-write.
                using (var tx = conn.BeginTransaction())
                {
                    string json;
                    using (var cmd = new SqlCommand(
                        "SELECT Ikn_Kursory FROM dbo.ApiIntegracjeKonta WITH (UPDLOCK, ROWLOCK) WHERE Ikn_Id = @id", conn, tx))
                    {
                        cmd.Parameters.Add("@id", System.Data.SqlDbType.Int).Value = kontoId;
                        var wynik = cmd.ExecuteScalar();
                        // Only a missing row gives null. A NULL column gives DBNull, which the
                        // next line maps to a null json, and the dictionary then starts empty.
                        if (wynik == null)
                        {
                            throw new InvalidOperationException(
                                "Konto integracji o id " + kontoId + " nie istnieje.");
                        }
                        json = wynik as string;
                    }
                    using (var cmd = new SqlCommand(
                        "UPDATE dbo.ApiIntegracjeKonta SET Ikn_Kursory = @k, Ikn_TS_Mod = SYSDATETIME() WHERE Ikn_Id = @id", conn, tx))
                    {
                        cmd.Parameters.Add("@k", System.Data.SqlDbType.NVarChar, -1).Value = ZapiszKursor(json, klucz, wartosc);
                        cmd.Parameters.Add("@id", System.Data.SqlDbType.Int).Value = kontoId;
                        cmd.ExecuteNonQuery();
                    }
                    // If anything throws before this point, disposing tx without a commit rolls
                    // the transaction back.
                    tx.Commit();
                    return 0;
                }
            });
        }

        private static JObject ParsujKursory(string json)
        {
            using (var reader = new JsonTextReader(new System.IO.StringReader(json)))
            {
                // Without this setting, Json.NET would turn an ISO date-like cursor into a
                // DateTime, and the string cast would return it reformatted rather than
                // byte-for-byte.
                reader.DateParseHandling = DateParseHandling.None;
                return JObject.Load(reader);
            }
        }

        /// <summary>Wartość kursora klucza; brak, pusty albo zepsuty JSON — null.</summary>
        public static string OdczytajKursor(string json, string klucz)
        {
            try
            {
                // A missing key yields null through the string cast. JSON that is not an object
                // fails in JObject.Load with a JsonException, which is caught below.
                return string.IsNullOrWhiteSpace(json) ? null : (string)ParsujKursory(json)[klucz];
            }
            catch (JsonException)
            {
                return null;
            }
        }

        /// <summary>
        /// Czysta funkcja na słowniku kursorów (testowalna bez bazy).
        /// Pusty/zepsuty JSON traktowany jak pusty słownik.
        /// </summary>
        public static string ZapiszKursor(string json, string klucz, string wartosc)
        {
            JObject slownik;
            try
            {
                slownik = string.IsNullOrWhiteSpace(json) ? new JObject() : ParsujKursory(json);
            }
            catch (JsonException)
            {
                // Zepsute pole nie może zablokować pobierania — zastąpi je rzetelny kursor.
                slownik = new JObject();
            }
            // This adds the key or replaces it, leaving the other keys untouched. A null value
            // keeps the key with JSON null, which reads back as null.
            slownik[klucz] = wartosc;
            // Compact output, for example {"a":"1","b":"2"}.
            return slownik.ToString(Newtonsoft.Json.Formatting.None);
        }

        #endregion

        private T Wykonaj<T>(Func<SqlConnection, T> operacja) =>
            PolaczenieWspolne.Wykonaj(_polaczenie, _zamykaj, operacja);
    }

    /// <summary>
    /// Magazyn tokenów oparty na tabeli dbo.ApiIntegracjeKonta — implementuje
    /// IntegrationClients.Http.ITokenStore dla jednego konta.
    /// </summary>
    public sealed class KontoTokenStore : ITokenStore
    {
        private readonly KontoRepo _repo;
        private readonly int _kontoId;

        /// <summary>
        /// Neither argument is checked here.
        /// </summary>
        public KontoTokenStore(KontoRepo repo, int kontoId)
        {
            _repo = repo;
            _kontoId = kontoId;
        }

        /// <summary>
        /// A missing account gives an empty TokenSet instead of null.
        /// </summary>
        public TokenSet Load() => _repo.PobierzTokeny(_kontoId) ?? new TokenSet();

        /// <summary>
        /// Throws InvalidOperationException if the account no longer exists.
        /// </summary>
        public void Save(TokenSet tokens) => _repo.ZapiszTokeny(_kontoId, tokens);
    }
}
