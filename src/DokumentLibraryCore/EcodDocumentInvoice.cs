/*
 * Maps an invoice onto an XML document with a Document-Invoice root and writes it to a file
 * through XmlSerializer. EcodDocumentInvoice holds four sections: header, parties, lines and
 * summary. Each section is a plain class of get/set properties with no logic, and the serializer
 * walks this object graph to produce nested elements. Attributes on the properties set element
 * names, lay out repeated elements and restrict dates to the calendar date; a property with no
 * attribute is written under its own name. A caller fills the graph, then passes the root object
 * to SerializeToXml, which opens the file, writes it, and logs and rethrows any failure.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;
using System.Xml;


namespace DokumentLibraryCore
{
    /// <summary>
    /// Because Namespace is empty, the output begins with a bare Document-Invoice element with no
    /// namespace of its own, though the serializer still adds its usual xsi and xsd prefix
    /// declarations. AnonymousType affects only generated schemas, not the written XML.
    /// </summary>
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true)]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlRootAttribute("Document-Invoice", Namespace = "", IsNullable = false)]
    public class EcodDocumentInvoice
    {

        /// <summary>
        /// Each section field starts null. A section left null is left out of the output rather
        /// than written as an empty element, because none of the XmlElement attributes below sets
        /// IsNullable.
        /// </summary>
        private DocumentInvoiceInvoiceHeader invoiceHeaderField;

        private DocumentInvoiceInvoiceParties invoicePartiesField;

        private DocumentInvoiceInvoiceLines invoiceLinesField;

        private DocumentInvoiceInvoiceSummary invoiceSummaryField;

        /// <summary>
        /// The hyphenated element name is fixed here, so renaming the property leaves the XML
        /// unchanged. Removing the attribute would change the element name to InvoiceHeader.
        /// </summary>
        [System.Xml.Serialization.XmlElementAttribute("Invoice-Header")]
        public DocumentInvoiceInvoiceHeader InvoiceHeader
        {
            get
            {
                return this.invoiceHeaderField;
            }
            set
            {
                this.invoiceHeaderField = value;
            }
        }

        [System.Xml.Serialization.XmlElementAttribute("Invoice-Parties")]
        public DocumentInvoiceInvoiceParties InvoiceParties
        {
            get
            {
                return this.invoicePartiesField;
            }
            set
            {
                this.invoicePartiesField = value;
            }
        }

        [System.Xml.Serialization.XmlElementAttribute("Invoice-Lines")]
        public DocumentInvoiceInvoiceLines InvoiceLines
        {
            get
            {
                return this.invoiceLinesField;
            }
            set
            {
                this.invoiceLinesField = value;
            }
        }

        [System.Xml.Serialization.XmlElementAttribute("Invoice-Summary")]
        public DocumentInvoiceInvoiceSummary InvoiceSummary
        {
            get
            {
                return this.invoiceSummaryField;
            }
            set
            {
                this.invoiceSummaryField = value;
            }
        }

        /// <summary>
        /// The method is generic only in name: the serializer is built from the runtime type of
        /// anyobject, not from typeof(T). An EcodDocumentInvoice passed as object therefore still
        /// serializes as Document-Invoice with all its sections. anyobject must not be null,
        /// because GetType then throws before the try block is entered, and that exception is not
        /// logged.
        /// </summary>
        public static void SerializeToXml<T>(T anyobject, String xmlFilePath)
        {
            XmlSerializer xmlSerializer = new XmlSerializer(anyobject.GetType());

            try
            {
                // StreamWriter creates the file or overwrites an existing one and writes UTF-8.
                // The directory in the path must already exist, or the constructor throws and the
                // catch below logs it. If Serialize fails midway, the file keeps whatever was
                // written so far, since nothing deletes it.
                using (TextWriter streamWriter = new StreamWriter(xmlFilePath))
                {
                    xmlSerializer.Serialize(streamWriter, anyobject);
                    streamWriter.Close();
                }
            }
            catch (Exception ex)
            {
                // The exception's ToString text, stack trace included, is appended to the message,
                // so the log shows where writing failed.
                Log.Message("Błąd podczas zapisu faktury ECOD " + ex);
                // A bare throw rethrows the original exception with its stack trace intact, so
                // callers still see the failure after it has been logged.
                throw;
            }
        }


    }

    /// <summary>
    /// Every value-type property in the header (the dates and the ints) is always written, even if
    /// never assigned. An unset date appears as the date of DateTime.MinValue and an unset int as
    /// 0; only string and object members can be left out, by being null.
    /// </summary>
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true)]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    public class DocumentInvoiceInvoiceHeader
    {

        /// <summary>
        /// Written as an element named after the property. A null number drops the element entirely
        /// rather than producing an empty one.
        /// </summary>
        private string invoiceNumberField;

        private System.DateTime invoiceDateField;

        private System.DateTime salesDateField;

        private string invoiceCurrencyField;

        private System.DateTime invoicePaymentDueDateField;

        /// <summary>
        /// Written as a plain integer element. No range is checked here, so zero or negative values
        /// are serialized as they are.
        /// </summary>
        private int invoicePaymentTermsField;

        private int invoicePaymentMeansField;

        private System.DateTime invoicePostDateField;

        private string documentFunctionCodeField;

        private string remarksField;

        private DocumentInvoiceInvoiceHeaderOrder orderField;

        private DocumentInvoiceInvoiceHeaderDelivery deliveryField;

        public string InvoiceNumber
        {
            get
            {
                return this.invoiceNumberField;
            }
            set
            {
                this.invoiceNumberField = value;
            }
        }

        /// <summary>
        /// DataType "date" writes only the calendar part, in yyyy-MM-dd form, and drops the time
        /// and time zone. Reading such XML back gives a DateTime at midnight. The same rule holds
        /// for every date property in this file.
        /// </summary>
        [System.Xml.Serialization.XmlElementAttribute(DataType = "date")]
        public System.DateTime InvoiceDate
        {
            get
            {
                return this.invoiceDateField;
            }
            set
            {
                this.invoiceDateField = value;
            }
        }

        [System.Xml.Serialization.XmlElementAttribute(DataType = "date")]
        public System.DateTime SalesDate
        {
            get
            {
                return this.salesDateField;
            }
            set
            {
                this.salesDateField = value;
            }
        }

        public string InvoiceCurrency
        {
            get
            {
                return this.invoiceCurrencyField;
            }
            set
            {
                this.invoiceCurrencyField = value;
            }
        }

        [System.Xml.Serialization.XmlElementAttribute(DataType = "date")]
        public System.DateTime InvoicePaymentDueDate
        {
            get
            {
                return this.invoicePaymentDueDateField;
            }
            set
            {
                this.invoicePaymentDueDateField = value;
            }
        }

        public int InvoicePaymentTerms
        {
            get
            {
                return this.invoicePaymentTermsField;
            }
            set
            {
                this.invoicePaymentTermsField = value;
            }
        }

        public int InvoicePaymentMeans
        {
            get
            {
                return this.invoicePaymentMeansField;
            }
            set
            {
                this.invoicePaymentMeansField = value;
            }
        }

        [System.Xml.Serialization.XmlElementAttribute(DataType = "date")]
        public System.DateTime InvoicePostDate
        {
            get
            {
                return this.invoicePostDateField;
            }
            set
            {
                this.invoicePostDateField = value;
            }
        }

        public string DocumentFunctionCode
        {
            get
            {
                return this.documentFunctionCodeField;
            }
            set
            {
                this.documentFunctionCodeField = value;
            }
        }

        public string Remarks
        {
            get
            {
                return this.remarksField;
            }
            set
            {
                this.remarksField = value;
            }
        }

        /// <summary>
        /// Order and Delivery become nested elements of the same names. Leaving either null drops
        /// the whole sub-element.
        /// </summary>
        public DocumentInvoiceInvoiceHeaderOrder Order
        {
            get
            {
                return this.orderField;
            }
            set
            {
                this.orderField = value;
            }
        }

        public DocumentInvoiceInvoiceHeaderDelivery Delivery
        {
            get
            {
                return this.deliveryField;
            }
            set
            {
                this.deliveryField = value;
            }
        }
    }

    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true)]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    public class DocumentInvoiceInvoiceHeaderOrder
    {

        private object buyerOrderNumberField;

        private string supplierOrderNumberField;

        private System.DateTime buyerOrderDateField;

        /// <summary>
        /// Because this property is typed object, the serializer writes it with an xsi:type
        /// attribute naming the runtime type; a string value, for example, is written with
        /// xsi:type="xsd:string". The value must be of a type the serializer knows, or Serialize
        /// throws and SerializeToXml logs and rethrows.
        /// </summary>
        public object BuyerOrderNumber
        {
            get
            {
                return this.buyerOrderNumberField;
            }
            set
            {
                this.buyerOrderNumberField = value;
            }
        }

        public string SupplierOrderNumber
        {
            get
            {
                return this.supplierOrderNumberField;
            }
            set
            {
                this.supplierOrderNumberField = value;
            }
        }

        [System.Xml.Serialization.XmlElementAttribute(DataType = "date")]
        public System.DateTime BuyerOrderDate
        {
            get
            {
                return this.buyerOrderDateField;
            }
            set
            {
                this.buyerOrderDateField = value;
            }
        }
    }

    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true)]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    public class DocumentInvoiceInvoiceHeaderDelivery
    {

        private object deliveryLocationNumberField;

        private System.DateTime deliveryDateField;

        private string despatchNumberField;

        /// <summary>
        /// Typed object like BuyerOrderNumber, so it gets the same xsi:type treatment; an int
        /// value, for example, is written with xsi:type="xsd:int".
        /// </summary>
        public object DeliveryLocationNumber
        {
            get
            {
                return this.deliveryLocationNumberField;
            }
            set
            {
                this.deliveryLocationNumberField = value;
            }
        }

        [System.Xml.Serialization.XmlElementAttribute(DataType = "date")]
        public System.DateTime DeliveryDate
        {
            get
            {
                return this.deliveryDateField;
            }
            set
            {
                this.deliveryDateField = value;
            }
        }

        public string DespatchNumber
        {
            get
            {
                return this.despatchNumberField;
            }
            set
            {
                this.despatchNumberField = value;
            }
        }
    }

    /// <summary>
    /// Buyer, Seller, Payee and SellerHeadquarters become child elements with the same names, and
    /// each is left out when null.
    /// </summary>
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true)]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    public class DocumentInvoiceInvoiceParties
    {

        private DocumentInvoiceInvoicePartiesBuyer buyerField;

        private DocumentInvoiceInvoicePartiesSeller sellerField;

        private DocumentInvoiceInvoicePartiesSeller payeeField;

        private DocumentInvoiceInvoicePartiesSellerHeadquarters sellerHeadquartersField;

        public DocumentInvoiceInvoicePartiesBuyer Buyer
        {
            get
            {
                return this.buyerField;
            }
            set
            {
                this.buyerField = value;
            }
        }

        public DocumentInvoiceInvoicePartiesSeller Seller
        {
            get
            {
                return this.sellerField;
            }
            set
            {
                this.sellerField = value;
            }
        }

        /// <summary>
        /// Payee reuses the seller type, so a Payee element carries the same child elements as
        /// Seller. The same instance may be assigned to both, and its content is then written out
        /// twice, since the serializer does not share references.
        /// </summary>
        public DocumentInvoiceInvoicePartiesSeller Payee
        {
            get
            {
                return this.payeeField;
            }
            set
            {
                this.payeeField = value;
            }
        }

        public DocumentInvoiceInvoicePartiesSellerHeadquarters SellerHeadquarters
        {
            get
            {
                return this.sellerHeadquartersField;
            }
            set
            {
                this.sellerHeadquartersField = value;
            }
        }
    }

    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true)]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    public class DocumentInvoiceInvoiceLines
    {

        /// <summary>
        /// The list starts empty rather than null, so callers can Add lines at once. When XML is
        /// read back, the serializer appends to this existing list. If the property is set to null,
        /// no Line elements are written.
        /// </summary>
        private List<DocumentInvoiceInvoiceLinesLine> lineField = new List<DocumentInvoiceInvoiceLinesLine>();
    

        /// <summary>
        /// XmlElement on a list flattens it: each item becomes its own Line element directly under
        /// Invoice-Lines, with no wrapper. Three items give three sibling Line elements, and an
        /// empty list gives an empty Invoice-Lines element.
        /// </summary>
        [System.Xml.Serialization.XmlElementAttribute("Line")]
        public List<DocumentInvoiceInvoiceLinesLine> Line
        {
            get
            {
                return this.lineField;
            }
            set
            {
                this.lineField = value;
            }
        }



    }

    /// <summary>
    /// LineNumber and every decimal are always written, so an item left blank still produces
    /// elements holding 0. Strings left null are omitted.
    /// </summary>
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true)]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    public class DocumentInvoiceInvoiceLinesLineLineItem
    {

        private int lineNumberField;

        private string eANField;

        private string buyerItemCodeField;

        private string supplierItemCodeField;

        private string itemDescriptionField;

        private string itemTypeField;

        /// <summary>
        /// Decimals are written with invariant formatting and keep their scale. For example, 2.50m
        /// is written as 2.50 with a dot, even on a machine whose culture uses a comma, and 3m is
        /// written as 3.
        /// </summary>
        private decimal invoiceQuantityField;

        private string unitOfMeasureField;

        private decimal invoiceUnitNetPriceField;

        private decimal invoiceUnitGrossPriceField;

        /// <summary>
        /// Nothing here derives TaxAmount or NetAmount from rate, quantity or price. Each value is
        /// serialized exactly as the caller set it, so keeping them consistent is the caller's job.
        /// </summary>
        private decimal taxRateField;

        private string taxCategoryCodeField;

        private DocumentInvoiceInvoiceLinesLineLineItemTaxReference taxReferenceField;

        private decimal taxAmountField;

        private decimal netAmountField;

        public int LineNumber
        {
            get
            {
                return this.lineNumberField;
            }
            set
            {
                this.lineNumberField = value;
            }
        }

        public string EAN
        {
            get
            {
                return this.eANField;
            }
            set
            {
                this.eANField = value;
            }
        }

        public string BuyerItemCode
        {
            get
            {
                return this.buyerItemCodeField;
            }
            set
            {
                this.buyerItemCodeField = value;
            }
        }

        public string SupplierItemCode
        {
            get
            {
                return this.supplierItemCodeField;
            }
            set
            {
                this.supplierItemCodeField = value;
            }
        }

        public string ItemDescription
        {
            get
            {
                return this.itemDescriptionField;
            }
            set
            {
                this.itemDescriptionField = value;
            }
        }

        public string ItemType
        {
            get
            {
                return this.itemTypeField;
            }
            set
            {
                this.itemTypeField = value;
            }
        }

        public decimal InvoiceQuantity
        {
            get
            {
                return this.invoiceQuantityField;
            }
            set
            {
                this.invoiceQuantityField = value;
            }
        }

        public string UnitOfMeasure
        {
            get
            {
                return this.unitOfMeasureField;
            }
            set
            {
                this.unitOfMeasureField = value;
            }
        }

        public decimal InvoiceUnitNetPrice
        {
            get
            {
                return this.invoiceUnitNetPriceField;
            }
            set
            {
                this.invoiceUnitNetPriceField = value;
            }
        }

        public decimal InvoiceUnitGrossPrice
        {
            get
            {
                return this.invoiceUnitGrossPriceField;
            }
            set
            {
                this.invoiceUnitGrossPriceField = value;
            }
        }

        public decimal TaxRate
        {
            get
            {
                return this.taxRateField;
            }
            set
            {
                this.taxRateField = value;
            }
        }

        public string TaxCategoryCode
        {
            get
            {
                return this.taxCategoryCodeField;
            }
            set
            {
                this.taxCategoryCodeField = value;
            }
        }

        public DocumentInvoiceInvoiceLinesLineLineItemTaxReference TaxReference
        {
            get
            {
                return this.taxReferenceField;
            }
            set
            {
                this.taxReferenceField = value;
            }
        }

        public decimal TaxAmount
        {
            get
            {
                return this.taxAmountField;
            }
            set
            {
                this.taxAmountField = value;
            }
        }

        public decimal NetAmount
        {
            get
            {
                return this.netAmountField;
            }
            set
            {
                this.netAmountField = value;
            }
        }
    }




    /// <summary>
    /// The totals are independent fields that the caller fills in. None is computed from the lines,
    /// so TotalLines holds whatever count was assigned, not the number of Line elements.
    /// </summary>
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true)]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    public class DocumentInvoiceInvoiceSummary
    {

        private int totalLinesField;

        private decimal totalNetAmountField;

        private decimal totalTaxableBasisField;

        private decimal totalTaxAmountField;

        private decimal totalGrossAmountField;

        private string grossAmountInWordsField;

        /// <summary>
        /// Unlike the lines list, this one starts null. While it is null, no Tax-Summary element is
        /// written, and calling Add on TaxSummary before a list is assigned throws
        /// NullReferenceException.
        /// </summary>
        private List<DocumentInvoiceInvoiceSummaryTaxSummary> taxSummaryField;

        public int TotalLines
        {
            get
            {
                return this.totalLinesField;
            }
            set
            {
                this.totalLinesField = value;
            }
        }

        public decimal TotalNetAmount
        {
            get
            {
                return this.totalNetAmountField;
            }
            set
            {
                this.totalNetAmountField = value;
            }
        }

        public decimal TotalTaxableBasis
        {
            get
            {
                return this.totalTaxableBasisField;
            }
            set
            {
                this.totalTaxableBasisField = value;
            }
        }

        public decimal TotalTaxAmount
        {
            get
            {
                return this.totalTaxAmountField;
            }
            set
            {
                this.totalTaxAmountField = value;
            }
        }

        public decimal TotalGrossAmount
        {
            get
            {
                return this.totalGrossAmountField;
            }
            set
            {
                this.totalGrossAmountField = value;
            }
        }

        public string GrossAmountInWords
        {
            get
            {
                return this.grossAmountInWordsField;
            }
            set
            {
                this.grossAmountInWordsField = value;
            }
        }

        /// <summary>
        /// The list is flattened like Line: each entry becomes a Tax-Summary element directly
        /// inside Invoice-Summary. An empty list writes none.
        /// </summary>
        [System.Xml.Serialization.XmlElementAttribute("Tax-Summary")]
        public List<DocumentInvoiceInvoiceSummaryTaxSummary> TaxSummary
        {
            get
            {
                return this.taxSummaryField;
            }
            set
            {
                this.taxSummaryField = value;
            }
        }
    }




    /// <summary>
    /// This type holds the totals for one tax rate. Its five decimals are always written, even when
    /// unset, while TaxCategoryCode is omitted whenever it is null.
    /// </summary>
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true)]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    public class DocumentInvoiceInvoiceSummaryTaxSummaryTaxSummaryLine
    {

        private decimal taxRateField;

        private string taxCategoryCodeField;

        private decimal taxAmountField;

        private decimal taxableBasisField;

        private decimal taxableAmountField;

        private decimal grossAmountField;

        public decimal TaxRate
        {
            get
            {
                return this.taxRateField;
            }
            set
            {
                this.taxRateField = value;
            }
        }

        public string TaxCategoryCode
        {
            get
            {
                return this.taxCategoryCodeField;
            }
            set
            {
                this.taxCategoryCodeField = value;
            }
        }

        public decimal TaxAmount
        {
            get
            {
                return this.taxAmountField;
            }
            set
            {
                this.taxAmountField = value;
            }
        }

        public decimal TaxableBasis
        {
            get
            {
                return this.taxableBasisField;
            }
            set
            {
                this.taxableBasisField = value;
            }
        }

        public decimal TaxableAmount
        {
            get
            {
                return this.taxableAmountField;
            }
            set
            {
                this.taxableAmountField = value;
            }
        }

        public decimal GrossAmount
        {
            get
            {
                return this.grossAmountField;
            }
            set
            {
                this.grossAmountField = value;
            }
        }
    }
}
