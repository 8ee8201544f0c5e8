using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Xml;
using System.Xml.Serialization;
using System.IO;
using System.Data.SqlClient;
using System.Text.Json;
using iPosLib;
using System.Net.Mail;
using System.Net.Http;
using System.Windows.Forms;
using PrzegladarkaDokumentow;
using System.Web;
using OfficeOpenXml;

namespace DokumentLibraryCore
{
    public partial class dsKsi
    {
        partial class ElementyDataTable
        {
            [System.Diagnostics.DebuggerNonUserCode]
            [System.CodeDom.Compiler.GeneratedCode("System.Data.Design.TypedDataSetGenerator", "17.0.0.0")]
            internal ElementyDataTable(DataTable table)
            {
                this.TableName = table.TableName;
                if (table.CaseSensitive != table.DataSet.CaseSensitive)
                {
                    this.CaseSensitive = table.CaseSensitive;
                }
                if (table.Locale.ToString() != table.DataSet.Locale.ToString())
                {
                    this.Locale = table.Locale;
                }
                if (table.Namespace != table.DataSet.Namespace)
                {
                    this.Namespace = table.Namespace;
                }
                this.Prefix = table.Prefix;
                this.MinimumCapacity = table.MinimumCapacity;
            }

            [System.Diagnostics.DebuggerNonUserCode]
            [System.CodeDom.Compiler.GeneratedCode("System.Data.Design.TypedDataSetGenerator", "17.0.0.0")]
            protected ElementyDataTable(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
                : base(info, context)
            {
                this.InitVars();
            }

            [System.Diagnostics.DebuggerNonUserCode]
            [System.CodeDom.Compiler.GeneratedCode("System.Data.Design.TypedDataSetGenerator", "17.0.0.0")]
            public DataColumn VaT_VaTIDColumn
            {
                get { return this.columnVaT_VaTID; }
            }

            [System.Diagnostics.DebuggerNonUserCode]
            [System.CodeDom.Compiler.GeneratedCode("System.Data.Design.TypedDataSetGenerator", "17.0.0.0")]
            public DataColumn VaT_VaNIDColumn
            {
                get { return this.columnVaT_VaNID; }
            }

            [System.Diagnostics.DebuggerNonUserCode]
            [System.CodeDom.Compiler.GeneratedCode("System.Data.Design.TypedDataSetGenerator", "17.0.0.0")]
            public DataColumn VaT_StawkaColumn
            {
                get { return this.columnVaT_Stawka; }
            }

            [System.Diagnostics.DebuggerNonUserCode]
            [System.CodeDom.Compiler.GeneratedCode("System.Data.Design.TypedDataSetGenerator", "17.0.0.0")]
            public DataColumn VaT_RodzajZakupuColumn
            {
                get { return this.columnVaT_RodzajZakupu; }
            }

            [System.Diagnostics.DebuggerNonUserCode]
            [System.CodeDom.Compiler.GeneratedCode("System.Data.Design.TypedDataSetGenerator", "17.0.0.0")]
            public DataColumn VaT_FlagaColumn
            {
                get { return this.columnVaT_Flaga; }
            }

            [System.Diagnostics.DebuggerNonUserCode]
            [System.CodeDom.Compiler.GeneratedCode("System.Data.Design.TypedDataSetGenerator", "17.0.0.0")]
            public DataColumn VaT_OdliczeniaColumn
            {
                get { return this.columnVaT_Odliczenia; }
            }

            [System.Diagnostics.DebuggerNonUserCode]
            [System.CodeDom.Compiler.GeneratedCode("System.Data.Design.TypedDataSetGenerator", "17.0.0.0")]
            public DataColumn VaT_NettoColumn
            {
                get { return this.columnVaT_Netto; }
            }

            [System.Diagnostics.DebuggerNonUserCode]
            [System.CodeDom.Compiler.GeneratedCode("System.Data.Design.TypedDataSetGenerator", "17.0.0.0")]
            public DataColumn VaT_VATColumn
            {
                get { return this.columnVaT_VAT; }
            }

            [System.Diagnostics.DebuggerNonUserCode]
            [System.CodeDom.Compiler.GeneratedCode("System.Data.Design.TypedDataSetGenerator", "17.0.0.0")]
            public DataColumn VaT_StawkaSymbolColumn
            {
                get { return this.columnVaT_StawkaSymbol; }
            }

            [System.Diagnostics.DebuggerNonUserCode]
            [System.CodeDom.Compiler.GeneratedCode("System.Data.Design.TypedDataSetGenerator", "17.0.0.0")]
            public DataColumn VaT_KatOpisColumn
            {
                get { return this.columnVaT_KatOpis; }
            }

            [System.Diagnostics.DebuggerNonUserCode]
            [System.CodeDom.Compiler.GeneratedCode("System.Data.Design.TypedDataSetGenerator", "17.0.0.0")]
            public DataColumn VaT_Kat2OpisColumn
            {
                get { return this.columnVaT_Kat2Opis; }
            }

            [System.Diagnostics.DebuggerNonUserCode]
            [System.CodeDom.Compiler.GeneratedCode("System.Data.Design.TypedDataSetGenerator", "17.0.0.0")]
            [System.ComponentModel.Browsable(false)]
            public int Count
            {
                get { return this.Rows.Count; }
            }

            [System.Diagnostics.DebuggerNonUserCode]
            [System.CodeDom.Compiler.GeneratedCode("System.Data.Design.TypedDataSetGenerator", "17.0.0.0")]
            public ElementyRow this[int index]
            {
                get { return (ElementyRow)this.Rows[index]; }
            }

            [System.CodeDom.Compiler.GeneratedCode("System.Data.Design.TypedDataSetGenerator", "17.0.0.0")]
            public event ElementyRowChangeEventHandler ElementyRowChanging;

            [System.CodeDom.Compiler.GeneratedCode("System.Data.Design.TypedDataSetGenerator", "17.0.0.0")]
            public event ElementyRowChangeEventHandler ElementyRowChanged;

            [System.CodeDom.Compiler.GeneratedCode("System.Data.Design.TypedDataSetGenerator", "17.0.0.0")]
            public event ElementyRowChangeEventHandler ElementyRowDeleting;

            [System.CodeDom.Compiler.GeneratedCode("System.Data.Design.TypedDataSetGenerator", "17.0.0.0")]
            public event ElementyRowChangeEventHandler ElementyRowDeleted;

            [System.Diagnostics.DebuggerNonUserCode]
            [System.CodeDom.Compiler.GeneratedCode("System.Data.Design.TypedDataSetGenerator", "17.0.0.0")]
            public void AddElementyRow(ElementyRow row)
            {
                this.Rows.Add(row);
            }

            [System.Diagnostics.DebuggerNonUserCode]
            [System.CodeDom.Compiler.GeneratedCode("System.Data.Design.TypedDataSetGenerator", "17.0.0.0")]
            public ElementyRow AddElementyRow(int VaT_VaTID, int VaT_VaNID, decimal VaT_Stawka, int VaT_RodzajZakupu, int VaT_Flaga, int VaT_Odliczenia, decimal VaT_Netto, decimal VaT_VAT, string VaT_StawkaSymbol, string VaT_KatOpis, string VaT_Kat2Opis)
            {
                ElementyRow rowElementyRow = (ElementyRow)this.NewRow();
                object[] columnValuesArray = new object[] {
                    VaT_VaTID,
                    VaT_VaNID,
                    VaT_Stawka,
                    VaT_RodzajZakupu,
                    VaT_Flaga,
                    VaT_Odliczenia,
                    VaT_Netto,
                    VaT_VAT,
                    VaT_StawkaSymbol,
                    VaT_KatOpis,
                    VaT_Kat2Opis};
                rowElementyRow.ItemArray = columnValuesArray;
                this.Rows.Add(rowElementyRow);
                return rowElementyRow;
            }

            [System.Diagnostics.DebuggerNonUserCode]
            [System.CodeDom.Compiler.GeneratedCode("System.Data.Design.TypedDataSetGenerator", "17.0.0.0")]
            public override DataTable Clone()
            {
                ElementyDataTable cln = (ElementyDataTable)base.Clone();
                cln.InitVars();
                return cln;
            }

            [System.Diagnostics.DebuggerNonUserCode]
            [System.CodeDom.Compiler.GeneratedCode("System.Data.Design.TypedDataSetGenerator", "17.0.0.0")]
            protected override DataTable CreateInstance()
            {
                return new ElementyDataTable();
            }

            [System.Diagnostics.DebuggerNonUserCode]
            [System.CodeDom.Compiler.GeneratedCode("System.Data.Design.TypedDataSetGenerator", "17.0.0.0")]
            internal void InitVars()
            {
                this.columnVaT_VaTID = this.Columns["VaT_VaTID"];
                this.columnVaT_VaNID = this.Columns["VaT_VaNID"];
                this.columnVaT_Stawka = this.Columns["VaT_Stawka"];
                this.columnVaT_RodzajZakupu = this.Columns["VaT_RodzajZakupu"];
                this.columnVaT_Flaga = this.Columns["VaT_Flaga"];
                this.columnVaT_Odliczenia = this.Columns["VaT_Odliczenia"];
                this.columnVaT_Netto = this.Columns["VaT_Netto"];
                this.columnVaT_VAT = this.Columns["VaT_VAT"];
                this.columnVaT_StawkaSymbol = this.Columns["VaT_StawkaSymbol"];
                this.columnVaT_KatOpis = this.Columns["VaT_KatOpis"];
                this.columnVaT_Kat2Opis = this.Columns["VaT_Kat2Opis"];
            }

            [System.Diagnostics.DebuggerNonUserCode]
            [System.CodeDom.Compiler.GeneratedCode("System.Data.Design.TypedDataSetGenerator", "17.0.0.0")]
            private void InitClass()
            {
                this.columnVaT_VaTID = new DataColumn("VaT_VaTID", typeof(int), null, MappingType.Element);
                this.Columns.Add(this.columnVaT_VaTID);
                this.columnVaT_VaNID = new DataColumn("VaT_VaNID", typeof(int), null, MappingType.Element);
                this.Columns.Add(this.columnVaT_VaNID);
                this.columnVaT_Stawka = new DataColumn("VaT_Stawka", typeof(decimal), null, MappingType.Element);
                this.Columns.Add(this.columnVaT_Stawka);
                this.columnVaT_RodzajZakupu = new DataColumn("VaT_RodzajZakupu", typeof(int), null, MappingType.Element);
                this.Columns.Add(this.columnVaT_RodzajZakupu);
                this.columnVaT_Flaga = new DataColumn("VaT_Flaga", typeof(int), null, MappingType.Element);
                this.Columns.Add(this.columnVaT_Flaga);
                this.columnVaT_Odliczenia = new DataColumn("VaT_Odliczenia", typeof(int), null, MappingType.Element);
                this.Columns.Add(this.columnVaT_Odliczenia);
                this.columnVaT_Netto = new DataColumn("VaT_Netto", typeof(decimal), null, MappingType.Element);
                this.Columns.Add(this.columnVaT_Netto);
                this.columnVaT_VAT = new DataColumn("VaT_VAT", typeof(decimal), null, MappingType.Element);
                this.Columns.Add(this.columnVaT_VAT);
                this.columnVaT_StawkaSymbol = new DataColumn("VaT_StawkaSymbol", typeof(string), null, MappingType.Element);
                this.Columns.Add(this.columnVaT_StawkaSymbol);
                this.columnVaT_KatOpis = new DataColumn("VaT_KatOpis", typeof(string), null, MappingType.Element);
                this.Columns.Add(this.columnVaT_KatOpis);
                this.columnVaT_Kat2Opis = new DataColumn("VaT_Kat2Opis", typeof(string), null, MappingType.Element);
                this.Columns.Add(this.columnVaT_Kat2Opis);
                this.columnVaT_VaTID.DefaultValue = 0;
                this.columnVaT_VaNID.DefaultValue = 0;
                this.columnVaT_Stawka.DefaultValue = decimal.Zero;
                this.columnVaT_RodzajZakupu.DefaultValue = 0;
                this.columnVaT_Flaga.DefaultValue = 0;
                this.columnVaT_Odliczenia.DefaultValue = 0;
                this.columnVaT_Netto.DefaultValue = decimal.Zero;
                this.columnVaT_VAT.DefaultValue = decimal.Zero;
                this.columnVaT_StawkaSymbol.DefaultValue = "";
                this.columnVaT_KatOpis.DefaultValue = "";
                this.columnVaT_Kat2Opis.DefaultValue = "";
            }

            [System.Diagnostics.DebuggerNonUserCode]
            [System.CodeDom.Compiler.GeneratedCode("System.Data.Design.TypedDataSetGenerator", "17.0.0.0")]
            public ElementyRow NewElementyRow()
            {
                return (ElementyRow)this.NewRow();
            }

            [System.Diagnostics.DebuggerNonUserCode]
            [System.CodeDom.Compiler.GeneratedCode("System.Data.Design.TypedDataSetGenerator", "17.0.0.0")]
            protected override DataRow NewRowFromBuilder(DataRowBuilder builder)
            {
                return new ElementyRow(builder);
            }

            [System.Diagnostics.DebuggerNonUserCode]
            [System.CodeDom.Compiler.GeneratedCode("System.Data.Design.TypedDataSetGenerator", "17.0.0.0")]
            protected override Type GetRowType()
            {
                return typeof(ElementyRow);
            }

            [System.Diagnostics.DebuggerNonUserCode]
            [System.CodeDom.Compiler.GeneratedCode("System.Data.Design.TypedDataSetGenerator", "17.0.0.0")]
            protected override void OnRowChanged(DataRowChangeEventArgs e)
            {
                base.OnRowChanged(e);
                if (this.ElementyRowChanged != null)
                {
                    this.ElementyRowChanged(this, new ElementyRowChangeEvent((ElementyRow)e.Row, e.Action));
                }
            }

            [System.Diagnostics.DebuggerNonUserCode]
            [System.CodeDom.Compiler.GeneratedCode("System.Data.Design.TypedDataSetGenerator", "17.0.0.0")]
            protected override void OnRowChanging(DataRowChangeEventArgs e)
            {
                base.OnRowChanging(e);
                if (this.ElementyRowChanging != null)
                {
                    this.ElementyRowChanging(this, new ElementyRowChangeEvent((ElementyRow)e.Row, e.Action));
                }
            }

            [System.Diagnostics.DebuggerNonUserCode]
            [System.CodeDom.Compiler.GeneratedCode("System.Data.Design.TypedDataSetGenerator", "17.0.0.0")]
            protected override void OnRowDeleted(DataRowChangeEventArgs e)
            {
                base.OnRowDeleted(e);
                if (this.ElementyRowDeleted != null)
                {
                    this.ElementyRowDeleted(this, new ElementyRowChangeEvent((ElementyRow)e.Row, e.Action));
                }
            }

            [System.Diagnostics.DebuggerNonUserCode]
            [System.CodeDom.Compiler.GeneratedCode("System.Data.Design.TypedDataSetGenerator", "17.0.0.0")]
            protected override void OnRowDeleting(DataRowChangeEventArgs e)
            {
                base.OnRowDeleting(e);
                if (this.ElementyRowDeleting != null)
                {
                    this.ElementyRowDeleting(this, new ElementyRowChangeEvent((ElementyRow)e.Row, e.Action));
                }
            }

            [System.Diagnostics.DebuggerNonUserCode]
            [System.CodeDom.Compiler.GeneratedCode("System.Data.Design.TypedDataSetGenerator", "17.0.0.0")]
            public void RemoveElementyRow(ElementyRow row)
            {
                this.Rows.Remove(row);
            }

            [System.Diagnostics.DebuggerNonUserCode]
            [System.CodeDom.Compiler.GeneratedCode("System.Data.Design.TypedDataSetGenerator", "17.0.0.0")]
            public static System.Xml.Schema.XmlSchemaComplexType GetTypedTableSchema(System.Xml.Schema.XmlSchemaSet xs)
            {
                System.Xml.Schema.XmlSchemaComplexType type = new System.Xml.Schema.XmlSchemaComplexType();
                System.Xml.Schema.XmlSchemaSequence sequence = new System.Xml.Schema.XmlSchemaSequence();
                dsKsi ds = new dsKsi();
                System.Xml.Schema.XmlSchemaAny any1 = new System.Xml.Schema.XmlSchemaAny();
                any1.Namespace = "http://www.w3.org/2001/XMLSchema";
                any1.MinOccurs = new decimal(0);
                any1.MaxOccurs = decimal.MaxValue;
                any1.ProcessContents = System.Xml.Schema.XmlSchemaContentProcessing.Lax;
                sequence.Items.Add(any1);
                System.Xml.Schema.XmlSchemaAny any2 = new System.Xml.Schema.XmlSchemaAny();
                any2.Namespace = "urn:schemas-microsoft-com:xml-diffgram-v1";
                any2.MinOccurs = new decimal(1);
                any2.ProcessContents = System.Xml.Schema.XmlSchemaContentProcessing.Lax;
                sequence.Items.Add(any2);
                System.Xml.Schema.XmlSchemaAttribute attribute1 = new System.Xml.Schema.XmlSchemaAttribute();
                attribute1.Name = "namespace";
                attribute1.FixedValue = ds.Namespace;
                type.Attributes.Add(attribute1);
                System.Xml.Schema.XmlSchemaAttribute attribute2 = new System.Xml.Schema.XmlSchemaAttribute();
                attribute2.Name = "tableTypeName";
                attribute2.FixedValue = "ElementyDataTable";
                type.Attributes.Add(attribute2);
                type.Particle = sequence;
                System.Xml.Schema.XmlSchema dsSchema = ds.GetSchemaSerializable();
                if (xs.Contains(dsSchema.TargetNamespace))
                {
                    MemoryStream s1 = new MemoryStream();
                    MemoryStream s2 = new MemoryStream();
                    try
                    {
                        System.Xml.Schema.XmlSchema schema = null;
                        dsSchema.Write(s1);
                        for (System.Collections.IEnumerator schemas = xs.Schemas(dsSchema.TargetNamespace).GetEnumerator(); schemas.MoveNext(); )
                        {
                            schema = (System.Xml.Schema.XmlSchema)schemas.Current;
                            s2.SetLength(0);
                            schema.Write(s2);
                            if (s1.Length == s2.Length)
                            {
                                s1.Position = 0;
                                s2.Position = 0;
                                for (; (s1.Position != s1.Length) && (s1.ReadByte() == s2.ReadByte()); )
                                {
                                }
                                if (s1.Position == s1.Length)
                                {
                                    return type;
                                }
                            }
                        }
                    }
                    finally
                    {
                        if (s1 != null)
                        {
                            s1.Close();
                        }
                        if (s2 != null)
                        {
                            s2.Close();
                        }
                    }
                }
                xs.Add(dsSchema);
                return type;
            }
        }

