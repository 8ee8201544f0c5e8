using IntegrationClients.Http;

namespace DokumentLibraryCore.Integracje
{
    /// <summary>
    /// Konto do systemu zewnętrznego (wiersz dbo.ApiIntegracjeKonta): dane dostępowe, bieżący stan tokenów
    /// (<see cref="Tokeny"/>) i parametry schematu (<see cref="Parametry"/>).
    /// </summary>
    public sealed class Konto
    {
        public int Id { get; set; }

        public string Nazwa { get; set; } = "";

        public string System { get; set; } = "";

        public bool Aktywne { get; set; }

        public string BaseUrl { get; set; }

        public string ClientId { get; set; }

        public string ClientSecret { get; set; }

        /// <summary>
        /// Starts non-null so token state can be read before anything is loaded.
        /// </summary>
        public TokenSet Tokeny { get; set; } = new TokenSet();

        public int? LimitNaMin { get; set; }

        /// <summary>
        /// Defaults to SchematKonfig.Pusta rather than null, so callers need no null check.
        /// </summary>
        public SchematKonfig Parametry { get; set; } = SchematKonfig.Pusta;

        public override string ToString()
        {
            // "System:Nazwa".
            return System + ":" + Nazwa;
        }
    }
}
