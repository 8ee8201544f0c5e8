// Zamiennik biblioteki iPosLib (producenta, niedostępnej w rejestrach; stand-in for iPosLib): odczyt dokumentów
// i pozycji z serwera iPos przez HTTP (JSON), tylko składowe, których używa dsDokument.
using System;
using System.Collections.Generic;
using System.Net.Http;
using Newtonsoft.Json;

namespace iPosLib
{
    /// <summary>Odwołanie do obiektu iPos (klient, płatność, definicja) z jego id w ERP.</summary>
    public class RemoteRef
    {
        public int remote_id;
    }

    /// <summary>Nagłówek dokumentu sprzedaży iPos.</summary>
    public class DocInfo
    {
        public string _id;
        public int number;
        public int shift;
        public string posid;
        public DateTime date;
        public int year;
        public int month;
        public string description;
        /// <summary>Id dokumentu w ERP; 0 = jeszcze nie wyeksportowany.</summary>
        public int remote_id;
        public RemoteRef customer;
        public RemoteRef payment;
        public RemoteRef definition;

        public DateTime GetDate() => date.Kind == DateTimeKind.Utc ? date.ToLocalTime() : date;

        /// <summary>GET serwer + zapytanie (np. /toexport/GRUPA[/definicja]) → lista dokumentów.</summary>
        public static List<DocInfo> getList(string serwer, string query) => Serwer.Pobierz<DocInfo>(serwer, query);
    }

    /// <summary>Pozycja dokumentu iPos.</summary>
    public class LineInfo
    {
        public int lp;
        public int article_remote_id;
        public string name;
        public string description;
        public string um;
        public double quantity;
        public decimal price;
        public decimal orginal_price;
        public decimal tax;
        public decimal value;
        public bool storno;

        /// <summary>GET serwer + /lines/{doc_id} → pozycje dokumentu.</summary>
        public static List<LineInfo> getListForDocument(string serwer, string doc_id) =>
            Serwer.Pobierz<LineInfo>(serwer, "/lines/" + Uri.EscapeDataString(doc_id ?? ""));
    }

    internal static class Serwer
    {
        private static readonly HttpClient Http = new HttpClient();

        public static List<T> Pobierz<T>(string serwer, string sciezka) =>
            JsonConvert.DeserializeObject<List<T>>(Http.GetStringAsync((serwer ?? "").TrimEnd('/') + sciezka).GetAwaiter().GetResult())
            ?? new List<T>();
    }
}
