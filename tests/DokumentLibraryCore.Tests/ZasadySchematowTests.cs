/*
 * Checks how SchematKonfig parses and merges key=value parameters and how SchematDispatcher
 * registers and finds handlers. Test schema rows come from Srodowisko.Schemat, so no database is
 * needed. The dispatcher's registry is static, so its test resets it in finally.
 */
using System;
using DokumentLibraryCore;
using DokumentLibraryCore.Integracje;
using Xunit;

namespace DokumentLibraryCore.Tests
{
    /// <summary>Reguły konfiguracji schematu (SchematKonfig) i rejestru handlerów (SchematDispatcher).</summary>
    [Collection(Srodowisko.Kolekcja)]
    public class ZasadySchematowTests
    {
        [Fact]
        public void KonfigSchematuLaczyKolumnyParmAPozniejszaNadpisuje()
        {
            // Parm1 splits on ';', ',' and newlines, dropping a pair with no '=' or an empty key,
            // which leaves 3 keys. "zadanie" in Parm2 overrides "Zadanie" regardless of case.
            var k = SchematKonfig.Z(Srodowisko.Schemat("Konto=BL; Zadanie=ping,Limit=5\nbez_rownosci;=pusty", "zadanie=ZAMOWIENIA"));

            Assert.Equal("BL", k.Konto);
            Assert.Equal("ZAMOWIENIA", k.Tekst("Zadanie"));
            Assert.Equal(5, k.Int("Limit", 0));
            Assert.Equal(3, k.Liczba);
        }

        [Fact]
        public void KontoRozdzielaTylkoSrednikiemASchematMaPierwszenstwo()
        {
            // Account text splits only on ';', so "11,12" remains one value, which ListaInt then
            // splits.
            var konto = SchematKonfig.ZKonta("StatusyImport=11,12;MaxProb=3");
            // In the merge the schema's MaxProb=7 wins over the account's 3, and keys only the
            // account has are kept.
            var polaczone = SchematKonfig.Polacz(konto, SchematKonfig.ZeSchematu(new[] { "MaxProb=7" }));

            Assert.Equal(new[] { 11, 12 }, konto.ListaInt("StatusyImport"));
            Assert.Equal(7, polaczone.Int("MaxProb", 0));
            Assert.Equal(new[] { 11, 12 }, polaczone.ListaInt("StatusyImport"));
        }

        [Fact]
        public void FlagiListyILiczbyZNiepoprawnymiWartosciami()
        {
            // "moze" is no valid flag and "N" is no number, so defaults apply. Lists split on '+',
            // trim their items and drop empty or non-numeric ones: "1+x+3" gives 1 and 3.
            var k = SchematKonfig.ZeSchematu(new[] { "A=TAK;B=nie;C=moze;L=1+x+3;T= a + +b ;N=abc" });

            Assert.True(k.Flaga("A", false));
            Assert.False(k.Flaga("B", true));
            Assert.True(k.Flaga("C", true));
            Assert.Equal(new[] { 1, 3 }, k.ListaInt("L"));
            Assert.Equal(new[] { "a", "b" }, k.ListaTekst("T"));
            Assert.Equal(-1, k.Int("N", -1));
        }

        [Fact]
        public void DispatcherOdmawiaDrugiejRejestracjiIPomijaNieznanySchemat()
        {
            try
            {
                // Registers for the key (1, 0, 99) a handler that returns its input plus 1.
                // Registering the same key again throws.
                SchematDispatcher.Zarejestruj(1, 0, 99, k => new Rejestr.DelegatHandlera((p, r) => r + 1));
                Assert.Throws<InvalidOperationException>(() =>
                    SchematDispatcher.Zarejestruj(1, 0, 99, k => new Rejestr.DelegatHandlera((p, r) => 0)));

                var kontekst = new SchematKontekst(null, Srodowisko.Schemat(""));
                // The test schema has Isc_Typ 99, and the second argument 0 matches the
                // registration, so 41 + 1 gives 42. With 1 nothing matches: the call returns false
                // and the result is 0.
                Assert.True(SchematDispatcher.SprobujWykonac(kontekst, 0, null, 41, out int wynik));
                Assert.Equal(42, wynik);
                Assert.False(SchematDispatcher.SprobujWykonac(kontekst, 1, null, 41, out wynik));
                Assert.Equal(0, wynik);
            }
            finally
            {
                SchematDispatcher.ZresetujDlaTestow();
            }
        }
    }
}