        [Serializable]
        [XmlSchemaProvider("GetTypedTableSchema")]
        public partial class NaglowkiDataTable : TypedTableBase<NaglowkiRow>
        {
            private DataColumn columnVaN_VaNID;
            private DataColumn columnVaN_Typ;
            private DataColumn columnVaN_RokMies;
            private DataColumn columnVaN_DataZap;
            private DataColumn columnVaN_DataOpe;
            private DataColumn columnVaN_DataWys;
            private DataColumn columnVaN_DeklRokMies;
            private DataColumn columnVaN_RozliczacVat7;
            private DataColumn columnVaN_RozliczacVatUE;
            private DataColumn columnVaN_Dokument;
            private DataColumn columnVaN_Korekta;
            private DataColumn columnVaN_KorektaVAT;
            private DataColumn columnVaN_Detal;
            private DataColumn columnVaN_Wewnetrzna;
            private DataColumn columnVaN_PodID;
            private DataColumn columnVaN_KntKodPocztowy;
            private DataColumn columnVaN_KntNipKraj;
            private DataColumn columnVaN_KntNipE;
            private DataColumn columnVaN_Finalny;
            private DataColumn columnVaN_Export;
            private DataColumn columnVaN_SplitPay;
            private DataColumn columnVaN_KorektaDo;
            private DataColumn columnVaN_Rejestr;
            private DataColumn columnVaN_KntNazwa1;
            private DataColumn columnVaN_KntNazwa2;
            private DataColumn columnVaN_KntNazwa3;
            private DataColumn columnVaN_KntUlica;
            private DataColumn columnVaN_KntNrDomu;
            private DataColumn columnVaN_KntNrLokalu;
            private DataColumn columnVaN_KntMiasto;
            private DataColumn columnVaN_Kategoria;
            private DataColumn columnVaN_TrnId;
            private DataColumn columnVaN_Waluta;
            private DataColumn columnVaN_KolumnaKPiR;
            private DataColumn columnVaN_KprId;
            private DataColumn columnVaN_Kwota;

