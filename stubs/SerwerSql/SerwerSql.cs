// Zastępczy serwer SQL (stand-in for SQL Server): nasłuch TDS na 127.0.0.1, start z testu i z wiersza poleceń.
// dotnet run --project stubs/SerwerSql -- --port 14330 [--db plik.db] --script a.sql --script b.sql
using System.Net;
using System.Net.Sockets;

namespace SerwerSql;

public sealed class SerwerSql : IDisposable
{
    readonly TcpListener nasluch;
    readonly Silnik silnik;
    readonly List<TcpClient> klienci = new();

    public int Port { get; }

    SerwerSql(int port, string plikBazy)
    {
        silnik = new Silnik(plikBazy);
        // Binds only to the loopback address, so unlike SQL Server, which can listen on every
        // network interface, this server accepts connections from the local machine only.
        nasluch = new TcpListener(IPAddress.Loopback, port);
        nasluch.Start();
        Port = ((IPEndPoint)nasluch.LocalEndpoint).Port;
        new Thread(Przyjmuj) { IsBackground = true, Name = "SerwerSql" }.Start();
    }

    /// <summary>Uruchamia serwer (port 0 = wolny port; plikBazy null = nowa baza w pamięci) i wykonuje skrypty po kolei.</summary>
    public static SerwerSql Start(int port = 0, string plikBazy = null, params string[] skrypty)
    {
        var s = new SerwerSql(port, plikBazy);
        try
        {
            foreach (var sk in skrypty) s.WykonajSkrypt(sk);
        }
        catch
        {
            s.Dispose();
            throw;
        }
        return s;
    }

    public string ConnectionString(string baza = "firma") => $"Data Source=127.0.0.1,{Port};Initial Catalog={baza};User ID=sa;Password=SerwerSql1;";

    /// <summary>Wykonuje plik T-SQL (wsady rozdzielone GO); błąd przerywa skrypt wyjątkiem.</summary>
    public void WykonajSkrypt(string sciezka) => silnik.Wykonaj(new Sesja(), File.ReadAllText(sciezka), new Skrypt(sciezka));

    void Przyjmuj()
    {
        try
        {
            while (true)
            {
                var k = nasluch.AcceptTcpClient();
                k.NoDelay = true;
                lock (klienci) klienci.Add(k);
                new Thread(() => new PolaczenieTds(k, silnik).Obsluguj()) { IsBackground = true }.Start();
            }
        }
        catch (Exception e) when (e is SocketException or ObjectDisposedException) { }
    }

    public void Dispose()
    {
        nasluch.Stop();
        lock (klienci) foreach (var k in klienci) k.Dispose();
        lock (silnik) silnik.Dispose();
    }

    sealed class Skrypt(string sciezka) : IWyjscie
    {
        public void Wynik(string[] nazwy, Typ[] typy, List<object[]> wiersze) { }
        public void Zrobione(long ile, ushort polecenie) { }
        public void Blad(int numer, string tekst) => throw new InvalidOperationException($"{sciezka}: błąd {numer}: {tekst}");
    }

    static void Main(string[] args)
    {
        int port = 14330;
        string db = null;
        var skrypty = new List<string>();
        for (int i = 0; i + 1 < args.Length; i += 2)
            switch (args[i])
            {
                case "--port": port = int.Parse(args[i + 1]); break;
                case "--db": db = args[i + 1]; break;
                case "--script": skrypty.Add(args[i + 1]); break;
            }
        Console.WriteLine($"SerwerSql: 127.0.0.1,{Start(port, db, skrypty.ToArray()).Port}");
        Thread.Sleep(Timeout.Infinite); // do zatrzymania procesu (Ctrl+C, SIGTERM)
    }
}
