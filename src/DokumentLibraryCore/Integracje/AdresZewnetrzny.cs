namespace DokumentLibraryCore.Integracje
{
    /// <summary>
    /// Niezależny od API obraz adresu — pola płaskie, wypełniane domyślnie pustymi
    /// tekstami (kraj domyślnie PL).
    /// </summary>
    public sealed class AdresZewnetrzny
    {
        public string Nazwa { get; set; } = "";

        public string Firma { get; set; } = "";

        public string Nip { get; set; } = "";

        public string Ulica { get; set; } = "";

        public string Miasto { get; set; } = "";

        public string KodPocztowy { get; set; } = "";

        /// <summary>
        /// Only the country has a non-empty default, so an address whose country is never set goes
        /// out as PL rather than as an empty code.
        /// </summary>
        public string KrajKod { get; set; } = "PL";

        public string Telefon { get; set; } = "";

        public string Email { get; set; } = "";
    }
}