            [System.Diagnostics.DebuggerNonUserCode]
            [System.CodeDom.Compiler.GeneratedCode("System.Data.Design.TypedDataSetGenerator", "17.0.0.0")]
            public NaglowkiDataTable()
            {
                this.TableName = "Naglowki";
                this.BeginInit();
                this.InitClass();
                this.EndInit();
            }

            [System.Diagnostics.DebuggerNonUserCode]
            [System.CodeDom.Compiler.GeneratedCode("System.Data.Design.TypedDataSetGenerator", "17.0.0.0")]
            internal NaglowkiDataTable(DataTable table)
            {
                this.TableName = table.TableName;
                if (table.CaseSensitive != table.DataSet.CaseSensitive)
                {
                    this.CaseSensitive = table.CaseSensitive;
                }
                if (table.Locale.ToString() != table.DataSet.Locale.ToString())
                {
                    this.Locale = table.Locale;
                }
                if (table.Namespace != table.DataSet.Namespace)
                {
                    this.Namespace = table.Namespace;
                }
                this.Prefix = table.Prefix;
                this.MinimumCapacity = table.MinimumCapacity;
            }

            [System.Diagnostics.DebuggerNonUserCode]
            [System.CodeDom.Compiler.GeneratedCode("System.Data.Design.TypedDataSetGenerator", "17.0.0.0")]
            protected NaglowkiDataTable(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
                : base(info, context)
            {
                this.InitVars();
            }

            [System.Diagnostics.DebuggerNonUserCode]
            [System.CodeDom.Compiler.GeneratedCode("System.Data.Design.TypedDataSetGenerator", "17.0.0.0")]
            public DataColumn VaN_VaNIDColumn
            {
                get { return this.columnVaN_VaNID; }
            }

            [System.Diagnostics.DebuggerNonUserCode]
            [System.CodeDom.Compiler.GeneratedCode("System.Data.Design.TypedDataSetGenerator", "17.0.0.0")]
            public DataColumn VaN_TypColumn
            {
                get { return this.columnVaN_Typ; }
            }

            [System.Diagnostics.DebuggerNonUserCode]
            [System.CodeDom.Compiler.GeneratedCode("System.Data.Design.TypedDataSetGenerator", "17.0.0.0")]
            public DataColumn VaN_RokMiesColumn
            {
                get { return this.columnVaN_RokMies; }
            }

            [System.Diagnostics.DebuggerNonUserCode]
            [System.CodeDom.Compiler.GeneratedCode("System.Data.Design.TypedDataSetGenerator", "17.0.0.0")]
            public DataColumn VaN_DataZapColumn
            {
                get { return this.columnVaN_DataZap; }
            }

            [System.Diagnostics.DebuggerNonUserCode]
            [System.CodeDom.Compiler.GeneratedCode("System.Data.Design.TypedDataSetGenerator", "17.0.0.0")]
            public DataColumn VaN_DataOpeColumn
            {
                get { return this.columnVaN_DataOpe; }
            }

            [System.Diagnostics.DebuggerNonUserCode]
            [System.CodeDom.Compiler.GeneratedCode("System.Data.Design.TypedDataSetGenerator", "17.0.0.0")]
            public DataColumn VaN_DataWysColumn
            {
                get { return this.columnVaN_DataWys; }
            }

            [System.Diagnostics.DebuggerNonUserCode]
            [System.CodeDom.Compiler.GeneratedCode("System.Data.Design.TypedDataSetGenerator", "17.0.0.0")]
            public DataColumn VaN_DeklRokMiesColumn
            {
                get { return this.columnVaN_DeklRokMies; }
            }

            [System.Diagnostics.DebuggerNonUserCode]
            [System.CodeDom.Compiler.GeneratedCode("System.Data.Design.TypedDataSetGenerator", "17.0.0.0")]
            public DataColumn VaN_RozliczacVat7Column
            {
                get { return this.columnVaN_RozliczacVat7; }
            }

            [System.Diagnostics.DebuggerNonUserCode]
            [System.CodeDom.Compiler.GeneratedCode("System.Data.Design.TypedDataSetGenerator", "17.0.0.0")]
            public DataColumn VaN_RozliczacVatUEColumn
            {
                get { return this.columnVaN_RozliczacVatUE; }
            }

            [System.Diagnostics.DebuggerNonUserCode]
            [System.CodeDom.Compiler.GeneratedCode("System.Data.Design.TypedDataSetGenerator", "17.0.0.0")]
            public DataColumn VaN_DokumentColumn
            {
                get { return this.columnVaN_Dokument; }
            }

            [System.Diagnostics.DebuggerNonUserCode]
            [System.CodeDom.Compiler.GeneratedCode("System.Data.Design.TypedDataSetGenerator", "17.0.0.0")]
            public DataColumn VaN_KorektaColumn
            {
                get { return this.columnVaN_Korekta; }
            }

            [System.Diagnostics.DebuggerNonUserCode]
            [System.CodeDom.Compiler.GeneratedCode("System.Data.Design.TypedDataSetGenerator", "17.0.0.0")]
            public DataColumn VaN_KorektaVATColumn
            {
                get { return this.columnVaN_KorektaVAT; }
            }

            [System.Diagnostics.DebuggerNonUserCode]
            [System.CodeDom.Compiler.GeneratedCode("System.Data.Design.TypedDataSetGenerator", "17.0.0.0")]
            public DataColumn VaN_DetalColumn
            {
                get { return this.columnVaN_Detal; }
            }

            [System.Diagnostics.DebuggerNonUserCode]
            [System.CodeDom.Compiler.GeneratedCode("System.Data.Design.TypedDataSetGenerator", "17.0.0.0")]
            public DataColumn VaN_WewnetrznaColumn
            {
                get { return this.columnVaN_Wewnetrzna; }
            }

            [System.Diagnostics.DebuggerNonUserCode]
            [System.CodeDom.Compiler.GeneratedCode("System.Data.Design.TypedDataSetGenerator", "17.0.0.0")]
            public DataColumn VaN_PodIDColumn
            {
                get { return this.columnVaN_PodID; }
            }

            [System.Diagnostics.DebuggerNonUserCode]
            [System.CodeDom.Compiler.GeneratedCode("System.Data.Design.TypedDataSetGenerator", "17.0.0.0")]
            public DataColumn VaN_KntKodPocztowyColumn
            {
                get { return this.columnVaN_KntKodPocztowy; }
            }

            [System.Diagnostics.DebuggerNonUserCode]
            [System.CodeDom.Compiler.GeneratedCode("System.Data.Design.TypedDataSetGenerator", "17.0.0.0")]
            public DataColumn VaN_KntNipKrajColumn
            {
                get { return this.columnVaN_KntNipKraj; }
            }

            [System.Diagnostics.DebuggerNonUserCode]
            [System.CodeDom.Compiler.GeneratedCode("System.Data.Design.TypedDataSetGenerator", "17.0.0.0")]
            public DataColumn VaN_KntNipEColumn
            {
                get { return this.columnVaN_KntNipE; }
            }

            [System.Diagnostics.DebuggerNonUserCode]
            [System.CodeDom.Compiler.GeneratedCode("System.Data.Design.TypedDataSetGenerator", "17.0.0.0")]
            public DataColumn VaN_FinalnyColumn
            {
                get { return this.columnVaN_Finalny; }
            }

            [System.Diagnostics.DebuggerNonUserCode]
            [System.CodeDom.Compiler.GeneratedCode("System.Data.Design.TypedDataSetGenerator", "17.0.0.0")]
            public DataColumn VaN_ExportColumn
            {
                get { return this.columnVaN_Export; }
            }

            [System.Diagnostics.DebuggerNonUserCode]
            [System.CodeDom.Compiler.GeneratedCode("System.Data.Design.TypedDataSetGenerator", "17.0.0.0")]
            public DataColumn VaN_SplitPayColumn
            {
                get { return this.columnVaN_SplitPay; }
            }

            [System.Diagnostics.DebuggerNonUserCode]
            [System.CodeDom.Compiler.GeneratedCode("System.Data.Design.TypedDataSetGenerator", "17.0.0.0")]
            public DataColumn VaN_KorektaDoColumn
            {
                get { return this.columnVaN_KorektaDo; }
            }

            [System.Diagnostics.DebuggerNonUserCode]
            [System.CodeDom.Compiler.GeneratedCode("System.Data.Design.TypedDataSetGenerator", "17.0.0.0")]
            public DataColumn VaN_RejestrColumn
            {
                get { return this.columnVaN_Rejestr; }
            }

            [System.Diagnostics.DebuggerNonUserCode]
            [System.CodeDom.Compiler.GeneratedCode("System.Data.Design.TypedDataSetGenerator", "17.0.0.0")]
            public DataColumn VaN_KntNazwa1Column
            {
                get { return this.columnVaN_KntNazwa1; }
            }

            [System.Diagnostics.DebuggerNonUserCode]
            [System.CodeDom.Compiler.GeneratedCode("System.Data.Design.TypedDataSetGenerator", "17.0.0.0")]
            public DataColumn VaN_KntNazwa2Column
            {
                get { return this.columnVaN_KntNazwa2; }
            }

            [System.Diagnostics.DebuggerNonUserCode]
            [System.CodeDom.Compiler.GeneratedCode("System.Data.Design.TypedDataSetGenerator", "17.0.0.0")]
            public DataColumn VaN_KntNazwa3Column
            {
                get { return this.columnVaN_KntNazwa3; }
            }

            [System.Diagnostics.DebuggerNonUserCode]
            [System.CodeDom.Compiler.GeneratedCode("System.Data.Design.TypedDataSetGenerator", "17.0.0.0")]
            public DataColumn VaN_KntUlicaColumn
            {
                get { return this.columnVaN_KntUlica; }
            }
        }
    }
}
