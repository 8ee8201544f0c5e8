/*
 * Provides the shared base for the typed tables and rows. TabelaTypowana builds its columns from
 * tuples of name, type and default, and it creates TRow instances through reflection.
 * WierszTypowany reads a column either with a fallback value for DBNull or by requiring that a
 * value is present.
 */
using System;
using System.Data;
using System.Reflection;

namespace DokumentLibraryCore {

    /// <summary>
    /// Wspólna podstawa tabel typowanych dsDokument, dsTowary i dsSchematyImportu (zwarty odpowiednik kodu
    /// generowanego przez projektanta DataSet): kolumny z typem i wartością domyślną, licznik i indeksator.
    /// </summary>
    public class TabelaTypowana<TRow> : TypedTableBase<TRow> where TRow : DataRow {

        protected TabelaTypowana(string nazwa, params (string Nazwa, Type Typ, object Domyslna)[] kolumny) {
            TableName = nazwa;
            BeginInit();
            foreach (var (kolumna, typ, domyslna) in kolumny) {
                DataColumn column = new DataColumn(kolumna, typ, null, MappingType.Element);
                // With a null default the column has no DefaultValue, so a new row holds DBNull
                // there until it is set.
                if (domyslna != null) {
                    column.DefaultValue = domyslna;
                }
                Columns.Add(column);
            }
            EndInit();
        }

        public int Count {
            get { return Rows.Count; }
        }

        public TRow this[int index] {
            get { return (TRow)Rows[index]; }
        }

        protected override Type GetRowType() {
            return typeof(TRow);
        }

        protected override DataTable CreateInstance() {
            // Uses the runtime type, so copies of a derived table are created as that derived
            // type. This needs a public parameterless constructor.
            return (DataTable)Activator.CreateInstance(GetType());
        }

        protected override DataRow NewRowFromBuilder(DataRowBuilder builder) {
            // NonPublic is included because the row constructors are internal.
            return (DataRow)Activator.CreateInstance(typeof(TRow), BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, new object[] { builder }, null);
        }
    }

    /// <summary>Wiersz tabeli typowanej: odczyt kolumny z wartością zastępczą dla DBNull albo z wyjątkiem.</summary>
    public class WierszTypowany : DataRow {

        protected internal WierszTypowany(DataRowBuilder rb) : base(rb) {
        }

        protected T Czytaj<T>(string kolumna, T nullValue) {
            // DBNull returns nullValue. Any other value is cast directly, so a value of a
            // different type throws InvalidCastException.
            return IsNull(kolumna) ? nullValue : (T)this[kolumna];
        }

        protected T CzytajWymagane<T>(string kolumna) {
            try {
                return (T)this[kolumna];
            } catch (InvalidCastException e) {
                // A DBNull value fails the cast, and that failure is rethrown as
                // StrongTypingException naming the column and the table.
                throw new StrongTypingException("Wartość z kolumny '" + kolumna + "' w tabeli '" + Table.TableName + "' to DBNull.", e);
            }
        }
    }
}
