namespace DokumentLibraryCore.Integracje
{
    /// <summary>Handler schematu rejestrowany w SchematDispatcher; wynik to liczba przetworzonych obiektów.</summary>
    public interface ISchematHandler
    {
        /// <summary>
        /// Returns the number of objects processed, not a status code.
        /// </summary>
        int Wykonaj(string parms, int impRecordId);
    }
}
