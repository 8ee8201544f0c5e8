// Zamiennik biblioteki IntegrationClients (producenta, niedostępnej w rejestrach): wspólna część HTTP
// klientów Baselinker, Apilo i Easyship — log wywołań, magazyn tokenów, maskowanie sekretów, wyjątek
// transportu i WaitResult. Napisany na podstawie wywołań w src/, tylko wywoływane składowe.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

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
        public const string Maska = "***";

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
        public static async Task<(int Status, string Body)> WyslijAsync(HttpClient http, HttpRequestMessage zadanie,
            string operacja, string trescZadania, ILogSink log, IEnumerable<string> sekrety, LimitNaMinute limit = null)
        {
            if (limit != null) await limit.CzekajAsync().ConfigureAwait(false);
            var czas = Stopwatch.StartNew();
            int status;
            string tresc;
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
                Zapisz(log, sekrety, operacja, null, czas.ElapsedMilliseconds, trescZadania, null, ex.Message);
                throw new ApiTransportException(operacja + ": " + SecretMasker.Apply(ex.Message, sekrety), ex);
            }
            Zapisz(log, sekrety, operacja, status, czas.ElapsedMilliseconds, trescZadania, tresc,
                status >= 400 ? "HTTP " + status : null);
            return (status, tresc);
        }

        public static void Zapisz(ILogSink log, IEnumerable<string> sekrety, string operacja, int? status, long ms,
            string zadanie, string odpowiedz, string blad)
        {
            log?.Log(new ApiLogEntry
            {
                Operation = operacja,
                StatusCode = status,
                ElapsedMs = ms,
                Request = SecretMasker.Apply(zadanie, sekrety),
                Response = SecretMasker.Apply(odpowiedz, sekrety),
                Error = SecretMasker.Apply(blad, sekrety),
            });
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
