namespace DocumentLibCore.Properties
{
    /// <summary>Ustawienia drukowania etykiet Zebra (folder wzorów, długość linii nazwy, drukarka).</summary>
    public sealed class Settings1
    {
        /// <summary>
        /// Single shared instance; nothing here loads values, so they stay empty or zero until
        /// something assigns them.
        /// </summary>
        public static Settings1 Default { get; } = new Settings1();

        public string ZebraTemDir { get; set; } = "";
        public int ZebraLineLength { get; set; }
        public string ZebraPrinterName { get; set; } = "";
    }
}
