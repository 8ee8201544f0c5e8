using Microsoft.Data.SqlClient;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace DokumentLibraryCore.Integracje.Baselinker
{
    /// <summary>
    /// Rodzaje dopasowania pozycji zamowienia Baselinkera do towaru ERP:
    /// <b>SKU → EAN → zadne</b>, bez dopasowania przyblizonego. Pozycja z wariantami zostaje „glowna" bez dopasowania.
    /// </summary>
    public static class BlDopasowanie
    {
        public const string Sku = "SKU";
        public const string Ean = "EAN";
        public const string Brak = "BRAK";
        public const string Niejednoznaczne = "NIEJEDNOZNACZNE"; // kilka towarow pasuje — pozycja do sprawdzenia
        public const string Glowny = "GLOWNY";                   // pozycja z wariantami — bez dopasowania

        /// <summary>Czy dopasowanie wskazuje jednoznacznie jeden towar (po SKU albo EAN).</summary>
        public static bool Jednoznaczne(string dopasowanie) => dopasowanie == Sku || dopasowanie == Ean;
    }

    /// <summary>Towar ERP z kluczami do dopasowania.</summary>
    public sealed class TowarErp
    {
        public string Kod { get; set; } = "";
        public int ErpId { get; set; }
        public string Ean { get; set; }
        public string Nazwa { get; set; }
    }

    /// <summary>Pozycja zamowienia + czy ma warianty (wtedy nie dopasowujemy).</summary>
    public sealed class PozycjaDoDopasowania
    {
        public long BlId { get; set; }
        public string Sku { get; set; }
        public string Ean { get; set; }
        public bool MaWarianty { get; set; }
    }

    /// <summary>Wynik dopasowania pozycji.</summary>
    public sealed class WynikDopasowania
    {
        public int? ErpId { get; set; }
        public string ErpKod { get; set; }
        public string Dopasowanie { get; set; } = BlDopasowanie.Brak;
    }

    /// <summary>
    /// Dopasowuje pozycje Baselinkera do towarow ERP wedlug podanej kolejnosci regul (SKU, EAN). Gdy klucz
    /// wskazuje kilka roznych towarow, pozycja dostaje NIEJEDNOZNACZNE.
    /// </summary>
    public static class KatalogDopasowanie
    {
        public static Dictionary<long, WynikDopasowania> Dopasuj(IEnumerable<PozycjaDoDopasowania> pozycje,
            IEnumerable<TowarErp> towary, IReadOnlyList<string> kolejnosc, bool preferujEan = false)
        {
            var ps = pozycje.ToList();
            var ts = towary.ToList();

            // slowniki lookup: drugi towar o tym samym SKU/EAN → pozycja dostaje NIEJEDNOZNACZNE,
            // nie wygrywa pierwszy po kolejnosci.
            var poSku = new Dictionary<string, List<TowarErp>>(StringComparer.OrdinalIgnoreCase);
            var poEan = new Dictionary<string, List<TowarErp>>(StringComparer.OrdinalIgnoreCase);
            foreach (var t in ts)
            {
                // Keys are trimmed and compared case-insensitively, so " abc" and "ABC" hit the
                // same entry.
                var kod = (t.Kod ?? "").Trim();
                if (kod.Length > 0) Dodaj(poSku, kod, t);
                var ean = (t.Ean ?? "").Trim();
                if (ean.Length > 0) Dodaj(poEan, ean, t);
            }

            var wyniki = new Dictionary<long, WynikDopasowania>();
            // BlId must be unique. A repeated one overwrites its result here, and the later
            // ToDictionary throws on it.
            foreach (var p in ps)
            {
                if (p.MaWarianty)
                {
                    wyniki[p.BlId] = new WynikDopasowania { Dopasowanie = BlDopasowanie.Glowny };
                    continue;
                }

                var wynik = new WynikDopasowania();
                foreach (var regula in kolejnosc)
                {
                    bool sku = string.Equals(regula, BlDopasowanie.Sku, StringComparison.OrdinalIgnoreCase);
                    bool ean = string.Equals(regula, BlDopasowanie.Ean, StringComparison.OrdinalIgnoreCase);
                    // Rule names other than SKU and EAN are ignored. An empty kolejnosc leaves
                    // every position BRAK.
                    if (!sku && !ean) continue;
                    var klucz = (sku ? p.Sku : p.Ean)?.Trim();
                    // A null or blank key falls through to the next rule.
                    if (string.IsNullOrEmpty(klucz)) continue;
                    if ((sku ? poSku : poEan).TryGetValue(klucz, out var trafienia))
                    {
                        // Several hits with the same ErpId count as one product. Only distinct
                        // ErpIds make the key ambiguous.
                        var unikalne = trafienia.GroupBy(t => t.ErpId).Select(g => g.First()).ToList();
                        if (unikalne.Count == 1)
                        {
                            wynik.Dopasowanie = sku ? BlDopasowanie.Sku : BlDopasowanie.Ean;
                            wynik.ErpId = unikalne[0].ErpId;
                            wynik.ErpKod = unikalne[0].Kod;
                            break;
                        }
                        wynik.Dopasowanie = BlDopasowanie.Niejednoznaczne;
                        // An ambiguous key ends the search, so a later rule cannot resolve the
                        // position to a single product.
                        break; // kilka towarow pasuje — nie przechodzimy do kolejnej reguly
                    }
                }
                wyniki[p.BlId] = wynik;
            }

            // kontrola koncowa: kilka pozycji zamowienia dopasowanych jednoznacznie do TEGO SAMEGO towaru ERP
            // → wszystkie te pozycje dostaja NIEJEDNOZNACZNE. Przy preferencji EAN zostaje dopasowana jedyna
            // pozycja z EAN-em.
            var eanPozycji = ps.ToDictionary(p => p.BlId, p => (p.Ean ?? "").Trim());
            // ToList fixes the groups before any Dopasowanie is overwritten. GLOWNY and unmatched
            // results have no ErpId and never enter a group.
            foreach (var grp in wyniki.Where(kv => BlDopasowanie.Jednoznaczne(kv.Value.Dopasowanie) && kv.Value.ErpId.HasValue)
                                      .GroupBy(kv => kv.Value.ErpId.Value).Where(g => g.Count() > 1).ToList())
            {
                var zEanem = grp.Where(kv => eanPozycji[kv.Key].Length > 0).ToList();
                // preferencja EAN: dokladnie jedna pozycja w grupie niesie EAN — ona zachowuje dopasowanie
                bool zachowajEan = preferujEan && zEanem.Count == 1;
                foreach (var kv in grp)
                {
                    // The kept position is the only one that carries an EAN, even if it was
                    // matched by SKU. Example: positions 1 and 2 both map to ErpId 7 and only 2
                    // has an EAN. With preferujEan, 2 keeps its match and 1 becomes
                    // NIEJEDNOZNACZNE. Without it, both do.
                    if (zachowajEan){ if (kv.Key == zEanem[0].Key) continue; }
                    // Only Dopasowanie changes here. ErpId and ErpKod from the match stay set.
                    kv.Value.Dopasowanie = BlDopasowanie.Niejednoznaczne;
                }
            }

            return wyniki;
        }

        private static void Dodaj(Dictionary<string, List<TowarErp>> slownik, string klucz, TowarErp t)
        {
            if (!slownik.TryGetValue(klucz, out var lista)) slownik[klucz] = lista = new List<TowarErp>();
            lista.Add(t);
        }
    }
}
