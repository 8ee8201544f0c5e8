namespace DokumentLibraryCore
{
    /// <summary>Formularz hosta pokazujący dokument do potwierdzenia przed zapisem.</summary>
    public interface DocFormInterface
    {
        bool Ask(dsDokument dokument);
    }

    /// <summary>Formularz hosta dla importu zdalnego; silnik tylko go przekazuje.</summary>
    public interface ImportZdalnyInterface
    {
    }
}
