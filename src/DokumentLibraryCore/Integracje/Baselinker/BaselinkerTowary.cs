/*
 * Refreshes a snapshot of one catalog in the BL inventory, matches its rows to ERP goods by SKU or
 * EAN, and pushes ERP stock levels or prices to BL for the matched rows. Each of the three public
 * tasks reads InventoryId first, then calls Odswiez, which downloads the whole catalog, runs the
 * matching and saves the snapshot through the shared BlKatalogRepo. STANY and CENY then compare
 * ERP values with the BL values in the fresh snapshot and store the computed targets. Only when
 * TrybTestowy is off do they send the differing rows and record per-row warnings or sent values.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using IntegrationClients.Baselinker;
using IntegrationClients.Http;

namespace DokumentLibraryCore.Integracje.Baselinker
{
    /// <summary>
    /// Zadania BL "stateczne":
    /// TOWARY — odświeżenie snapshotu katalogu BL + dopasowanie do ERP (SKU/EAN);
    /// STANY  — wysłanie stanu magazynowego z wybranych magazynów ERP (update z różnic);
    /// CENY   — wysłanie ceny/cen z wybranej tabeli cen ERP do wybranej grupy BL.
    /// Zapisy na BL wyłącznie dla pozycji skojarzonych z towarem ERP.
    /// STANY/CENY sterowane flagą TrybTestowy (domyślnie TAK): przelicza i ZAPISUJE w snapshocie
    /// do odczytu, NIE wysyła. Katalog BL = InventoryId.
    /// </summary>
    public static class BaselinkerTowary
    {
        /// <summary>
        /// Upper limit on how many individual BL warnings PokazOstrzezenia reports before it
        /// collapses the rest into one summary line.
        /// </summary>
        private const int MaxOstrzezenWWyniku = 20;

        /// <summary>
        /// Every task goes through this shared repository, so catalog snapshots, ERP reads and
        /// result writes all use the same store.
        /// </summary>
        internal static BlKatalogRepo Katalog { get { return BaselinkerZadania.KatalogRepo; } }

        /// <summary>Wynik odświeżenia katalogu: liczniki dopasowania + wiersze (już zapisane w snapshot).</summary>
        internal sealed class KatalogOdswiezony
        {
            public List<BlKatalogWiersz> Wiersze { get; } = new List<BlKatalogWiersz>();
            /// <summary>
            /// Counters filled by Odswiez: Produktow and Wariantow split rows by ParentId, and the
            /// other five count rows per match outcome, so together those five add up to
            /// Wiersze.Count.
            /// </summary>
            public int Produktow, Wariantow, Glownych, PoSku, PoEan, Brak, Niejednoznacznych;
        }

        /// <summary>
        /// Downloads every product of the catalog, builds one snapshot row per product, matches all
        /// rows to ERP goods in the given key order and saves the rows before returning them with
        /// their counters.
        /// </summary>
        internal static KatalogOdswiezony Odswiez(IntegracjaKontekst k, BaselinkerClient klient, long inventoryId, IReadOnlyList<string> kolejnosc, BlKatalogRepo repo)
        {
            List<BlInventoryProduct> pozycje = klient.GetAllInventoryProductsAsync(inventoryId.ToString(CultureInfo.InvariantCulture)).WaitResult();
            // A product has variants when some other product names it as its parent, so the set of
            // all non-zero ParentId values marks those rows.
            var parenty = new HashSet<long>(pozycje.Where(p => p.ParentId != 0).Select(p => p.ParentId));
            KatalogOdswiezony r = new KatalogOdswiezony();
            foreach (BlInventoryProduct produkt in pozycje)
            {
                BlKatalogWiersz wiersz = new BlKatalogWiersz
                {
                    BlId = produkt.Id,
                    ParentId = produkt.ParentId,
                    MaWarianty = parenty.Contains(produkt.Id),
                    Sku = produkt.Sku,
                    Ean = produkt.Ean,
                    Nazwa = produkt.Name,
                    StanyBl = produkt.Stock != null ? new Dictionary<string, decimal>(produkt.Stock) : new Dictionary<string, decimal>()
                };
                if (produkt.Prices != null)
                {
                    foreach (KeyValuePair<string, decimal> cena in produkt.Prices)
                    {
                        // Price group keys arrive as text; keys that do not parse as integers are
                        // skipped, so CenyBl holds only numeric group ids.
                        if (long.TryParse(cena.Key, NumberStyles.Integer, CultureInfo.InvariantCulture, out var gid))
                        {
                            wiersz.CenyBl[gid] = cena.Value;
                        }
                    }
                }
                r.Wiersze.Add(wiersz);
            }
            // Matching runs once for the whole catalog; PreferujEan is off unless the parameter
            // sets it.
            Dictionary<long, WynikDopasowania> dop = KatalogDopasowanie.Dopasuj(
                r.Wiersze.Select(w => new PozycjaDoDopasowania { BlId = w.BlId, Sku = w.Sku, Ean = w.Ean, MaWarianty = w.MaWarianty }),
                repo.PobierzTowaryErp(), kolejnosc, k.Parametry.Flaga("PreferujEan", false));
            foreach (BlKatalogWiersz w in r.Wiersze)
            {
                // The indexer throws if Dopasuj returned no entry for a BL id, so every row passed
                // in must come back with a result.
                WynikDopasowania d = dop[w.BlId];
                w.Dopasowanie = d.Dopasowanie;
                w.ErpId = d.ErpId;
                w.ErpKod = d.ErpKod;
                if (w.ParentId == 0L)
                {
                    r.Produktow++;
                }
                else
                {
                    r.Wariantow++;
                }
                switch (d.Dopasowanie)
                {
                    case "SKU": r.PoSku++; break;
                    case "EAN": r.PoEan++; break;
                    case "GLOWNY": r.Glownych++; break;
                    case "NIEJEDNOZNACZNE": r.Niejednoznacznych++; break;
                    // Any label other than the four listed, including an empty one, counts as no
                    // match.
                    default: r.Brak++; break;
                }
            }
            // The snapshot is saved under the account and catalog before STANY or CENY read rows
            // from it, so their later snapshot writes refer to these rows.
            repo.ZapiszKatalog(k.Konto.Id, inventoryId, r.Wiersze);
            return r;
        }

        private static bool OdczytajInventoryId(IntegracjaKontekst k, string zadanie, out long inventoryId)
        {
            // Only a positive integer is accepted; zero, a negative value, text or a missing
            // parameter all fail.
            if (long.TryParse(k.Parametry.Tekst("InventoryId", ""), NumberStyles.Integer, CultureInfo.InvariantCulture, out inventoryId) && inventoryId > 0L)
            {
                return true;
            }
            // Reports the missing parameter through the context and returns false, so the caller
            // stops with 0 and contacts BL no further.
            k.Wynik("Zadanie " + zadanie + " wymaga parametru InventoryId=<id katalogu BL> (dostępne katalogi: getInventories, np. 82152).", 1, 0, "");
            return false;
        }

        private static List<string> KolejnoscDopasowania(IntegracjaKontekst k)
        {
            // Entries are upper-cased and anything other than SKU or EAN is dropped, keeping the
            // order given; for example "ean, name" becomes just EAN.
            List<string> r = k.Parametry.ListaTekst("Dopasowanie").Select(s => s.ToUpperInvariant()).Where(s => s == "SKU" || s == "EAN").ToList();
            if (r.Count == 0)
            {
                // With nothing valid left, SKU is tried before EAN.
                r = new List<string> { "SKU", "EAN" };
            }
            return r;
        }

        // ---------------- TOWARY ----------------
        public static int Towary(IntegracjaKontekst k, BaselinkerClient klient)
        {
            if (!OdczytajInventoryId(k, "TOWARY", out var inventoryId))
            {
                return 0;
            }
            KatalogOdswiezony r = Odswiez(k, klient, inventoryId, KolejnoscDopasowania(k), Katalog);
            k.Wynik("Katalog BL " + inventoryId + ": " + r.Wiersze.Count + " pozycji (produktów " + r.Produktow + ", wariantów " + r.Wariantow + "; głównych z wariantami " + r.Glownych + "), dopasowanych SKU " + r.PoSku + " / EAN " + r.PoEan + ", brak " + r.Brak + ", niejednoznacznych " + r.Niejednoznacznych, 0, r.Wiersze.Count, "konto " + k.Konto.Nazwa);
            return r.Wiersze.Count;
        }

        // ---------------- STANY ----------------
        public static int Stany(IntegracjaKontekst k, BaselinkerClient klient)
        {
            if (!OdczytajInventoryId(k, "STANY", out var inventoryId))
            {
                return 0;
            }
            List<string> magazyny = k.Parametry.ListaTekst("Magazyny");
            string magBl = k.Parametry.Tekst("MagazynBL", "");
            string stan = k.Parametry.Tekst("Stan", "MAGAZYNOWY").ToUpperInvariant();
            bool testowy = k.Parametry.Flaga("TrybTestowy", true);
            List<string> braki = new List<string>();
            // All parameter problems are collected first, so a single result line names every
            // missing or wrong value at once.
            if (magazyny.Count == 0) { braki.Add("Magazyny=<symbole magazynów ERP>"); }
            if (magBl == "") { braki.Add("MagazynBL=<magazyn BL, np. bl_113849>"); }
            if (stan != "MAGAZYNOWY" && stan != "DOSTEPNY") { braki.Add("Stan=MAGAZYNOWY|DOSTEPNY (jest: " + stan + ")"); }
            if (braki.Count > 0)
            {
                k.Wynik("Zadanie STANY: brak lub błędny parametr: " + string.Join("; ", braki) + ". Nic nie wysłano.", 1, 0, "");
                return 0;
            }
            // stan dostępny = magazynowy - rezerwacje
            bool odejmijRez = stan == "DOSTEPNY";
            BlKatalogRepo repo = Katalog;
            // The catalog is refreshed only after parameter checks pass, so a bad configuration
            // never downloads or overwrites the snapshot.
            KatalogOdswiezony katalog = Odswiez(k, klient, inventoryId, KolejnoscDopasowania(k), repo);
            var magSet = new HashSet<string>(magazyny, StringComparer.OrdinalIgnoreCase);
            Dictionary<int, decimal> stanyErp = new Dictionary<int, decimal>();
            // ERP stock rows are summed per ERP good over the chosen warehouses only; for example
            // with DOSTEPNY, warehouse A with 10 in stock and 3 reserved plus warehouse B with 5
            // and 0 gives 12.
            foreach ((int erpId, string magazyn, decimal ilosc, decimal rezerwacje) in repo.PobierzStanyErp())
            {
                // The warehouse symbol is trimmed and compared case-insensitively against the
                // configured list, and a null symbol becomes empty.
                if (!magSet.Contains((magazyn ?? "").Trim()))
                {
                    continue;
                }
                stanyErp.TryGetValue(erpId, out var juz);
                stanyErp[erpId] = juz + (odejmijRez ? ilosc - rezerwacje : ilosc);
            }
            // Only rows flagged DoWysylki are compared and sent; the final summary reports main
            // products with variants and unmatched or ambiguous rows as skipped.
            List<BlKatalogWiersz> dopasowane = katalog.Wiersze.Where(w => w.DoWysylki).ToList();
            var snapWyliczone = new List<(int, int)>();
            var roznice = new List<(BlKatalogWiersz, int)>();
            foreach (BlKatalogWiersz w in dopasowane)
            {
                stanyErp.TryGetValue(w.ErpId.Value, out var sumaD);
                // The target is the whole-number floor of the sum, never below zero: 7.9 gives 7
                // and -3 gives 0.
                int docelowy = (int)Math.Max(decimal.Zero, Math.Floor(sumaD));
                snapWyliczone.Add((w.Id, docelowy));
                // A BL row with no stock under MagazynBL leaves stanBl at zero, so a target of 0
                // there is not counted as a difference.
                w.StanyBl.TryGetValue(magBl, out var stanBl);
                if (stanBl != docelowy)
                {
                    roznice.Add((w, docelowy));
                }
            }
            // Computed targets are stored for every matched row even in test mode, so they can be
            // read back without anything being sent.
            repo.ZapiszStanyErp(snapWyliczone);
            int wyslano = 0, bledy = 0;
            if (!testowy && roznice.Count > 0)
            {
                var towary = new Dictionary<long, IDictionary<string, int>>();
                foreach ((BlKatalogWiersz w, int docelowy) in roznice)
                {
                    // Each differing product sends a single entry keyed by the BL warehouse.
                    towary[w.BlId] = new Dictionary<string, int> { { magBl, docelowy } };
                }
                BlUpdateOutcome wynik = klient.UpdateInventoryProductsStockWithWarningsAsync(inventoryId.ToString(CultureInfo.InvariantCulture), towary).WaitResult();
                List<(int Id, string Tresc)> bledyLista = new List<(int, string)>();
                List<(int Id, int Stan)> wyslaneLista = new List<(int, int)>();
                foreach ((BlKatalogWiersz w, int docelowy) in roznice)
                {
                    // Warnings are keyed by BL product id; a product with a warning is recorded as
                    // an error and the rest as sent with their target.
                    if (wynik.Warnings.TryGetValue(w.BlId, out string tresc))
                    {
                        bledyLista.Add((w.Id, tresc));
                    }
                    else
                    {
                        wyslaneLista.Add((w.Id, docelowy));
                    }
                }
                repo.ZapiszBlad(bledyLista);
                repo.ZapiszStanWyslany(wyslaneLista);
                wyslano = wyslaneLista.Count;
                bledy = bledyLista.Count;
                // The differing rows are passed so each warning can be labelled with its SKU or
                // ERP code.
                PokazOstrzezenia(k, roznice.Select(r => r.Item1).ToList(), wynik.Warnings);
            }
            k.Wynik("Stany BL: pozycji dopasowanych " + dopasowane.Count + ", różnic " + roznice.Count + ", wysłano " + wyslano + ", ostrzeżeń " + bledy + ", pominięto (głównych z wariantami " + katalog.Glownych + ", bez jednoznacznego dopasowania " + (katalog.Brak + katalog.Niejednoznacznych) + "), TRYB TESTOWY: " + (testowy ? "tak" : "nie"), 0, wyslano, "konto " + k.Konto.Nazwa);
            return wyslano;
        }

        // ---------------- CENY ----------------
        public static int Ceny(IntegracjaKontekst k, BaselinkerClient klient)
        {
            if (!OdczytajInventoryId(k, "CENY", out var inventoryId))
            {
                return 0;
            }
            bool testowy = k.Parametry.Flaga("TrybTestowy", true);
            List<(int NrCeny, long Grupa)> mapowania = new List<(int, long)>();
            foreach (string txt in k.Parametry.ListaTekst("GrupyCen"))
            {
                // Each entry must split into exactly two integer parts, for example 5:72504 gives
                // price number 5 and group 72504. The first bad entry stops the task before BL is
                // contacted.
                string[] cz = txt.Split(':');
                if (cz.Length == 2 && int.TryParse(cz[0].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var nrCeny) && long.TryParse(cz[1].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var grupa))
                {
                    mapowania.Add((nrCeny, grupa));
                }
                else
                {
                    k.Wynik("Zadanie CENY: błędny zapis GrupyCen '" + txt + "' (oczekiwano <nr ceny ERP>:<id grupy BL>, np. 5:72504). Nic nie wysłano.", 1, 0, "");
                    return 0;
                }
            }
            if (mapowania.Count == 0)
            {
                k.Wynik("Zadanie CENY wymaga parametru GrupyCen=<nr ceny ERP>:<id grupy BL> (np. 5:72504). Nic nie wysłano.", 1, 0, "");
                return 0;
            }
            List<BlPriceGroup> grupyBl = klient.GetInventoryPriceGroupsAsync().WaitResult();
            foreach ((int NrCeny, long Grupa) m in mapowania)
            {
                // Every mapped group must exist on the account and must not be dependent, because
                // BL computes a dependent group's prices itself. Any failure stops the task before
                // the catalog is refreshed.
                BlPriceGroup g = grupyBl.FirstOrDefault(x => x.PriceGroupId == m.Grupa);
                if (g == null)
                {
                    k.Wynik("Zadanie CENY: grupa cen BL " + m.Grupa + " nie istnieje na koncie. Nic nie wysłano.", 1, 0, "");
                    return 0;
                }
                if (g.IsDependent)
                {
                    k.Wynik("Zadanie CENY: grupa cen BL " + m.Grupa + " (" + g.Name + ") jest zależna od grupy " + g.SourcePriceGroupId + " — BL liczy jej ceny sam. Wskaż grupę typu standard. Nic nie wysłano.", 1, 0, "");
                    return 0;
                }
            }
            BlKatalogRepo repo = Katalog;
            KatalogOdswiezony katalog = Odswiez(k, klient, inventoryId, KolejnoscDopasowania(k), repo);
            // ERP prices are looked up by the pair of ERP good id and ERP price number.
            Dictionary<(int, int), decimal> cenyErp = repo.PobierzCenyErp(mapowania.Select(m => m.NrCeny));
            List<BlKatalogWiersz> dopasowane = katalog.Wiersze.Where(w => w.DoWysylki).ToList();
            var snap = new List<(int, long, decimal)>();
            var roznice = new List<(BlKatalogWiersz, long, decimal)>();
            int bezCeny = 0;
            foreach (BlKatalogWiersz w in dopasowane)
            {
                foreach ((int NrCeny, long Grupa) m in mapowania)
                {
                    // Prices that are missing or not above zero are never sent. Each such product
                    // and group pair adds one to bezCeny.
                    if (cenyErp.TryGetValue((w.ErpId.Value, m.NrCeny), out var cERP) && cERP > decimal.Zero)
                    {
                        // Rounded to cents with midpoint away from zero, so 10.005 becomes 10.01.
                        cERP = Math.Round(cERP, 2, MidpointRounding.AwayFromZero);
                        snap.Add((w.Id, m.Grupa, cERP));
                        // A pair differs when BL has no price in that group or the prices are at
                        // least 0.01 apart; an ERP price of 19.994 rounds to 19.99 and matches a
                        // BL price of 19.99.
                        if (!w.CenyBl.TryGetValue(m.Grupa, out var cBl) || Math.Abs(cBl - cERP) >= 0.01m)
                        {
                            roznice.Add((w, m.Grupa, cERP));
                        }
                    }
                    else
                    {
                        bezCeny++;
                    }
                }
            }
            repo.ZapiszCenyErp(snap);
            int wyslano = 0, bledy = 0;
            if (!testowy && roznice.Count > 0)
            {
                var towary = new Dictionary<long, IDictionary<string, decimal>>();
                foreach ((BlKatalogWiersz w, long grupa, decimal cena) in roznice)
                {
                    if (!towary.TryGetValue(w.BlId, out IDictionary<string, decimal> ceny))
                    {
                        // Several groups for the same product are merged into one entry of the
                        // request, keyed by the group id as text.
                        ceny = (towary[w.BlId] = new Dictionary<string, decimal>());
                    }
                    ceny[grupa.ToString(CultureInfo.InvariantCulture)] = cena;
                }
                BlUpdateOutcome wynik = klient.UpdateInventoryProductsPricesWithWarningsAsync(inventoryId.ToString(CultureInfo.InvariantCulture), towary).WaitResult();
                List<(int Id, string Tresc)> bledyLista = new List<(int, string)>();
                List<(int Id, long Grupa, decimal Cena)> wyslaneLista = new List<(int, long, decimal)>();
                foreach ((BlKatalogWiersz w, long grupa, decimal cena) in roznice)
                {
                    // A warning applies to the whole product, so every group of that product is
                    // recorded as an error, even groups whose price might have been accepted.
                    if (wynik.Warnings.TryGetValue(w.BlId, out string tresc))
                    {
                        bledyLista.Add((w.Id, tresc));
                    }
                    else
                    {
                        wyslaneLista.Add((w.Id, grupa, cena));
                    }
                }
                // A product with several differing groups adds the same id and text several times;
                // Distinct leaves one record of each.
                repo.ZapiszBlad(bledyLista.Distinct());
                repo.ZapiszCenyWyslane(wyslaneLista);
                wyslano = wyslaneLista.Count;
                // Here warnings are counted per BL product, whereas wyslaneLista counts product
                // and group pairs.
                bledy = wynik.Warnings.Count;
                // Distinct keeps one row per product for the SKU lookup in the warning lines.
                PokazOstrzezenia(k, roznice.Select(r => r.Item1).Distinct().ToList(), wynik.Warnings);
            }
            k.Wynik("Ceny BL: pozycji dopasowanych " + dopasowane.Count + ", różnic " + roznice.Count + ", wysłano " + wyslano + ", ostrzeżeń " + bledy + ", bez ceny w ERP " + bezCeny + ", TRYB TESTOWY: " + (testowy ? "tak" : "nie"), 0, wyslano, "konto " + k.Konto.Nazwa);
            return wyslano;
        }

        private static void PokazOstrzezenia(IntegracjaKontekst k, List<BlKatalogWiersz> wyslane, Dictionary<long, string> ostrzezenia)
        {
            int pokazano = 0;
            // Warnings are reported in ascending BL id order, so the same ones are shown on every
            // run with the same input.
            foreach (KeyValuePair<long, string> kv in ostrzezenia.OrderBy(x => x.Key))
            {
                // The check runs before the increment, so exactly MaxOstrzezenWWyniku warnings are
                // reported and the loop stops at the next one.
                if (pokazano++ >= MaxOstrzezenWWyniku)
                {
                    break;
                }
                BlKatalogWiersz w = wyslane.FirstOrDefault(x => x.BlId == kv.Key);
                // When the warned id is not among the passed rows, the line shows only the BL id
                // and 0 is passed in place of an ERP id.
                k.Wynik("BL odrzucił pozycję " + kv.Key + (w != null ? " (" + (w.Sku ?? w.ErpKod) + ")" : "") + ": " + kv.Value, 1, w != null ? w.ErpId.GetValueOrDefault() : 0, "");
            }
            if (ostrzezenia.Count > MaxOstrzezenWWyniku)
            {
                // Only the number of remaining warnings is reported; the text points to where
                // their messages are kept.
                k.Wynik("... i " + (ostrzezenia.Count - MaxOstrzezenWWyniku) + " kolejnych ostrzeżeń BL (komunikaty w BlKatalog.Blk_Blad).", 1, 0, "");
            }
        }
    }
}
