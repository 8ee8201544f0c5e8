/*
 * Splits a one-line street address into street, house number and flat with one anchored regex.
 * When no house number is found, the whole trimmed text is returned as the street. Empty or null
 * input gives three empty strings.
 */
using System;
using System.Text.RegularExpressions;

namespace DokumentLibraryCore.Integracje
{
    /// <summary>Rozbija adres typu "Testowa 2 m 19" na ulicę ("Testowa"), numer domu ("2") i lokal ("19").
    /// Gdy numeru domu nie da się rozpoznać, cały adres trafia do ulicy.</summary>
    public static class AdresParser
    {
        /// <summary>
        /// Example: "Długa 12A/3" gives ("Długa", "12A", "3"), and "Polna 2-4 lok. 5" gives
        /// ("Polna", "2-4", "5"). The street must end with a character that is not a digit, space
        /// or slash.
        /// </summary>
        private static readonly Regex Wzorzec = new Regex(
            @"^\s*(?<ulica>.*?[^\d\s/])?\s*(?<dom>\d+[A-Za-z]?(?:[-–]\d+[A-Za-z]?)?)\s*(?:(?:/|\s+m\.?\s*|\s+lok\.?\s*|\s+lokal\s*)(?<lokal>[\w\-/]+))?\s*$",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        public static (string, string, string) RozbijUlice(string adres)
        {
            string tekst = (adres ?? "").Trim();
            if (tekst == "")
            {
                return ("", "", "");
            }
            Match dopasowanie = Wzorzec.Match(tekst);
            if (!dopasowanie.Success || !dopasowanie.Groups["dom"].Success)
            {
                // For example, "Rynek" has no digits, so the result is ("Rynek", "", "").
                return (tekst, "", "");
            }
            string ulica = dopasowanie.Groups["ulica"].Success ? dopasowanie.Groups["ulica"].Value.Trim() : "";
            if (ulica == "")
            {
                ulica = tekst.Substring(0, Math.Max(0, dopasowanie.Groups["dom"].Index)).Trim();
            }
            string lokal = dopasowanie.Groups["lokal"].Success ? dopasowanie.Groups["lokal"].Value.Trim() : "";
            return (ulica, dopasowanie.Groups["dom"].Value.Trim(), lokal);
        }
    }
}
