#pragma warning disable 1591

using System;
using System.ComponentModel;
using System.Data;
using System.IO;
using System.Runtime.Serialization;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;

namespace DokumentLibraryCore {

    public partial class dsWmsDocuments {

        private WmsDocumentsDataTable tableWmsDocuments;
        private WmsLinesDataTable tableWmsLines;
        private WmsStockDataTable tableWmsStock;
        private SchemaSerializationMode _schemaSerializationMode = SchemaSerializationMode.IncludeSchema;

        public dsWmsDocuments() {
            BeginInit();
            InitClass();
            CollectionChangeEventHandler handler = SchemaChanged;
            base.Tables.CollectionChanged += handler;
            base.Relations.CollectionChanged += handler;
            EndInit();
        }

        protected dsWmsDocuments(SerializationInfo info, StreamingContext context) : base(info, context, false) {
            if (IsBinarySerialized(info, context)) {
                InitVars(false);
            } else {
                string schemaText = (string)info.GetValue("XmlSchema", typeof(string));
                if (DetermineSchemaSerializationMode(info, context) == SchemaSerializationMode.IncludeSchema) {
                    DataSet source = new DataSet();
                    source.ReadXmlSchema(CreateSchemaReader(schemaText));
                    AddTablesFrom(source);
                } else {
                    ReadXmlSchema(CreateSchemaReader(schemaText));
                }
                GetSerializationData(info, context);
            }
            CollectionChangeEventHandler handler = SchemaChanged;
            base.Tables.CollectionChanged += handler;
            base.Relations.CollectionChanged += handler;
        }

