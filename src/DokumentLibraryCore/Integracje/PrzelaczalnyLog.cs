using IntegrationClients.Http;

namespace DokumentLibraryCore.Integracje
{
    /// <summary>
    /// <see cref="ILogSink"/> z podmienialnym celem – wpisy trafiają do aktualnie ustawionego <see cref="Cel"/>.
    /// </summary>
    public sealed class PrzelaczalnyLog : ILogSink
    {
        /// <summary>
        /// Volatile, so a target swapped on another thread is seen by Log. A null target drops
        /// entries.
        /// </summary>
        private volatile ILogSink _cel;

        public ILogSink Cel
        {
            get { return _cel; }
            set { _cel = value; }
        }

        public void Log(ApiLogEntry entry)
        {
            // The field is read once, so a concurrent switch to null cannot throw here.
            _cel?.Log(entry);
        }
    }
}
