// Zamiennik biblioteki IntegrationClients (producenta, niedostępnej w rejestrach): wspólna część HTTP
// klientów Baselinker, Apilo i Easyship — log wywołań, magazyn tokenów, maskowanie sekretów, wyjątek
// transportu i WaitResult. Napisany na podstawie wywołań w src/, tylko wywoływane składowe.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace IntegrationClients.Http
{
    /// <summary>Odbiorca wpisów z każdego wywołania API.</summary>
    public interface ILogSink
    {
        void Log(ApiLogEntry entry);
    }

    /// <summary>Jedno wywołanie API: operacja, status HTTP, czas, treść żądania i odpowiedzi, błąd.</summary>
    public sealed class ApiLogEntry
    {
        public string Operation { get; set; }
        public int? StatusCode { get; set; }
        public long ElapsedMs { get; set; }
        public string Request { get; set; }
        public string Response { get; set; }
        public string Error { get; set; }
    }

    /// <summary>Trwały magazyn tokenów OAuth jednego konta.</summary>
    public interface ITokenStore
    {
        TokenSet Load();
        void Save(TokenSet tokens);
    }

    public sealed class TokenSet
    {
        public string AccessToken { get; set; }
        public DateTime? AccessExpiresUtc { get; set; }
        public string RefreshToken { get; set; }
        public DateTime? RefreshExpiresUtc { get; set; }
        public string AuthCode { get; set; }
    }

    public static class SecretMasker
    {
        private const string Maska = "***";

        /// <summary>Zastępuje w tekście każde wystąpienie każdego podanego sekretu maską.</summary>
        public static string Apply(string text, IEnumerable<string> secrets)
        {
            if (string.IsNullOrEmpty(text) || secrets == null) return text;
            foreach (var sekret in secrets)
            {
                if (!string.IsNullOrEmpty(sekret)) text = text.Replace(sekret, Maska, StringComparison.Ordinal);
            }
            return text;
        }
    }

    /// <summary>Nieudany transport: brak połączenia, przekroczony czas, odpowiedź, której nie da się odczytać.</summary>
    public class ApiTransportException : Exception
    {
        public ApiTransportException(string message, Exception inner = null) : base(message, inner) { }
    }

    public static class TaskExtensions
    {
        /// <summary>Czeka na wynik i rzuca wyjątek zadania taki, jaki był (bez AggregateException).</summary>
        public static T WaitResult<T>(this Task<T> task) => task.GetAwaiter().GetResult();

        public static void WaitResult(this Task task) => task.GetAwaiter().GetResult();
    }

    /// <summary>
    /// Jedno wywołanie HTTP klientów: pomiar czasu, wpis ApiLogEntry do logu (z zamaskowanymi sekretami),
    /// błąd transportu jako ApiTransportException. Interpretacja statusu i treści należy do klienta.
    /// </summary>
    internal static class Wywolanie
    {
        /// <summary>Tokeny wydane w odpowiedzi (accessToken, refreshToken, Token…) — do logu trafiają zamaskowane.</summary>
        private static readonly Regex Tokeny = new Regex("(\"[a-z]*token\"\\s*:\\s*\")[^\"]*", RegexOptions.IgnoreCase);

        public static async Task<(int Status, string Body)> WyslijAsync(HttpClient http, HttpRequestMessage zadanie,
            string operacja, string trescZadania, ILogSink log, IEnumerable<string> sekrety, LimitNaMinute limit = null)
        {
            if (limit != null) await limit.CzekajAsync().ConfigureAwait(false);
            var czas = Stopwatch.StartNew();
            int status = 0;
            string tresc = null;
            Exception wyjatek = null;
            try
            {
                using (var odpowiedz = await http.SendAsync(zadanie).ConfigureAwait(false))
                {
                    status = (int)odpowiedz.StatusCode;
                    tresc = await odpowiedz.Content.ReadAsStringAsync().ConfigureAwait(false);
                }
            }
            catch (Exception ex) when (ex is HttpRequestException || ex is TaskCanceledException)
            {
                wyjatek = ex;
            }
            log?.Log(new ApiLogEntry
            {
                Operation = operacja,
                StatusCode = wyjatek == null ? status : (int?)null,
                ElapsedMs = czas.ElapsedMilliseconds,
                Request = SecretMasker.Apply(trescZadania, sekrety),
                Response = tresc == null ? null : Tokeny.Replace(SecretMasker.Apply(tresc, sekrety), "$1***"),
                Error = SecretMasker.Apply(wyjatek?.Message ?? (status >= 400 ? "HTTP " + status : null), sekrety),
            });
            if (wyjatek != null) throw new ApiTransportException(operacja + ": " + SecretMasker.Apply(wyjatek.Message, sekrety), wyjatek);
            return (status, tresc);
        }
    }

    /// <summary>Odczyt odpowiedzi klientów REST (Apilo, Easyship): treść JSON i komunikat błędu.</summary>
    internal static class OdpowiedzApi
    {
        public static T Czytaj<T>(string tresc, string operacja, JsonSerializerSettings ustawienia)
        {
            if (string.IsNullOrWhiteSpace(tresc)) return default;
            try { return JsonConvert.DeserializeObject<T>(tresc, ustawienia); }
            catch (JsonException ex) { throw new ApiTransportException(operacja + ": nieczytelna odpowiedź (" + ex.Message + ")", ex); }
        }

        /// <summary>Komunikat z treści błędu: pole message/Message/error/title, inaczej początek treści.</summary>
        public static string Komunikat(string tresc)
        {
            if (string.IsNullOrWhiteSpace(tresc)) return null;
            try
            {
                if (JToken.Parse(tresc) is JObject j)
                    foreach (var pole in new[] { "message", "error", "title" })
                        if (j.GetValue(pole, StringComparison.OrdinalIgnoreCase) is JValue v && v.Value != null) return v.ToString();
            }
            catch (JsonException) { }
            return tresc.Length > 300 ? tresc.Substring(0, 300) : tresc;
        }
    }

    /// <summary>Ogranicznik liczby żądań na minutę (okno przesuwne); 0 lub mniej = bez limitu.</summary>
    internal sealed class LimitNaMinute
    {
        private readonly int _naMinute;
        private readonly Queue<DateTime> _wyslane = new Queue<DateTime>();
        private readonly SemaphoreSlim _blokada = new SemaphoreSlim(1, 1);

        public LimitNaMinute(int naMinute) { _naMinute = naMinute; }

        public async Task CzekajAsync()
        {
            if (_naMinute <= 0) return;
            await _blokada.WaitAsync().ConfigureAwait(false);
            try
            {
                var teraz = DateTime.UtcNow;
                while (_wyslane.Count > 0 && teraz - _wyslane.Peek() >= TimeSpan.FromMinutes(1)) _wyslane.Dequeue();
                if (_wyslane.Count >= _naMinute)
                {
                    var czekaj = _wyslane.Peek().AddMinutes(1) - teraz;
                    if (czekaj > TimeSpan.Zero) await Task.Delay(czekaj).ConfigureAwait(false);
                    _wyslane.Dequeue();
                }
                _wyslane.Enqueue(DateTime.UtcNow);
            }
            finally { _blokada.Release(); }
        }
    }
}