        [Browsable(false)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
        public WmsDocumentsDataTable WmsDocuments {
            get { return tableWmsDocuments; }
        }

        [Browsable(false)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
        public WmsLinesDataTable WmsLines {
            get { return tableWmsLines; }
        }

        [Browsable(false)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
        public WmsStockDataTable WmsStock {
            get { return tableWmsStock; }
        }

        [Browsable(true)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        public override SchemaSerializationMode SchemaSerializationMode {
            get { return _schemaSerializationMode; }
            set { _schemaSerializationMode = value; }
        }

        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public new DataTableCollection Tables {
            get { return base.Tables; }
        }

        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public new DataRelationCollection Relations {
            get { return base.Relations; }
        }

        protected override void InitializeDerivedDataSet() {
            BeginInit();
            InitClass();
            EndInit();
        }

        public override DataSet Clone() {
            dsWmsDocuments copy = (dsWmsDocuments)base.Clone();
            copy.InitVars();
            copy.SchemaSerializationMode = SchemaSerializationMode;
            return copy;
        }

        protected override bool ShouldSerializeTables() {
            return false;
        }

        protected override bool ShouldSerializeRelations() {
            return false;
        }

        protected override void ReadXmlSerializable(XmlReader reader) {
            if (DetermineSchemaSerializationMode(reader) == SchemaSerializationMode.IncludeSchema) {
                Reset();
                DataSet source = new DataSet();
                source.ReadXml(reader);
                AddTablesFrom(source);
            } else {
                ReadXml(reader);
                InitVars();
            }
        }

        protected override XmlSchema GetSchemaSerializable() {
            MemoryStream stream = new MemoryStream();
            WriteXmlSchema(new XmlTextWriter(stream, null));
            stream.Position = 0;
            return XmlSchema.Read(new XmlTextReader(stream), null);
        }

        internal void InitVars() {
            InitVars(true);
        }

        internal void InitVars(bool initTable) {
            tableWmsDocuments = (WmsDocumentsDataTable)base.Tables["WmsDocuments"];
            if (initTable && tableWmsDocuments != null) {
                tableWmsDocuments.InitVars();
            }
            tableWmsLines = (WmsLinesDataTable)base.Tables["WmsLines"];
            if (initTable && tableWmsLines != null) {
                tableWmsLines.InitVars();
            }
            tableWmsStock = (WmsStockDataTable)base.Tables["WmsStock"];
            if (initTable && tableWmsStock != null) {
                tableWmsStock.InitVars();
            }
        }

        private void InitClass() {
            DataSetName = "dsWmsDocuments";
            Prefix = "";
            Namespace = "http://tempuri.org/dsWmsDocuments.xsd";
            EnforceConstraints = true;
            SchemaSerializationMode = SchemaSerializationMode.IncludeSchema;
            tableWmsDocuments = new WmsDocumentsDataTable();
            base.Tables.Add(tableWmsDocuments);
            tableWmsLines = new WmsLinesDataTable();
            base.Tables.Add(tableWmsLines);
            tableWmsStock = new WmsStockDataTable();
            base.Tables.Add(tableWmsStock);
        }

        private void AddTablesFrom(DataSet source) {
            if (source.Tables["WmsDocuments"] != null) {
                base.Tables.Add(new WmsDocumentsDataTable(source.Tables["WmsDocuments"]));
            }
            if (source.Tables["WmsLines"] != null) {
                base.Tables.Add(new WmsLinesDataTable(source.Tables["WmsLines"]));
            }
            if (source.Tables["WmsStock"] != null) {
                base.Tables.Add(new WmsStockDataTable(source.Tables["WmsStock"]));
            }
            DataSetName = source.DataSetName;
            Prefix = source.Prefix;
            Namespace = source.Namespace;
            Locale = source.Locale;
            CaseSensitive = source.CaseSensitive;
            EnforceConstraints = source.EnforceConstraints;
            Merge(source, false, MissingSchemaAction.Add);
            InitVars();
        }

        private static XmlReader CreateSchemaReader(string schemaText) {
            XmlReaderSettings settings = new XmlReaderSettings();
            settings.DtdProcessing = DtdProcessing.Prohibit;
            settings.XmlResolver = null;
            return XmlReader.Create(new StringReader(schemaText), settings);
        }

        private bool ShouldSerializeWmsDocuments() {
            return false;
        }

        private bool ShouldSerializeWmsLines() {
            return false;
        }

        private bool ShouldSerializeWmsStock() {
            return false;
        }

        private void SchemaChanged(object sender, CollectionChangeEventArgs e) {
            if (e.Action == CollectionChangeAction.Remove) {
                InitVars();
            }
        }

        public static XmlSchemaComplexType GetTypedDataSetSchema(XmlSchemaSet xs) {
            dsWmsDocuments ds = new dsWmsDocuments();
            XmlSchemaComplexType type = new XmlSchemaComplexType();
            XmlSchemaSequence sequence = new XmlSchemaSequence();
            XmlSchemaAny any = new XmlSchemaAny();
            any.Namespace = ds.Namespace;
            sequence.Items.Add(any);
            type.Particle = sequence;
            XmlSchema schema = ds.GetSchemaSerializable();
            if (!HasSchema(xs, schema)) {
                xs.Add(schema);
            }
            return type;
        }

        private static XmlSchemaComplexType GetTableSchema(XmlSchemaSet xs, string tableTypeName) {
            XmlSchemaComplexType type = new XmlSchemaComplexType();
            XmlSchemaSequence sequence = new XmlSchemaSequence();
            dsWmsDocuments ds = new dsWmsDocuments();
            XmlSchemaAny anySchema = new XmlSchemaAny();
            anySchema.Namespace = "http://www.w3.org/2001/XMLSchema";
            anySchema.MinOccurs = 0m;
            anySchema.MaxOccurs = decimal.MaxValue;
            anySchema.ProcessContents = XmlSchemaContentProcessing.Lax;
            sequence.Items.Add(anySchema);
            XmlSchemaAny anyDiffgram = new XmlSchemaAny();
            anyDiffgram.Namespace = "urn:schemas-microsoft-com:xml-diffgram-v1";
            anyDiffgram.MinOccurs = 1m;
            anyDiffgram.ProcessContents = XmlSchemaContentProcessing.Lax;
            sequence.Items.Add(anyDiffgram);
            XmlSchemaAttribute namespaceAttribute = new XmlSchemaAttribute();
            namespaceAttribute.Name = "namespace";
            namespaceAttribute.FixedValue = ds.Namespace;
            type.Attributes.Add(namespaceAttribute);
            XmlSchemaAttribute typeNameAttribute = new XmlSchemaAttribute();
            typeNameAttribute.Name = "tableTypeName";
            typeNameAttribute.FixedValue = tableTypeName;
            type.Attributes.Add(typeNameAttribute);
            type.Particle = sequence;
            XmlSchema schema = ds.GetSchemaSerializable();
            if (!HasSchema(xs, schema)) {
                xs.Add(schema);
            }
            return type;
        }

        private static bool HasSchema(XmlSchemaSet xs, XmlSchema schema) {
            if (!xs.Contains(schema.TargetNamespace)) {
                return false;
            }
            using (MemoryStream own = new MemoryStream())
            using (MemoryStream other = new MemoryStream()) {
                schema.Write(own);
                foreach (XmlSchema candidate in xs.Schemas(schema.TargetNamespace)) {
                    other.SetLength(0);
                    candidate.Write(other);
                    if (own.Length == other.Length) {
                        own.Position = 0;
                        other.Position = 0;
                        while (own.Position != own.Length && own.ReadByte() == other.ReadByte()) {
                        }
                        if (own.Position == own.Length) {
                            return true;
                        }
                    }
                }
            }
            return false;
        }

        private static void CopyTableSettings(DataTable target, DataTable source) {
            target.TableName = source.TableName;
            if (source.CaseSensitive != source.DataSet.CaseSensitive) {
                target.CaseSensitive = source.CaseSensitive;
            }
            if (source.Locale.ToString() != source.DataSet.Locale.ToString()) {
                target.Locale = source.Locale;
            }
            if (source.Namespace != source.DataSet.Namespace) {
                target.Namespace = source.Namespace;
            }
            target.Prefix = source.Prefix;
            target.MinimumCapacity = source.MinimumCapacity;
        }

        private static DataColumn AddColumn(DataTable table, string name, Type type, object defaultValue) {
            DataColumn column = new DataColumn(name, type, null, MappingType.Element);
            table.Columns.Add(column);
            if (defaultValue != null) {
                column.DefaultValue = defaultValue;
            }
            return column;
        }

        private static T ReadValue<T>(DataRow row, DataColumn column, T nullValue) {
            if (row.IsNull(column)) {
                return nullValue;
            }
            return (T)row[column];
        }

        private static T ReadRequired<T>(DataRow row, DataColumn column, string columnName, string tableName) {
            try {
                return (T)row[column];
            } catch (InvalidCastException e) {
                throw new StrongTypingException("Wartość z kolumny '" + columnName + "' w tabeli '" + tableName + "' to DBNull.", e);
            }
        }

        [Serializable]
        [XmlSchemaProvider("GetTypedTableSchema")]
        public class WmsDocumentsDataTable : TypedTableBase<WmsDocumentsRow> {

            private DataColumn columnId;
            private DataColumn columnObjectId;
            private DataColumn columnObjectType;
            private DataColumn columnOrgDocumentNumber;
            private DataColumn columnErpId;
            private DataColumn columnDefId;
            private DataColumn columnDirection;
            private DataColumn columnNumberString;
            private DataColumn columnPlaceId;
            private DataColumn columnRepositoryId;
            private DataColumn columnCustId;
            private DataColumn columnDate;
            private DataColumn columnOperatorId;
            private DataColumn columnDescription;
            private DataColumn columnStateId;
            private DataColumn columnExtId;
            private DataColumn columnInfo;
            private DataColumn columnInfo2;
            private DataColumn columnLink;
            private DataColumn columnReciverId;
            private DataColumn columnForeginNumber;
            private DataColumn columnPlaceName;
            private DataColumn columnAdditionally;
            private DataColumn columnWmsLinie;
            private DataColumn columnDocLinie;
            private DataColumn columnDepartamentId;
            private DataColumn columnProjectId;
            private DataColumn columnProjectLineId;
            private DataColumn columnSeries;
            private DataColumn columnCategoryId;
            private DataColumn columnTS;
            private DataColumn columnOperatorName;

            public WmsDocumentsDataTable() {
                TableName = "WmsDocuments";
                BeginInit();
                InitClass();
                EndInit();
            }

            internal WmsDocumentsDataTable(DataTable table) {
                CopyTableSettings(this, table);
            }

            protected WmsDocumentsDataTable(SerializationInfo info, StreamingContext context) : base(info, context) {
                InitVars();
            }

            public DataColumn IdColumn { get { return columnId; } }
            public DataColumn ObjectIdColumn { get { return columnObjectId; } }
            public DataColumn ObjectTypeColumn { get { return columnObjectType; } }
            public DataColumn OrgDocumentNumberColumn { get { return columnOrgDocumentNumber; } }
            public DataColumn ErpIdColumn { get { return columnErpId; } }
            public DataColumn DefIdColumn { get { return columnDefId; } }
            public DataColumn DirectionColumn { get { return columnDirection; } }
            public DataColumn NumberStringColumn { get { return columnNumberString; } }
            public DataColumn PlaceIdColumn { get { return columnPlaceId; } }
            public DataColumn RepositoryIdColumn { get { return columnRepositoryId; } }
            public DataColumn CustIdColumn { get { return columnCustId; } }
            public DataColumn DateColumn { get { return columnDate; } }
            public DataColumn OperatorIdColumn { get { return columnOperatorId; } }
            public DataColumn DescriptionColumn { get { return columnDescription; } }
            public DataColumn StateIdColumn { get { return columnStateId; } }
            public DataColumn ExtIdColumn { get { return columnExtId; } }
            public DataColumn InfoColumn { get { return columnInfo; } }
            public DataColumn Info2Column { get { return columnInfo2; } }
            public DataColumn LinkColumn { get { return columnLink; } }
            public DataColumn ReciverIdColumn { get { return columnReciverId; } }
            public DataColumn ForeginNumberColumn { get { return columnForeginNumber; } }
            public DataColumn PlaceNameColumn { get { return columnPlaceName; } }
            public DataColumn AdditionallyColumn { get { return columnAdditionally; } }
            public DataColumn WmsLinieColumn { get { return columnWmsLinie; } }
            public DataColumn DocLinieColumn { get { return columnDocLinie; } }
            public DataColumn DepartamentIdColumn { get { return columnDepartamentId; } }
            public DataColumn ProjectIdColumn { get { return columnProjectId; } }
            public DataColumn ProjectLineIdColumn { get { return columnProjectLineId; } }
            public DataColumn SeriesColumn { get { return columnSeries; } }
            public DataColumn CategoryIdColumn { get { return columnCategoryId; } }
            public DataColumn TSColumn { get { return columnTS; } }
            public DataColumn OperatorNameColumn { get { return columnOperatorName; } }

            [Browsable(false)]
            public int Count {
                get { return Rows.Count; }
            }

            public WmsDocumentsRow this[int index] {
                get { return (WmsDocumentsRow)Rows[index]; }
            }

            public event WmsDocumentsRowChangeEventHandler WmsDocumentsRowChanging;
            public event WmsDocumentsRowChangeEventHandler WmsDocumentsRowChanged;
            public event WmsDocumentsRowChangeEventHandler WmsDocumentsRowDeleting;
            public event WmsDocumentsRowChangeEventHandler WmsDocumentsRowDeleted;

            public void AddWmsDocumentsRow(WmsDocumentsRow row) {
                Rows.Add(row);
            }

            public WmsDocumentsRow AddWmsDocumentsRow(int Id, int ObjectId, int ObjectType, string OrgDocumentNumber, int ErpId, int DefId, int Direction, string NumberString, int PlaceId, int RepositoryId, int CustId, DateTime Date, int OperatorId, string Description, int StateId, string ExtId, string Info, string Info2, string Link, int ReciverId, string ForeginNumber, string PlaceName, int Additionally, decimal WmsLinie, decimal DocLinie, int DepartamentId, int ProjectId, int ProjectLineId, string Series, int CategoryId, DateTime TS, string OperatorName) {
                WmsDocumentsRow row = (WmsDocumentsRow)NewRow();
                row.ItemArray = new object[] { Id, ObjectId, ObjectType, OrgDocumentNumber, ErpId, DefId, Direction, NumberString, PlaceId, RepositoryId, CustId, Date, OperatorId, Description, StateId, ExtId, Info, Info2, Link, ReciverId, ForeginNumber, PlaceName, Additionally, WmsLinie, DocLinie, DepartamentId, ProjectId, ProjectLineId, Series, CategoryId, TS, OperatorName };
                Rows.Add(row);
                return row;
            }

            public override DataTable Clone() {
                WmsDocumentsDataTable copy = (WmsDocumentsDataTable)base.Clone();
                copy.InitVars();
                return copy;
            }

            protected override DataTable CreateInstance() {
                return new WmsDocumentsDataTable();
            }

            internal void InitVars() {
                columnId = Columns["Id"];
                columnObjectId = Columns["ObjectId"];
                columnObjectType = Columns["ObjectType"];
                columnOrgDocumentNumber = Columns["OrgDocumentNumber"];
                columnErpId = Columns["ErpId"];
                columnDefId = Columns["DefId"];
                columnDirection = Columns["Direction"];
                columnNumberString = Columns["NumberString"];
                columnPlaceId = Columns["PlaceId"];
                columnRepositoryId = Columns["RepositoryId"];
                columnCustId = Columns["CustId"];
                columnDate = Columns["Date"];
                columnOperatorId = Columns["OperatorId"];
                columnDescription = Columns["Description"];
                columnStateId = Columns["StateId"];
                columnExtId = Columns["ExtId"];
                columnInfo = Columns["Info"];
                columnInfo2 = Columns["Info2"];
                columnLink = Columns["Link"];
                columnReciverId = Columns["ReciverId"];
                columnForeginNumber = Columns["ForeginNumber"];
                columnPlaceName = Columns["PlaceName"];
                columnAdditionally = Columns["Additionally"];
                columnWmsLinie = Columns["WmsLinie"];
                columnDocLinie = Columns["DocLinie"];
                columnDepartamentId = Columns["DepartamentId"];
                columnProjectId = Columns["ProjectId"];
                columnProjectLineId = Columns["ProjectLineId"];
                columnSeries = Columns["Series"];
                columnCategoryId = Columns["CategoryId"];
                columnTS = Columns["TS"];
                columnOperatorName = Columns["OperatorName"];
            }

            private void InitClass() {
                columnId = AddColumn(this, "Id", typeof(int), 0);
                columnObjectId = AddColumn(this, "ObjectId", typeof(int), 0);
                columnObjectType = AddColumn(this, "ObjectType", typeof(int), 0);
                columnOrgDocumentNumber = AddColumn(this, "OrgDocumentNumber", typeof(string), "");
                columnErpId = AddColumn(this, "ErpId", typeof(int), 0);
                columnDefId = AddColumn(this, "DefId", typeof(int), 0);
                columnDirection = AddColumn(this, "Direction", typeof(int), 0);
                columnNumberString = AddColumn(this, "NumberString", typeof(string), "");
                columnPlaceId = AddColumn(this, "PlaceId", typeof(int), 0);
                columnRepositoryId = AddColumn(this, "RepositoryId", typeof(int), 0);
                columnCustId = AddColumn(this, "CustId", typeof(int), 0);
                columnDate = AddColumn(this, "Date", typeof(DateTime), null);
                columnOperatorId = AddColumn(this, "OperatorId", typeof(int), 0);
                columnDescription = AddColumn(this, "Description", typeof(string), "");
                columnStateId = AddColumn(this, "StateId", typeof(int), 0);
                columnExtId = AddColumn(this, "ExtId", typeof(string), "");
                columnInfo = AddColumn(this, "Info", typeof(string), "");
                columnInfo2 = AddColumn(this, "Info2", typeof(string), "");
                columnLink = AddColumn(this, "Link", typeof(string), "");
                columnReciverId = AddColumn(this, "ReciverId", typeof(int), 0);
                columnForeginNumber = AddColumn(this, "ForeginNumber", typeof(string), "");
                columnPlaceName = AddColumn(this, "PlaceName", typeof(string), "");
                columnAdditionally = AddColumn(this, "Additionally", typeof(int), 0);
                columnWmsLinie = AddColumn(this, "WmsLinie", typeof(decimal), 0m);
                columnDocLinie = AddColumn(this, "DocLinie", typeof(decimal), 0m);
                columnDepartamentId = AddColumn(this, "DepartamentId", typeof(int), 0);
                columnProjectId = AddColumn(this, "ProjectId", typeof(int), 0);
                columnProjectLineId = AddColumn(this, "ProjectLineId", typeof(int), 0);
                columnSeries = AddColumn(this, "Series", typeof(string), "");
                columnCategoryId = AddColumn(this, "CategoryId", typeof(int), 0);
                columnTS = AddColumn(this, "TS", typeof(DateTime), null);
                columnOperatorName = AddColumn(this, "OperatorName", typeof(string), "");
            }

            public WmsDocumentsRow NewWmsDocumentsRow() {
                return (WmsDocumentsRow)NewRow();
            }

            protected override DataRow NewRowFromBuilder(DataRowBuilder builder) {
                return new WmsDocumentsRow(builder);
            }

            protected override Type GetRowType() {
                return typeof(WmsDocumentsRow);
            }

            protected override void OnRowChanged(DataRowChangeEventArgs e) {
                base.OnRowChanged(e);
                if (WmsDocumentsRowChanged != null) {
                    WmsDocumentsRowChanged(this, new WmsDocumentsRowChangeEvent((WmsDocumentsRow)e.Row, e.Action));
                }
            }

            protected override void OnRowChanging(DataRowChangeEventArgs e) {
                base.OnRowChanging(e);
                if (WmsDocumentsRowChanging != null) {
                    WmsDocumentsRowChanging(this, new WmsDocumentsRowChangeEvent((WmsDocumentsRow)e.Row, e.Action));
                }
            }

            protected override void OnRowDeleted(DataRowChangeEventArgs e) {
                base.OnRowDeleted(e);
                if (WmsDocumentsRowDeleted != null) {
                    WmsDocumentsRowDeleted(this, new WmsDocumentsRowChangeEvent((WmsDocumentsRow)e.Row, e.Action));
                }
            }

            protected override void OnRowDeleting(DataRowChangeEventArgs e) {
                base.OnRowDeleting(e);
                if (WmsDocumentsRowDeleting != null) {
                    WmsDocumentsRowDeleting(this, new WmsDocumentsRowChangeEvent((WmsDocumentsRow)e.Row, e.Action));
                }
            }

            public void RemoveWmsDocumentsRow(WmsDocumentsRow row) {
                Rows.Remove(row);
            }

            public static XmlSchemaComplexType GetTypedTableSchema(XmlSchemaSet xs) {
                return GetTableSchema(xs, "WmsDocumentsDataTable");
            }
        }

        [Serializable]
        [XmlSchemaProvider("GetTypedTableSchema")]
        public class WmsLinesDataTable : TypedTableBase<WmsLinesRow> {

            private DataColumn columnId;
            private DataColumn columnErpId;
            private DataColumn columnDocumentId;
            private DataColumn columnDocumentNumber;
            private DataColumn columnDirection;
            private DataColumn columnItemCode;
            private DataColumn columnItemId;
            private DataColumn columnOrgQuantity;
            private DataColumn columnQuantity;
            private DataColumn columnUM;
            private DataColumn columnQuantity2;
            private DataColumn columnUM2;
            private DataColumn columnStock;
            private DataColumn columnBarcode;
            private DataColumn columnItemFeatures;
            private DataColumn columnLocationId;
            private DataColumn columnLocationAdress;
            private DataColumn columnRepositoryId;
            private DataColumn columnFeatureType;
            private DataColumn columnFeaturesRequired;
            private DataColumn columnDescription;
            private DataColumn columnErpQuantity;
            private DataColumn columnWMSQuantity;
            private DataColumn columnOrgLineId;
            private DataColumn columnTS;
            private DataColumn columnDokErpId;
            private DataColumn columnTaraWeight;
            private DataColumn columnStockId;
            private DataColumn columnInfoQuantity;

            public WmsLinesDataTable() {
                TableName = "WmsLines";
                BeginInit();
                InitClass();
                EndInit();
            }

            internal WmsLinesDataTable(DataTable table) {
                CopyTableSettings(this, table);
            }

            protected WmsLinesDataTable(SerializationInfo info, StreamingContext context) : base(info, context) {
                InitVars();
            }

            public DataColumn IdColumn { get { return columnId; } }
            public DataColumn ErpIdColumn { get { return columnErpId; } }
            public DataColumn DocumentIdColumn { get { return columnDocumentId; } }
            public DataColumn DocumentNumberColumn { get { return columnDocumentNumber; } }
            public DataColumn DirectionColumn { get { return columnDirection; } }
            public DataColumn ItemCodeColumn { get { return columnItemCode; } }
            public DataColumn ItemIdColumn { get { return columnItemId; } }
            public DataColumn OrgQuantityColumn { get { return columnOrgQuantity; } }
            public DataColumn QuantityColumn { get { return columnQuantity; } }
            public DataColumn UMColumn { get { return columnUM; } }
            public DataColumn Quantity2Column { get { return columnQuantity2; } }
            public DataColumn UM2Column { get { return columnUM2; } }
            public DataColumn StockColumn { get { return columnStock; } }
            public DataColumn BarcodeColumn { get { return columnBarcode; } }
            public DataColumn ItemFeaturesColumn { get { return columnItemFeatures; } }
            public DataColumn LocationIdColumn { get { return columnLocationId; } }
            public DataColumn LocationAdressColumn { get { return columnLocationAdress; } }
            public DataColumn RepositoryIdColumn { get { return columnRepositoryId; } }
            public DataColumn FeatureTypeColumn { get { return columnFeatureType; } }
            public DataColumn FeaturesRequiredColumn { get { return columnFeaturesRequired; } }
            public DataColumn DescriptionColumn { get { return columnDescription; } }
            public DataColumn ErpQuantityColumn { get { return columnErpQuantity; } }
            public DataColumn WMSQuantityColumn { get { return columnWMSQuantity; } }
            public DataColumn OrgLineIdColumn { get { return columnOrgLineId; } }
            public DataColumn TSColumn { get { return columnTS; } }
            public DataColumn DokErpIdColumn { get { return columnDokErpId; } }
            public DataColumn TaraWeightColumn { get { return columnTaraWeight; } }
            public DataColumn StockIdColumn { get { return columnStockId; } }
            public DataColumn InfoQuantityColumn { get { return columnInfoQuantity; } }

            [Browsable(false)]
            public int Count {
                get { return Rows.Count; }
            }

            public WmsLinesRow this[int index] {
                get { return (WmsLinesRow)Rows[index]; }
            }

            public event WmsLinesRowChangeEventHandler WmsLinesRowChanging;
            public event WmsLinesRowChangeEventHandler WmsLinesRowChanged;
            public event WmsLinesRowChangeEventHandler WmsLinesRowDeleting;
            public event WmsLinesRowChangeEventHandler WmsLinesRowDeleted;

            public void AddWmsLinesRow(WmsLinesRow row) {
                Rows.Add(row);
            }

            public WmsLinesRow AddWmsLinesRow(int Id, int ErpId, int DocumentId, string DocumentNumber, int Direction, string ItemCode, int ItemId, decimal OrgQuantity, decimal Quantity, string UM, decimal Quantity2, string UM2, decimal Stock, string Barcode, string ItemFeatures, int LocationId, string LocationAdress, int RepositoryId, string FeatureType, int FeaturesRequired, string Description, decimal ErpQuantity, decimal WMSQuantity, int OrgLineId, DateTime TS, int DokErpId, decimal TaraWeight, int StockId, decimal InfoQuantity) {
                WmsLinesRow row = (WmsLinesRow)NewRow();
                row.ItemArray = new object[] { Id, ErpId, DocumentId, DocumentNumber, Direction, ItemCode, ItemId, OrgQuantity, Quantity, UM, Quantity2, UM2, Stock, Barcode, ItemFeatures, LocationId, LocationAdress, RepositoryId, FeatureType, FeaturesRequired, Description, ErpQuantity, WMSQuantity, OrgLineId, TS, DokErpId, TaraWeight, StockId, InfoQuantity };
                Rows.Add(row);
                return row;
            }

            public override DataTable Clone() {
                WmsLinesDataTable copy = (WmsLinesDataTable)base.Clone();
                copy.InitVars();
                return copy;
            }

            protected override DataTable CreateInstance() {
                return new WmsLinesDataTable();
            }

            internal void InitVars() {
                columnId = Columns["Id"];
                columnErpId = Columns["ErpId"];
                columnDocumentId = Columns["DocumentId"];
                columnDocumentNumber = Columns["DocumentNumber"];
                columnDirection = Columns["Direction"];
                columnItemCode = Columns["ItemCode"];
                columnItemId = Columns["ItemId"];
                columnOrgQuantity = Columns["OrgQuantity"];
                columnQuantity = Columns["Quantity"];
                columnUM = Columns["UM"];
                columnQuantity2 = Columns["Quantity2"];
                columnUM2 = Columns["UM2"];
                columnStock = Columns["Stock"];
                columnBarcode = Columns["Barcode"];
                columnItemFeatures = Columns["ItemFeatures"];
                columnLocationId = Columns["LocationId"];
                columnLocationAdress = Columns["LocationAdress"];
                columnRepositoryId = Columns["RepositoryId"];
                columnFeatureType = Columns["FeatureType"];
                columnFeaturesRequired = Columns["FeaturesRequired"];
                columnDescription = Columns["Description"];
                columnErpQuantity = Columns["ErpQuantity"];
                columnWMSQuantity = Columns["WMSQuantity"];
                columnOrgLineId = Columns["OrgLineId"];
                columnTS = Columns["TS"];
                columnDokErpId = Columns["DokErpId"];
                columnTaraWeight = Columns["TaraWeight"];
                columnStockId = Columns["StockId"];
                columnInfoQuantity = Columns["InfoQuantity"];
            }

            private void InitClass() {
                columnId = AddColumn(this, "Id", typeof(int), 0);
                columnErpId = AddColumn(this, "ErpId", typeof(int), 0);
                columnDocumentId = AddColumn(this, "DocumentId", typeof(int), 0);
                columnDocumentNumber = AddColumn(this, "DocumentNumber", typeof(string), "");
                columnDirection = AddColumn(this, "Direction", typeof(int), 0);
                columnItemCode = AddColumn(this, "ItemCode", typeof(string), "");
                columnItemId = AddColumn(this, "ItemId", typeof(int), 0);
                columnOrgQuantity = AddColumn(this, "OrgQuantity", typeof(decimal), 0m);
                columnQuantity = AddColumn(this, "Quantity", typeof(decimal), 0m);
                columnUM = AddColumn(this, "UM", typeof(string), "");
                columnQuantity2 = AddColumn(this, "Quantity2", typeof(decimal), 0m);
                columnUM2 = AddColumn(this, "UM2", typeof(string), "");
                columnStock = AddColumn(this, "Stock", typeof(decimal), 0m);
                columnBarcode = AddColumn(this, "Barcode", typeof(string), "");
                columnItemFeatures = AddColumn(this, "ItemFeatures", typeof(string), "");
                columnLocationId = AddColumn(this, "LocationId", typeof(int), 0);
                columnLocationAdress = AddColumn(this, "LocationAdress", typeof(string), null);
                columnRepositoryId = AddColumn(this, "RepositoryId", typeof(int), 0);
                columnFeatureType = AddColumn(this, "FeatureType", typeof(string), "");
                columnFeaturesRequired = AddColumn(this, "FeaturesRequired", typeof(int), 0);
                columnDescription = AddColumn(this, "Description", typeof(string), "");
                columnErpQuantity = AddColumn(this, "ErpQuantity", typeof(decimal), 0m);
                columnWMSQuantity = AddColumn(this, "WMSQuantity", typeof(decimal), 0m);
                columnOrgLineId = AddColumn(this, "OrgLineId", typeof(int), 0);
                columnTS = AddColumn(this, "TS", typeof(DateTime), null);
                columnDokErpId = AddColumn(this, "DokErpId", typeof(int), 0);
                columnTaraWeight = AddColumn(this, "TaraWeight", typeof(decimal), 0m);
                columnStockId = AddColumn(this, "StockId", typeof(int), 0);
                columnInfoQuantity = AddColumn(this, "InfoQuantity", typeof(decimal), 0m);
            }

            public WmsLinesRow NewWmsLinesRow() {
                return (WmsLinesRow)NewRow();
            }

            protected override DataRow NewRowFromBuilder(DataRowBuilder builder) {
                return new WmsLinesRow(builder);
            }

            protected override Type GetRowType() {
                return typeof(WmsLinesRow);
            }

            protected override void OnRowChanged(DataRowChangeEventArgs e) {
                base.OnRowChanged(e);
                if (WmsLinesRowChanged != null) {
                    WmsLinesRowChanged(this, new WmsLinesRowChangeEvent((WmsLinesRow)e.Row, e.Action));
                }
            }

            protected override void OnRowChanging(DataRowChangeEventArgs e) {
                base.OnRowChanging(e);
                if (WmsLinesRowChanging != null) {
                    WmsLinesRowChanging(this, new WmsLinesRowChangeEvent((WmsLinesRow)e.Row, e.Action));
                }
            }

            protected override void OnRowDeleted(DataRowChangeEventArgs e) {
                base.OnRowDeleted(e);
                if (WmsLinesRowDeleted != null) {
                    WmsLinesRowDeleted(this, new WmsLinesRowChangeEvent((WmsLinesRow)e.Row, e.Action));
                }
            }

            protected override void OnRowDeleting(DataRowChangeEventArgs e) {
                base.OnRowDeleting(e);
                if (WmsLinesRowDeleting != null) {
                    WmsLinesRowDeleting(this, new WmsLinesRowChangeEvent((WmsLinesRow)e.Row, e.Action));
                }
            }

            public void RemoveWmsLinesRow(WmsLinesRow row) {
                Rows.Remove(row);
            }

            public static XmlSchemaComplexType GetTypedTableSchema(XmlSchemaSet xs) {
                return GetTableSchema(xs, "WmsLinesDataTable");
            }
        }

        [Serializable]
        [XmlSchemaProvider("GetTypedTableSchema")]
        public class WmsStockDataTable : TypedTableBase<WmsStockRow> {

            private DataColumn columnId;
            private DataColumn columnErpId;
            private DataColumn columnRepositoryId;
            private DataColumn columnLocationAdress;
            private DataColumn columnLocationId;
            private DataColumn columnItemId;
            private DataColumn columnItemCode;
            private DataColumn columnItemName;
            private DataColumn columnQuanity;
            private DataColumn columnItemFeatures;
            private DataColumn columnUM;
            private DataColumn columnTS;

            public WmsStockDataTable() {
                TableName = "WmsStock";
                BeginInit();
                InitClass();
                EndInit();
            }

            internal WmsStockDataTable(DataTable table) {
                CopyTableSettings(this, table);
            }

            protected WmsStockDataTable(SerializationInfo info, StreamingContext context) : base(info, context) {
                InitVars();
            }

            public DataColumn IdColumn { get { return columnId; } }
            public DataColumn ErpIdColumn { get { return columnErpId; } }
            public DataColumn RepositoryIdColumn { get { return columnRepositoryId; } }
            public DataColumn LocationAdressColumn { get { return columnLocationAdress; } }
            public DataColumn LocationIdColumn { get { return columnLocationId; } }
            public DataColumn ItemIdColumn { get { return columnItemId; } }
            public DataColumn ItemCodeColumn { get { return columnItemCode; } }
            public DataColumn ItemNameColumn { get { return columnItemName; } }
            public DataColumn QuanityColumn { get { return columnQuanity; } }
            public DataColumn ItemFeaturesColumn { get { return columnItemFeatures; } }
            public DataColumn UMColumn { get { return columnUM; } }
            public DataColumn TSColumn { get { return columnTS; } }

            [Browsable(false)]
            public int Count {
                get { return Rows.Count; }
            }

            public WmsStockRow this[int index] {
                get { return (WmsStockRow)Rows[index]; }
            }

            public event WmsStockRowChangeEventHandler WmsStockRowChanging;
            public event WmsStockRowChangeEventHandler WmsStockRowChanged;
            public event WmsStockRowChangeEventHandler WmsStockRowDeleting;
            public event WmsStockRowChangeEventHandler WmsStockRowDeleted;

            public void AddWmsStockRow(WmsStockRow row) {
                Rows.Add(row);
            }

            public WmsStockRow AddWmsStockRow(int Id, int ErpId, int RepositoryId, string LocationAdress, int LocationId, int ItemId, string ItemCode, string ItemName, decimal Quanity, string ItemFeatures, string UM, DateTime TS) {
                WmsStockRow row = (WmsStockRow)NewRow();
                row.ItemArray = new object[] { Id, ErpId, RepositoryId, LocationAdress, LocationId, ItemId, ItemCode, ItemName, Quanity, ItemFeatures, UM, TS };
                Rows.Add(row);
                return row;
            }

            public override DataTable Clone() {
                WmsStockDataTable copy = (WmsStockDataTable)base.Clone();
                copy.InitVars();
                return copy;
            }

            protected override DataTable CreateInstance() {
                return new WmsStockDataTable();
            }

            internal void InitVars() {
                columnId = Columns["Id"];
                columnErpId = Columns["ErpId"];
                columnRepositoryId = Columns["RepositoryId"];
                columnLocationAdress = Columns["LocationAdress"];
                columnLocationId = Columns["LocationId"];
                columnItemId = Columns["ItemId"];
                columnItemCode = Columns["ItemCode"];
                columnItemName = Columns["ItemName"];
                columnQuanity = Columns["Quanity"];
                columnItemFeatures = Columns["ItemFeatures"];
                columnUM = Columns["UM"];
                columnTS = Columns["TS"];
            }

            private void InitClass() {
                columnId = AddColumn(this, "Id", typeof(int), 0);
                columnErpId = AddColumn(this, "ErpId", typeof(int), 0);
                columnRepositoryId = AddColumn(this, "RepositoryId", typeof(int), 0);
                columnLocationAdress = AddColumn(this, "LocationAdress", typeof(string), null);
                columnLocationId = AddColumn(this, "LocationId", typeof(int), 0);
                columnItemId = AddColumn(this, "ItemId", typeof(int), 0);
                columnItemCode = AddColumn(this, "ItemCode", typeof(string), "");
                columnItemName = AddColumn(this, "ItemName", typeof(string), "");
                columnQuanity = AddColumn(this, "Quanity", typeof(decimal), 0m);
                columnItemFeatures = AddColumn(this, "ItemFeatures", typeof(string), "");
                columnUM = AddColumn(this, "UM", typeof(string), "");
                columnTS = AddColumn(this, "TS", typeof(DateTime), null);
            }

            public WmsStockRow NewWmsStockRow() {
                return (WmsStockRow)NewRow();
            }

            protected override DataRow NewRowFromBuilder(DataRowBuilder builder) {
                return new WmsStockRow(builder);
            }

            protected override Type GetRowType() {
                return typeof(WmsStockRow);
            }

            protected override void OnRowChanged(DataRowChangeEventArgs e) {
                base.OnRowChanged(e);
                if (WmsStockRowChanged != null) {
                    WmsStockRowChanged(this, new WmsStockRowChangeEvent((WmsStockRow)e.Row, e.Action));
                }
            }

            protected override void OnRowChanging(DataRowChangeEventArgs e) {
                base.OnRowChanging(e);
                if (WmsStockRowChanging != null) {
                    WmsStockRowChanging(this, new WmsStockRowChangeEvent((WmsStockRow)e.Row, e.Action));
                }
            }

            protected override void OnRowDeleted(DataRowChangeEventArgs e) {
                base.OnRowDeleted(e);
                if (WmsStockRowDeleted != null) {
                    WmsStockRowDeleted(this, new WmsStockRowChangeEvent((WmsStockRow)e.Row, e.Action));
                }
            }

            protected override void OnRowDeleting(DataRowChangeEventArgs e) {
                base.OnRowDeleting(e);
                if (WmsStockRowDeleting != null) {
                    WmsStockRowDeleting(this, new WmsStockRowChangeEvent((WmsStockRow)e.Row, e.Action));
                }
            }

            public void RemoveWmsStockRow(WmsStockRow row) {
                Rows.Remove(row);
            }

            public static XmlSchemaComplexType GetTypedTableSchema(XmlSchemaSet xs) {
                return GetTableSchema(xs, "WmsStockDataTable");
            }
        }

        public class WmsDocumentsRow : DataRow {

            private WmsDocumentsDataTable table;

            internal WmsDocumentsRow(DataRowBuilder rb) : base(rb) {
                table = (WmsDocumentsDataTable)Table;
            }

            public int Id {
                get { return ReadValue(this, table.IdColumn, 0); }
                set { this[table.IdColumn] = value; }
            }

            public int ObjectId {
                get { return ReadValue(this, table.ObjectIdColumn, 0); }
                set { this[table.ObjectIdColumn] = value; }
            }

            public int ObjectType {
                get { return ReadValue(this, table.ObjectTypeColumn, 0); }
                set { this[table.ObjectTypeColumn] = value; }
            }

            public string OrgDocumentNumber {
                get { return ReadValue(this, table.OrgDocumentNumberColumn, ""); }
                set { this[table.OrgDocumentNumberColumn] = value; }
            }

            public int ErpId {
                get { return ReadValue(this, table.ErpIdColumn, 0); }
                set { this[table.ErpIdColumn] = value; }
            }

            public int DefId {
                get { return ReadValue(this, table.DefIdColumn, 0); }
                set { this[table.DefIdColumn] = value; }
            }

            public int Direction {
                get { return ReadValue(this, table.DirectionColumn, 0); }
                set { this[table.DirectionColumn] = value; }
            }

            public string NumberString {
                get { return ReadValue(this, table.NumberStringColumn, ""); }
                set { this[table.NumberStringColumn] = value; }
            }

            public int PlaceId {
                get { return ReadValue(this, table.PlaceIdColumn, 0); }
                set { this[table.PlaceIdColumn] = value; }
            }

            public int RepositoryId {
                get { return ReadValue(this, table.RepositoryIdColumn, 0); }
                set { this[table.RepositoryIdColumn] = value; }
            }

            public int CustId {
                get { return ReadValue(this, table.CustIdColumn, 0); }
                set { this[table.CustIdColumn] = value; }
            }

            public DateTime Date {
                get { return ReadRequired<DateTime>(this, table.DateColumn, "Date", "WmsDocuments"); }
                set { this[table.DateColumn] = value; }
            }

            public int OperatorId {
                get { return ReadValue(this, table.OperatorIdColumn, 0); }
                set { this[table.OperatorIdColumn] = value; }
            }

            public string Description {
                get { return ReadValue(this, table.DescriptionColumn, ""); }
                set { this[table.DescriptionColumn] = value; }
            }

            public int StateId {
                get { return ReadValue(this, table.StateIdColumn, 0); }
                set { this[table.StateIdColumn] = value; }
            }

            public string ExtId {
                get { return ReadValue(this, table.ExtIdColumn, ""); }
                set { this[table.ExtIdColumn] = value; }
            }

            public string Info {
                get { return ReadValue(this, table.InfoColumn, ""); }
                set { this[table.InfoColumn] = value; }
            }

            public string Info2 {
                get { return ReadValue(this, table.Info2Column, ""); }
                set { this[table.Info2Column] = value; }
            }

            public string Link {
                get { return ReadValue(this, table.LinkColumn, ""); }
                set { this[table.LinkColumn] = value; }
            }

            public int ReciverId {
                get { return ReadValue(this, table.ReciverIdColumn, 0); }
                set { this[table.ReciverIdColumn] = value; }
            }

            public string ForeginNumber {
                get { return ReadValue(this, table.ForeginNumberColumn, ""); }
                set { this[table.ForeginNumberColumn] = value; }
            }

            public string PlaceName {
                get { return ReadValue(this, table.PlaceNameColumn, ""); }
                set { this[table.PlaceNameColumn] = value; }
            }

            public int Additionally {
                get { return ReadValue(this, table.AdditionallyColumn, 0); }
                set { this[table.AdditionallyColumn] = value; }
            }

            public decimal WmsLinie {
                get { return ReadValue(this, table.WmsLinieColumn, 0m); }
                set { this[table.WmsLinieColumn] = value; }
            }

            public decimal DocLinie {
                get { return ReadValue(this, table.DocLinieColumn, 0m); }
                set { this[table.DocLinieColumn] = value; }
            }

            public int DepartamentId {
                get { return ReadValue(this, table.DepartamentIdColumn, 0); }
                set { this[table.DepartamentIdColumn] = value; }
            }

            public int ProjectId {
                get { return ReadValue(this, table.ProjectIdColumn, 0); }
                set { this[table.ProjectIdColumn] = value; }
            }

            public int ProjectLineId {
                get { return ReadValue(this, table.ProjectLineIdColumn, 0); }
                set { this[table.ProjectLineIdColumn] = value; }
            }

            public string Series {
                get { return ReadValue(this, table.SeriesColumn, ""); }
                set { this[table.SeriesColumn] = value; }
            }

            public int CategoryId {
                get { return ReadValue(this, table.CategoryIdColumn, 0); }
                set { this[table.CategoryIdColumn] = value; }
            }

            public DateTime TS {
                get { return ReadRequired<DateTime>(this, table.TSColumn, "TS", "WmsDocuments"); }
                set { this[table.TSColumn] = value; }
            }

            public string OperatorName {
                get { return ReadValue(this, table.OperatorNameColumn, ""); }
                set { this[table.OperatorNameColumn] = value; }
            }

            public bool IsIdNull() { return IsNull(table.IdColumn); }
            public void SetIdNull() { this[table.IdColumn] = Convert.DBNull; }
            public bool IsObjectIdNull() { return IsNull(table.ObjectIdColumn); }
            public void SetObjectIdNull() { this[table.ObjectIdColumn] = Convert.DBNull; }
            public bool IsObjectTypeNull() { return IsNull(table.ObjectTypeColumn); }
            public void SetObjectTypeNull() { this[table.ObjectTypeColumn] = Convert.DBNull; }
            public bool IsOrgDocumentNumberNull() { return IsNull(table.OrgDocumentNumberColumn); }
            public void SetOrgDocumentNumberNull() { this[table.OrgDocumentNumberColumn] = Convert.DBNull; }
            public bool IsErpIdNull() { return IsNull(table.ErpIdColumn); }
            public void SetErpIdNull() { this[table.ErpIdColumn] = Convert.DBNull; }
            public bool IsDefIdNull() { return IsNull(table.DefIdColumn); }
            public void SetDefIdNull() { this[table.DefIdColumn] = Convert.DBNull; }
            public bool IsDirectionNull() { return IsNull(table.DirectionColumn); }
            public void SetDirectionNull() { this[table.DirectionColumn] = Convert.DBNull; }
            public bool IsNumberStringNull() { return IsNull(table.NumberStringColumn); }
            public void SetNumberStringNull() { this[table.NumberStringColumn] = Convert.DBNull; }
            public bool IsPlaceIdNull() { return IsNull(table.PlaceIdColumn); }
            public void SetPlaceIdNull() { this[table.PlaceIdColumn] = Convert.DBNull; }
            public bool IsRepositoryIdNull() { return IsNull(table.RepositoryIdColumn); }
            public void SetRepositoryIdNull() { this[table.RepositoryIdColumn] = Convert.DBNull; }
            public bool IsCustIdNull() { return IsNull(table.CustIdColumn); }
            public void SetCustIdNull() { this[table.CustIdColumn] = Convert.DBNull; }
            public bool IsDateNull() { return IsNull(table.DateColumn); }
            public void SetDateNull() { this[table.DateColumn] = Convert.DBNull; }
            public bool IsOperatorIdNull() { return IsNull(table.OperatorIdColumn); }
            public void SetOperatorIdNull() { this[table.OperatorIdColumn] = Convert.DBNull; }
            public bool IsDescriptionNull() { return IsNull(table.DescriptionColumn); }
            public void SetDescriptionNull() { this[table.DescriptionColumn] = Convert.DBNull; }
            public bool IsStateIdNull() { return IsNull(table.StateIdColumn); }
            public void SetStateIdNull() { this[table.StateIdColumn] = Convert.DBNull; }
            public bool IsExtIdNull() { return IsNull(table.ExtIdColumn); }
            public void SetExtIdNull() { this[table.ExtIdColumn] = Convert.DBNull; }
            public bool IsInfoNull() { return IsNull(table.InfoColumn); }
            public void SetInfoNull() { this[table.InfoColumn] = Convert.DBNull; }
            public bool IsInfo2Null() { return IsNull(table.Info2Column); }
            public void SetInfo2Null() { this[table.Info2Column] = Convert.DBNull; }
            public bool IsLinkNull() { return IsNull(table.LinkColumn); }
            public void SetLinkNull() { this[table.LinkColumn] = Convert.DBNull; }
            public bool IsReciverIdNull() { return IsNull(table.ReciverIdColumn); }
            public void SetReciverIdNull() { this[table.ReciverIdColumn] = Convert.DBNull; }
            public bool IsForeginNumberNull() { return IsNull(table.ForeginNumberColumn); }
            public void SetForeginNumberNull() { this[table.ForeginNumberColumn] = Convert.DBNull; }
            public bool IsPlaceNameNull() { return IsNull(table.PlaceNameColumn); }
            public void SetPlaceNameNull() { this[table.PlaceNameColumn] = Convert.DBNull; }
            public bool IsAdditionallyNull() { return IsNull(table.AdditionallyColumn); }
            public void SetAdditionallyNull() { this[table.AdditionallyColumn] = Convert.DBNull; }
            public bool IsWmsLinieNull() { return IsNull(table.WmsLinieColumn); }
            public void SetWmsLinieNull() { this[table.WmsLinieColumn] = Convert.DBNull; }
            public bool IsDocLinieNull() { return IsNull(table.DocLinieColumn); }
            public void SetDocLinieNull() { this[table.DocLinieColumn] = Convert.DBNull; }
            public bool IsDepartamentIdNull() { return IsNull(table.DepartamentIdColumn); }
            public void SetDepartamentIdNull() { this[table.DepartamentIdColumn] = Convert.DBNull; }
            public bool IsProjectIdNull() { return IsNull(table.ProjectIdColumn); }
            public void SetProjectIdNull() { this[table.ProjectIdColumn] = Convert.DBNull; }
            public bool IsProjectLineIdNull() { return IsNull(table.ProjectLineIdColumn); }
            public void SetProjectLineIdNull() { this[table.ProjectLineIdColumn] = Convert.DBNull; }
            public bool IsSeriesNull() { return IsNull(table.SeriesColumn); }
            public void SetSeriesNull() { this[table.SeriesColumn] = Convert.DBNull; }
            public bool IsCategoryIdNull() { return IsNull(table.CategoryIdColumn); }
            public void SetCategoryIdNull() { this[table.CategoryIdColumn] = Convert.DBNull; }
            public bool IsTSNull() { return IsNull(table.TSColumn); }
            public void SetTSNull() { this[table.TSColumn] = Convert.DBNull; }
            public bool IsOperatorNameNull() { return IsNull(table.OperatorNameColumn); }
            public void SetOperatorNameNull() { this[table.OperatorNameColumn] = Convert.DBNull; }
        }

        public class WmsLinesRow : DataRow {

            private WmsLinesDataTable table;

            internal WmsLinesRow(DataRowBuilder rb) : base(rb) {
                table = (WmsLinesDataTable)Table;
            }

            public int Id {
                get { return ReadValue(this, table.IdColumn, 0); }
                set { this[table.IdColumn] = value; }
            }

            public int ErpId {
                get { return ReadValue(this, table.ErpIdColumn, 0); }
                set { this[table.ErpIdColumn] = value; }
            }

            public int DocumentId {
                get { return ReadValue(this, table.DocumentIdColumn, 0); }
                set { this[table.DocumentIdColumn] = value; }
            }

            public string DocumentNumber {
                get { return ReadValue(this, table.DocumentNumberColumn, ""); }
                set { this[table.DocumentNumberColumn] = value; }
            }

            public int Direction {
                get { return ReadValue(this, table.DirectionColumn, 0); }
                set { this[table.DirectionColumn] = value; }
            }

            public string ItemCode {
                get { return ReadValue(this, table.ItemCodeColumn, ""); }
                set { this[table.ItemCodeColumn] = value; }
            }

            public int ItemId {
                get { return ReadValue(this, table.ItemIdColumn, 0); }
                set { this[table.ItemIdColumn] = value; }
            }

            public decimal OrgQuantity {
                get { return ReadValue(this, table.OrgQuantityColumn, 0m); }
                set { this[table.OrgQuantityColumn] = value; }
            }

            public decimal Quantity {
                get { return ReadValue(this, table.QuantityColumn, 0m); }
                set { this[table.QuantityColumn] = value; }
            }

            public string UM {
                get { return ReadValue(this, table.UMColumn, ""); }
                set { this[table.UMColumn] = value; }
            }

            public decimal Quantity2 {
                get { return ReadValue(this, table.Quantity2Column, 0m); }
                set { this[table.Quantity2Column] = value; }
            }

            public string UM2 {
                get { return ReadValue(this, table.UM2Column, ""); }
                set { this[table.UM2Column] = value; }
            }

            public decimal Stock {
                get { return ReadValue(this, table.StockColumn, 0m); }
                set { this[table.StockColumn] = value; }
            }

            public string Barcode {
                get { return ReadValue(this, table.BarcodeColumn, ""); }
                set { this[table.BarcodeColumn] = value; }
            }

            public string ItemFeatures {
                get { return ReadValue(this, table.ItemFeaturesColumn, ""); }
                set { this[table.ItemFeaturesColumn] = value; }
            }

            public int LocationId {
                get { return ReadValue(this, table.LocationIdColumn, 0); }
                set { this[table.LocationIdColumn] = value; }
            }

            public string LocationAdress {
                get { return ReadRequired<string>(this, table.LocationAdressColumn, "LocationAdress", "WmsLines"); }
                set { this[table.LocationAdressColumn] = value; }
            }

            public int RepositoryId {
                get { return ReadValue(this, table.RepositoryIdColumn, 0); }
                set { this[table.RepositoryIdColumn] = value; }
            }

            public string FeatureType {
                get { return ReadValue(this, table.FeatureTypeColumn, ""); }
                set { this[table.FeatureTypeColumn] = value; }
            }

            public int FeaturesRequired {
                get { return ReadValue(this, table.FeaturesRequiredColumn, 0); }
                set { this[table.FeaturesRequiredColumn] = value; }
            }

            public string Description {
                get { return ReadValue(this, table.DescriptionColumn, ""); }
                set { this[table.DescriptionColumn] = value; }
            }

            public decimal ErpQuantity {
                get { return ReadValue(this, table.ErpQuantityColumn, 0m); }
                set { this[table.ErpQuantityColumn] = value; }
            }

            public decimal WMSQuantity {
                get { return ReadValue(this, table.WMSQuantityColumn, 0m); }
                set { this[table.WMSQuantityColumn] = value; }
            }

            public int OrgLineId {
                get { return ReadValue(this, table.OrgLineIdColumn, 0); }
                set { this[table.OrgLineIdColumn] = value; }
            }

            public DateTime TS {
                get { return ReadRequired<DateTime>(this, table.TSColumn, "TS", "WmsLines"); }
                set { this[table.TSColumn] = value; }
            }

            public int DokErpId {
                get { return ReadValue(this, table.DokErpIdColumn, 0); }
                set { this[table.DokErpIdColumn] = value; }
            }

            public decimal TaraWeight {
                get { return ReadValue(this, table.TaraWeightColumn, 0m); }
                set { this[table.TaraWeightColumn] = value; }
            }

            public int StockId {
                get { return ReadValue(this, table.StockIdColumn, 0); }
                set { this[table.StockIdColumn] = value; }
            }

            public decimal InfoQuantity {
                get { return ReadValue(this, table.InfoQuantityColumn, 0m); }
                set { this[table.InfoQuantityColumn] = value; }
            }

            public bool IsIdNull() { return IsNull(table.IdColumn); }
            public void SetIdNull() { this[table.IdColumn] = Convert.DBNull; }
            public bool IsErpIdNull() { return IsNull(table.ErpIdColumn); }
            public void SetErpIdNull() { this[table.ErpIdColumn] = Convert.DBNull; }
            public bool IsDocumentIdNull() { return IsNull(table.DocumentIdColumn); }
            public void SetDocumentIdNull() { this[table.DocumentIdColumn] = Convert.DBNull; }
            public bool IsDocumentNumberNull() { return IsNull(table.DocumentNumberColumn); }
            public void SetDocumentNumberNull() { this[table.DocumentNumberColumn] = Convert.DBNull; }
            public bool IsDirectionNull() { return IsNull(table.DirectionColumn); }
            public void SetDirectionNull() { this[table.DirectionColumn] = Convert.DBNull; }
            public bool IsItemCodeNull() { return IsNull(table.ItemCodeColumn); }
            public void SetItemCodeNull() { this[table.ItemCodeColumn] = Convert.DBNull; }
            public bool IsItemIdNull() { return IsNull(table.ItemIdColumn); }
            public void SetItemIdNull() { this[table.ItemIdColumn] = Convert.DBNull; }
            public bool IsOrgQuantityNull() { return IsNull(table.OrgQuantityColumn); }
            public void SetOrgQuantityNull() { this[table.OrgQuantityColumn] = Convert.DBNull; }
            public bool IsQuantityNull() { return IsNull(table.QuantityColumn); }
            public void SetQuantityNull() { this[table.QuantityColumn] = Convert.DBNull; }
            public bool IsUMNull() { return IsNull(table.UMColumn); }
            public void SetUMNull() { this[table.UMColumn] = Convert.DBNull; }
            public bool IsQuantity2Null() { return IsNull(table.Quantity2Column); }
            public void SetQuantity2Null() { this[table.Quantity2Column] = Convert.DBNull; }
            public bool IsUM2Null() { return IsNull(table.UM2Column); }
            public void SetUM2Null() { this[table.UM2Column] = Convert.DBNull; }
            public bool IsStockNull() { return IsNull(table.StockColumn); }
            public void SetStockNull() { this[table.StockColumn] = Convert.DBNull; }
            public bool IsBarcodeNull() { return IsNull(table.BarcodeColumn); }
            public void SetBarcodeNull() { this[table.BarcodeColumn] = Convert.DBNull; }
            public bool IsItemFeaturesNull() { return IsNull(table.ItemFeaturesColumn); }
            public void SetItemFeaturesNull() { this[table.ItemFeaturesColumn] = Convert.DBNull; }
            public bool IsLocationIdNull() { return IsNull(table.LocationIdColumn); }
            public void SetLocationIdNull() { this[table.LocationIdColumn] = Convert.DBNull; }
            public bool IsLocationAdressNull() { return IsNull(table.LocationAdressColumn); }
            public void SetLocationAdressNull() { this[table.LocationAdressColumn] = Convert.DBNull; }
            public bool IsRepositoryIdNull() { return IsNull(table.RepositoryIdColumn); }
            public void SetRepositoryIdNull() { this[table.RepositoryIdColumn] = Convert.DBNull; }
            public bool IsFeatureTypeNull() { return IsNull(table.FeatureTypeColumn); }
            public void SetFeatureTypeNull() { this[table.FeatureTypeColumn] = Convert.DBNull; }
            public bool IsFeaturesRequiredNull() { return IsNull(table.FeaturesRequiredColumn); }
            public void SetFeaturesRequiredNull() { this[table.FeaturesRequiredColumn] = Convert.DBNull; }
            public bool IsDescriptionNull() { return IsNull(table.DescriptionColumn); }
            public void SetDescriptionNull() { this[table.DescriptionColumn] = Convert.DBNull; }
            public bool IsErpQuantityNull() { return IsNull(table.ErpQuantityColumn); }
            public void SetErpQuantityNull() { this[table.ErpQuantityColumn] = Convert.DBNull; }
            public bool IsWMSQuantityNull() { return IsNull(table.WMSQuantityColumn); }
            public void SetWMSQuantityNull() { this[table.WMSQuantityColumn] = Convert.DBNull; }
            public bool IsOrgLineIdNull() { return IsNull(table.OrgLineIdColumn); }
            public void SetOrgLineIdNull() { this[table.OrgLineIdColumn] = Convert.DBNull; }
            public bool IsTSNull() { return IsNull(table.TSColumn); }
            public void SetTSNull() { this[table.TSColumn] = Convert.DBNull; }
            public bool IsDokErpIdNull() { return IsNull(table.DokErpIdColumn); }
            public void SetDokErpIdNull() { this[table.DokErpIdColumn] = Convert.DBNull; }
            public bool IsTaraWeightNull() { return IsNull(table.TaraWeightColumn); }
            public void SetTaraWeightNull() { this[table.TaraWeightColumn] = Convert.DBNull; }
            public bool IsStockIdNull() { return IsNull(table.StockIdColumn); }
            public void SetStockIdNull() { this[table.StockIdColumn] = Convert.DBNull; }
            public bool IsInfoQuantityNull() { return IsNull(table.InfoQuantityColumn); }
            public void SetInfoQuantityNull() { this[table.InfoQuantityColumn] = Convert.DBNull; }
        }

        public class WmsStockRow : DataRow {

            private WmsStockDataTable table;

            internal WmsStockRow(DataRowBuilder rb) : base(rb) {
                table = (WmsStockDataTable)Table;
            }

            public int Id {
                get { return ReadValue(this, table.IdColumn, 0); }
                set { this[table.IdColumn] = value; }
            }

            public int ErpId {
                get { return ReadValue(this, table.ErpIdColumn, 0); }
                set { this[table.ErpIdColumn] = value; }
            }

            public int RepositoryId {
                get { return ReadValue(this, table.RepositoryIdColumn, 0); }
                set { this[table.RepositoryIdColumn] = value; }
            }

            public string LocationAdress {
                get { return ReadRequired<string>(this, table.LocationAdressColumn, "LocationAdress", "WmsStock"); }
                set { this[table.LocationAdressColumn] = value; }
            }

            public int LocationId {
                get { return ReadValue(this, table.LocationIdColumn, 0); }
                set { this[table.LocationIdColumn] = value; }
            }

            public int ItemId {
                get { return ReadValue(this, table.ItemIdColumn, 0); }
                set { this[table.ItemIdColumn] = value; }
            }

            public string ItemCode {
                get { return ReadValue(this, table.ItemCodeColumn, ""); }
                set { this[table.ItemCodeColumn] = value; }
            }

            public string ItemName {
                get { return ReadValue(this, table.ItemNameColumn, ""); }
                set { this[table.ItemNameColumn] = value; }
            }

            public decimal Quanity {
                get { return ReadValue(this, table.QuanityColumn, 0m); }
                set { this[table.QuanityColumn] = value; }
            }

            public string ItemFeatures {
                get { return ReadValue(this, table.ItemFeaturesColumn, ""); }
                set { this[table.ItemFeaturesColumn] = value; }
            }

            public string UM {
                get { return ReadValue(this, table.UMColumn, ""); }
                set { this[table.UMColumn] = value; }
            }

            public DateTime TS {
                get { return ReadRequired<DateTime>(this, table.TSColumn, "TS", "WmsStock"); }
                set { this[table.TSColumn] = value; }
            }

            public bool IsIdNull() { return IsNull(table.IdColumn); }
            public void SetIdNull() { this[table.IdColumn] = Convert.DBNull; }
            public bool IsErpIdNull() { return IsNull(table.ErpIdColumn); }
            public void SetErpIdNull() { this[table.ErpIdColumn] = Convert.DBNull; }
            public bool IsRepositoryIdNull() { return IsNull(table.RepositoryIdColumn); }
            public void SetRepositoryIdNull() { this[table.RepositoryIdColumn] = Convert.DBNull; }
            public bool IsLocationAdressNull() { return IsNull(table.LocationAdressColumn); }
            public void SetLocationAdressNull() { this[table.LocationAdressColumn] = Convert.DBNull; }
            public bool IsLocationIdNull() { return IsNull(table.LocationIdColumn); }
            public void SetLocationIdNull() { this[table.LocationIdColumn] = Convert.DBNull; }
            public bool IsItemIdNull() { return IsNull(table.ItemIdColumn); }
            public void SetItemIdNull() { this[table.ItemIdColumn] = Convert.DBNull; }
            public bool IsItemCodeNull() { return IsNull(table.ItemCodeColumn); }
            public void SetItemCodeNull() { this[table.ItemCodeColumn] = Convert.DBNull; }
            public bool IsItemNameNull() { return IsNull(table.ItemNameColumn); }
            public void SetItemNameNull() { this[table.ItemNameColumn] = Convert.DBNull; }
            public bool IsQuanityNull() { return IsNull(table.QuanityColumn); }
            public void SetQuanityNull() { this[table.QuanityColumn] = Convert.DBNull; }
            public bool IsItemFeaturesNull() { return IsNull(table.ItemFeaturesColumn); }
            public void SetItemFeaturesNull() { this[table.ItemFeaturesColumn] = Convert.DBNull; }
            public bool IsUMNull() { return IsNull(table.UMColumn); }
            public void SetUMNull() { this[table.UMColumn] = Convert.DBNull; }
            public bool IsTSNull() { return IsNull(table.TSColumn); }
            public void SetTSNull() { this[table.TSColumn] = Convert.DBNull; }
        }

        public class WmsDocumentsRowChangeEvent : EventArgs {

            private WmsDocumentsRow eventRow;
            private DataRowAction eventAction;

            public WmsDocumentsRowChangeEvent(WmsDocumentsRow row, DataRowAction action) {
                eventRow = row;
                eventAction = action;
            }

            public WmsDocumentsRow Row {
                get { return eventRow; }
            }

            public DataRowAction Action {
                get { return eventAction; }
            }
        }

        public class WmsLinesRowChangeEvent : EventArgs {

            private WmsLinesRow eventRow;
            private DataRowAction eventAction;

            public WmsLinesRowChangeEvent(WmsLinesRow row, DataRowAction action) {
                eventRow = row;
                eventAction = action;
            }

            public WmsLinesRow Row {
                get { return eventRow; }
            }

            public DataRowAction Action {
                get { return eventAction; }
            }
        }

        public class WmsStockRowChangeEvent : EventArgs {

            private WmsStockRow eventRow;
            private DataRowAction eventAction;

            public WmsStockRowChangeEvent(WmsStockRow row, DataRowAction action) {
                eventRow = row;
                eventAction = action;
            }

            public WmsStockRow Row {
                get { return eventRow; }
            }

            public DataRowAction Action {
                get { return eventAction; }
            }
        }

        public delegate void WmsDocumentsRowChangeEventHandler(object sender, WmsDocumentsRowChangeEvent e);

        public delegate void WmsLinesRowChangeEventHandler(object sender, WmsLinesRowChangeEvent e);

        public delegate void WmsStockRowChangeEventHandler(object sender, WmsStockRowChangeEvent e);
    }
}

#pragma warning restore 1591
