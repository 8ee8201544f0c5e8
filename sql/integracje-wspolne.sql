-- Schemat bazy silnika integracji (DokumentLibraryCore): schematy importu, synchronizacje, konta i dziennik integracji,
-- tabele Baselinkera, Apilo i Easyship oraz widoki odczytu ERP (na tabelach Comarch Optima CDN.*).
-- Kolejność ładowania: tabele ERP (CDN.*), ten skrypt, dane.

-- ================================================================ schematy i synchronizacje

-- Schematy uruchamiane przez Erp.uruchomSchematy. Isc_Rodzaj = dsSchematyImportu.RodzajSchematu,
-- Isc_Kierunek 0 import / 1 eksport, Isc_Typ = TypSchematu. Isc_Eksport: polecenie zapisu zwrotnego po każdym
-- obiekcie, parametry @Id (obiekt źródłowy), @NewId, @Numer, @ErrStatus, @ErrMsg.
CREATE TABLE dbo.ImportSchematExt (
    Isc_Id int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    Isc_Name nvarchar(100) NOT NULL,
    Isc_Rodzaj int NOT NULL,
    Isc_Kierunek int NOT NULL DEFAULT 0,
    Isc_Typ int NOT NULL DEFAULT 0,
    Isc_Serwer nvarchar(200) NOT NULL DEFAULT '',
    Isc_DB nvarchar(100) NOT NULL DEFAULT '',
    Isc_User nvarchar(100) NOT NULL DEFAULT '',
    Isc_Passwd nvarchar(100) NOT NULL DEFAULT '',
    Isc_PreQuery nvarchar(max) NULL,
    Isc_Parm1 nvarchar(max) NULL,
    Isc_Parm2 nvarchar(max) NULL,
    Isc_Parm3 nvarchar(max) NULL,
    Isc_Parm4 nvarchar(max) NULL,
    Isc_ImpNagQuery nvarchar(max) NULL,
    Isc_ImpElemQuery nvarchar(max) NULL,
    Isc_Eksport nvarchar(max) NULL
)
GO

-- Blokada równoległego uruchomienia schematu: Status 1 trwa, 2 zakończona.
CREATE TABLE dbo.ApiSynchronizations (
    Id int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    SaveTS bigint NULL,
    SchemaId int NOT NULL,
    ObjectType int NULL,
    OperatorId int NULL,
    Message nvarchar(max) NULL,
    Status int NOT NULL,
    TS datetime NOT NULL,
    SyncType int NOT NULL
)
GO

-- Sekundy od 2000-01-01.
CREATE FUNCTION dbo.ApiGetSec (@Data datetime) RETURNS bigint AS
BEGIN
    RETURN DATEDIFF(second, '2000-01-01', @Data)
END
GO

-- ================================================================ konta, słowniki, dziennik

CREATE TABLE dbo.ApiIntegracjeKonta (
    Ikn_Id int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    Ikn_Nazwa varchar(50) NOT NULL UNIQUE,
    Ikn_System varchar(20) NOT NULL,
    Ikn_Aktywne bit NOT NULL DEFAULT 1,
    Ikn_BaseUrl nvarchar(400) NULL,
    Ikn_ClientId nvarchar(200) NULL,
    Ikn_ClientSecret nvarchar(400) NULL,
    Ikn_AccessToken nvarchar(max) NULL,
    Ikn_AccessExpiry datetime2 NULL,
    Ikn_RefreshToken nvarchar(max) NULL,
    Ikn_RefreshExpiry datetime2 NULL,
    Ikn_AuthCode nvarchar(max) NULL,
    Ikn_Parametry nvarchar(max) NULL,
    Ikn_LimitNaMin int NULL,
    Ikn_Kursory nvarchar(max) NULL,
    Ikn_TS_Mod datetime2 NULL
)
GO

CREATE TABLE dbo.ApiIntegracjeSlowniki (
    Isl_KontoId int NOT NULL,
    Isl_Rodzaj varchar(30) NOT NULL,
    Isl_Klucz nvarchar(50) NOT NULL,
    Isl_Nazwa nvarchar(200) NULL,
    Isl_Dane nvarchar(max) NULL,
    CONSTRAINT PK_ApiIntegracjeSlowniki PRIMARY KEY (Isl_KontoId, Isl_Rodzaj, Isl_Klucz)
)
GO

CREATE TABLE dbo.ApiIntegracjeLog (
    Ilg_Id int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    Ilg_TS datetime2 NOT NULL DEFAULT SYSDATETIME(),
    Ilg_System varchar(20) NOT NULL,
    Ilg_KontoId int NULL,
    Ilg_SchematId int NULL,
    Ilg_ObiektTyp varchar(20) NULL,
    Ilg_ObiektId nvarchar(50) NULL,
    Ilg_Operacja varchar(60) NOT NULL,
    Ilg_HttpStatus int NULL,
    Ilg_CzasMs int NULL,
    Ilg_Request nvarchar(max) NULL,
    Ilg_Response nvarchar(max) NULL,
    Ilg_Blad nvarchar(max) NULL
)
GO

-- ================================================================ Baselinker

-- Wysyłki dokumentów ERP do BL (Bex_Rodzaj LIST / FAKTURA); Bex_Stan 1 OK, 2 błąd, 3 pominięty.
CREATE TABLE dbo.BlEksporty (
    Bex_KontoId int NOT NULL,
    Bex_Rodzaj varchar(10) NOT NULL,
    Bex_ErpId int NOT NULL,
    Bex_ErpNumer nvarchar(60) NULL,
    Bex_BlOrderId int NULL,
    Bex_Wartosc nvarchar(200) NULL,
    Bex_BlObiektId nvarchar(40) NULL,
    Bex_Stan tinyint NOT NULL,
    Bex_LiczbaProb int NOT NULL DEFAULT 0,
    Bex_Blad nvarchar(2000) NULL,
    Bex_TS_Mod datetime2 NULL,
    CONSTRAINT PK_BlEksporty PRIMARY KEY (Bex_KontoId, Bex_Rodzaj, Bex_ErpId)
)
GO

-- Dziennik zdarzeń BL (getJournalList).
CREATE TABLE dbo.blJurnalList (
    Id int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    log_id int NOT NULL,
    log_type int NOT NULL,
    order_id int NULL,
    object_id int NULL,
    [date] int NULL,
    state int NULL,
    TS datetime NULL,
    KontoId int NULL,
    Przetworzony bit NULL DEFAULT 0
)
GO

CREATE TABLE dbo.blPackages (
    Id int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    package_id int NOT NULL,
    courier_package_nr nvarchar(50) NULL,
    courier_inner_number nvarchar(50) NULL,
    courier_code nvarchar(50) NULL,
    courier_other_name nvarchar(50) NULL,
    tracking_status int NULL,
    tracking_status_date int NULL,
    tracking_delivery_days int NULL,
    order_id int NULL,
    OrderDbId int NULL,
    KontoId int NULL,
    TS datetime NULL
)
GO

-- Zamówienia BL: kolumny stałe silnika i po jednej kolumnie na pole zamówienia BL zapisywane po nazwie JSON.
CREATE TABLE dbo.blOrders (
    Id int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    KontoId int NULL,
    Stan tinyint NULL DEFAULT 0,
    LiczbaProb int NULL DEFAULT 0,
    ErpId int NULL,
    ErpTyp int NULL,
    NrListu nvarchar(100) NULL,
    OstatniBlad nvarchar(2000) NULL,
    TS datetime NULL,
    TS_Mod datetime2 NULL,
    order_id int NOT NULL,
    order_status_id int NULL,
    date_confirmed int NULL,
    date_add int NULL,
    date_in_status int NULL,
    currency nvarchar(10) NULL,
    payment_done decimal(18,2) NULL,
    payment_method nvarchar(100) NULL,
    payment_method_cod nvarchar(5) NULL,
    delivery_method nvarchar(100) NULL,
    delivery_price decimal(18,2) NULL,
    delivery_point_id nvarchar(50) NULL,
    delivery_point_name nvarchar(200) NULL,
    delivery_point_address nvarchar(200) NULL,
    delivery_point_postcode nvarchar(20) NULL,
    delivery_point_city nvarchar(100) NULL,
    user_login nvarchar(100) NULL,
    order_source nvarchar(50) NULL,
    order_source_id int NULL,
    shop_order_id int NULL,
    external_order_id nvarchar(50) NULL,
    want_invoice nvarchar(5) NULL,
    delivery_fullname nvarchar(200) NULL,
    delivery_company nvarchar(200) NULL,
    delivery_address nvarchar(200) NULL,
    delivery_city nvarchar(100) NULL,
    delivery_postcode nvarchar(20) NULL,
    delivery_country_code nvarchar(10) NULL,
    phone nvarchar(50) NULL,
    email nvarchar(150) NULL,
    invoice_nip nvarchar(30) NULL,
    invoice_fullname nvarchar(200) NULL,
    invoice_company nvarchar(200) NULL,
    invoice_address nvarchar(200) NULL,
    invoice_city nvarchar(100) NULL,
    invoice_postcode nvarchar(20) NULL,
    invoice_country_code nvarchar(10) NULL,
    user_comments nvarchar(1000) NULL
)
GO

CREATE INDEX IX_blOrders_order_id ON dbo.blOrders (order_id)
GO

CREATE TABLE dbo.blOrdersProducts (
    Id int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    OrderId int NOT NULL,
    order_product_id int NULL,
    product_id nvarchar(50) NULL,
    sku nvarchar(100) NULL,
    ean nvarchar(64) NULL,
    name nvarchar(300) NULL,
    quantity int NULL,
    price_brutto decimal(18,2) NULL,
    tax_rate decimal(5,2) NULL,
    attributes nvarchar(300) NULL
)
GO

-- Obraz katalogu BL (produkty i warianty) z dopasowaniem do towarów ERP.
CREATE TABLE dbo.BlKatalog (
    Blk_Id int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    Blk_KontoId int NOT NULL,
    Blk_InventoryId bigint NOT NULL,
    Blk_BlId bigint NOT NULL,
    Blk_ParentId bigint NOT NULL DEFAULT 0,
    Blk_MaWarianty bit NOT NULL DEFAULT 0,
    Blk_Sku nvarchar(100) NULL,
    Blk_Ean nvarchar(64) NULL,
    Blk_Nazwa nvarchar(300) NULL,
    Blk_ErpId int NULL,
    Blk_ErpKod nvarchar(60) NULL,
    Blk_Dopasowanie varchar(16) NULL,
    Blk_StanyBl nvarchar(max) NULL,
    Blk_Aktywny bit NOT NULL DEFAULT 1,
    Blk_StanErp int NULL,
    Blk_StanWyslany int NULL,
    Blk_StanWyslanyTS datetime2 NULL,
    Blk_Blad nvarchar(2000) NULL,
    Blk_TS_Mod datetime2 NULL,
    CONSTRAINT UQ_BlKatalog UNIQUE (Blk_KontoId, Blk_InventoryId, Blk_BlId)
)
GO

CREATE TABLE dbo.BlKatalogCeny (
    Bkc_BlkId int NOT NULL,
    Bkc_GrupaId bigint NOT NULL,
    Bkc_CenaBl decimal(18,4) NULL,
    Bkc_CenaWyslana decimal(18,4) NULL,
    Bkc_CenaErp decimal(18,4) NULL,
    Bkc_TS_Mod datetime2 NULL,
    CONSTRAINT PK_BlKatalogCeny PRIMARY KEY (Bkc_BlkId, Bkc_GrupaId)
)
GO

-- ================================================================ Apilo

-- Apz_Stan: 0 nowe, 1 dokument ERP utworzony, 2 zakończone, 3 błąd.
CREATE TABLE dbo.ApiloZamowienia (
    Apz_Id int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    Apz_KontoId int NOT NULL,
    Apz_ApiloId varchar(40) NOT NULL,
    Apz_IdExternal nvarchar(100) NULL,
    Apz_PlatformAccountId int NULL,
    Apz_StatusApilo int NULL,
    Apz_PaymentStatus int NULL,
    Apz_Json nvarchar(max) NULL,
    Apz_Stan tinyint NOT NULL DEFAULT 0,
    Apz_LiczbaProb int NOT NULL DEFAULT 0,
    Apz_ErpId int NULL,
    Apz_ErpTyp int NULL,
    Apz_ErpNumer nvarchar(60) NULL,
    Apz_OstatniBlad nvarchar(2000) NULL,
    Apz_NrListu nvarchar(100) NULL,
    Apz_TS_Zal datetime2 NOT NULL DEFAULT SYSDATETIME(),
    Apz_TS_Mod datetime2 NULL,
    CONSTRAINT UQ_ApiloZamowienia UNIQUE (Apz_KontoId, Apz_ApiloId)
)
GO

CREATE TABLE dbo.ApiloPozycje (
    App_Id int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    App_ZamId int NOT NULL,
    App_ApiloItemId int NULL,
    App_Sku nvarchar(100) NULL,
    App_Ean nvarchar(50) NULL,
    App_Nazwa nvarchar(300) NULL,
    App_Ilosc decimal(18,4) NULL,
    App_CenaBrutto decimal(18,4) NULL,
    App_Vat varchar(10) NULL
)
GO

-- Przesyłki: Apr_Zrodlo 'ERP' (list wysłany z ERP; Apr_Status 1 OK, 2 błąd) albo 'APILO' (przesyłka z Apilo).
CREATE TABLE dbo.ApiloPrzesylki (
    Apr_Id int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    Apr_KontoId int NOT NULL,
    Apr_ZamId int NULL,
    Apr_ApiloOrderId varchar(40) NOT NULL,
    Apr_Zrodlo varchar(10) NOT NULL,
    Apr_ApiloShipmentId int NULL,
    Apr_Tracking nvarchar(100) NULL,
    Apr_CarrierProviderId int NULL,
    Apr_MediaId nvarchar(100) NULL,
    Apr_Status tinyint NULL,
    Apr_LiczbaProb int NOT NULL DEFAULT 0,
    Apr_OstatniBlad nvarchar(2000) NULL,
    Apr_TS datetime2 NULL DEFAULT SYSDATETIME()
)
GO

-- Dokumenty (faktury) wysłane do Apilo; Apd_Stan 1 OK, 2 błąd.
CREATE TABLE dbo.ApiloDokumenty (
    Apd_KontoId int NOT NULL,
    Apd_ErpId int NOT NULL,
    Apd_ApiloOrderId varchar(40) NULL,
    Apd_ApiloDocId int NULL,
    Apd_IdExternal nvarchar(100) NULL,
    Apd_Typ int NULL,
    Apd_Numer nvarchar(60) NULL,
    Apd_MediaUuid nvarchar(100) NULL,
    Apd_Stan tinyint NOT NULL,
    Apd_LiczbaProb int NOT NULL DEFAULT 0,
    Apd_Blad nvarchar(2000) NULL,
    Apd_TS_Mod datetime2 NULL,
    CONSTRAINT PK_ApiloDokumenty PRIMARY KEY (Apd_KontoId, Apd_ErpId)
)
GO

-- ================================================================ Easyship

-- Śledzenie wysyłki dokumentu ERP do Easyship (Esz_Stan = EasyshipStan).
CREATE TABLE dbo.EasyshipZamowienia (
    Esz_Id int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    Esz_SchematId int NULL,
    Esz_TrNId int NOT NULL UNIQUE,
    Esz_NumerPelny nvarchar(50) NOT NULL,
    Esz_NumerObcy nvarchar(50) NULL,
    Esz_OrderNb nvarchar(100) NULL,
    Esz_Stan tinyint NOT NULL,
    Esz_LiczbaProb int NOT NULL DEFAULT 0,
    Esz_Kurier varchar(50) NULL,
    Esz_EspOrderId int NULL,
    Esz_StatusWms varchar(20) NULL,
    Esz_DataWyslania datetime NULL,
    Esz_OstatniBlad nvarchar(2000) NULL,
    Esz_DataOstSprawdzenia datetime NULL,
    Esz_DataRealizacji datetime NULL,
    Esz_DokTrNId int NULL,
    Esz_DokNumer nvarchar(50) NULL,
    Esz_NrPrzesylki nvarchar(100) NULL,
    Esz_TrackingUrl nvarchar(400) NULL,
    Esz_TS_Mod datetime NULL DEFAULT GETDATE()
)
GO

CREATE TABLE dbo.EasyshipPozycje (
    Esp_Id int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    Esp_EszId int NOT NULL,
    Esp_TrEId int NOT NULL,
    Esp_TwrKod nvarchar(50) NOT NULL,
    Esp_Ilosc decimal(18,4) NOT NULL,
    Esp_IloscZrealizowana decimal(18,4) NULL,
    Esp_Partia nvarchar(100) NULL,
    Esp_DataWaznosci nvarchar(30) NULL,
    Esp_NumerySeryjne nvarchar(1000) NULL
)
GO

CREATE TABLE dbo.EasyshipLog (
    Esl_Id int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    Esl_TS datetime NOT NULL DEFAULT GETDATE(),
    Esl_EszId int NULL,
    Esl_TrNId int NULL,
    Esl_Operacja varchar(30) NOT NULL,
    Esl_Url nvarchar(400) NULL,
    Esl_HttpStatus int NULL,
    Esl_Request nvarchar(max) NULL,
    Esl_Response nvarchar(max) NULL,
    Esl_Blad nvarchar(max) NULL
)
GO

-- Sposób dostawy -> kod kuriera Easyship i typ punktu odbioru.
CREATE TABLE dbo.EasyshipKurierzyMapa (
    Ekm_SposobDostawy nvarchar(100) NOT NULL PRIMARY KEY,
    Ekm_Kurier varchar(50) NOT NULL,
    Ekm_PunktTyp varchar(20) NULL
)
GO

-- ================================================================ widoki odczytu ERP

-- Dokumenty ERP z zamówień BL z numerem listu w dokumencie (bez numerów, które przyszły z paczek BL).
CREATE VIEW dbo.BlStatusyView AS
SELECT n.TrN_TrNID AS Ext_ErpId, n.TrN_NumerPelny AS Ext_Numer, o.order_id AS Ext_BlOrderId,
       n.TrN_NrListu AS Ext_Wartosc, n.TrN_Kurier AS Ext_Kurier
FROM dbo.blOrders o
JOIN CDN.TraNag n ON n.TrN_TrNID = o.ErpId
WHERE ISNULL(n.TrN_NrListu, '') <> '' AND n.TrN_Anulowany = 0
  AND NOT EXISTS (SELECT 1 FROM dbo.blPackages p WHERE p.order_id = o.order_id AND p.courier_package_nr = n.TrN_NrListu)
GO

-- Zatwierdzone faktury sprzedaży (FS) do zamówień BL (numer obcy = id zamówienia BL); wartość = brutto.
CREATE VIEW dbo.BlFakturyView AS
SELECT n.TrN_TrNID AS Ext_ErpId, n.TrN_NumerPelny AS Ext_Numer, o.order_id AS Ext_BlOrderId,
       CAST(n.TrN_RazemBrutto AS nvarchar(30)) AS Ext_Wartosc, n.TrN_Kurier AS Ext_Kurier
FROM CDN.TraNag n
JOIN dbo.blOrders o ON CAST(o.order_id AS nvarchar(20)) = n.TrN_NumerObcy
WHERE n.TrN_TypDokumentu = 302 AND n.TrN_Bufor = 0 AND n.TrN_Anulowany = 0
GO

-- Towary (bez usług) do dopasowania z katalogiem BL.
CREATE VIEW dbo.BlTowaryView AS
SELECT Twr_TwrId AS Ext_ErpId, Twr_Kod AS Ext_Kod, Twr_EAN AS Ext_Ean, Twr_Nazwa AS Ext_Nazwa
FROM CDN.Towary
WHERE Twr_Typ = 1
GO

-- Stan i rezerwacje per magazyn (symbol).
CREATE VIEW dbo.BlStanyView AS
SELECT i.TwI_TwrId AS Ext_ErpId, m.Mag_Symbol AS Ext_Magazyn, i.TwI_Ilosc AS Ext_Stan, i.TwI_Rezerwacje AS Ext_Rezerwacje
FROM CDN.TwrIlosci i
JOIN CDN.Magazyny m ON m.Mag_MagId = i.TwI_MagId
GO

-- Ceny brutto towarów z cenników (cena netto przeliczana stawką VAT towaru).
CREATE VIEW dbo.BlCenyView AS
SELECT c.TwC_TwrID AS Ext_ErpId, c.TwC_TwCNumer AS Ext_NrCeny,
       CASE WHEN c.TwC_Typ = 2 THEN c.TwC_Wartosc ELSE c.TwC_Wartosc * (100 + t.Twr_Stawka) / 100 END AS Ext_CenaBrutto
FROM CDN.TwrCeny c
JOIN CDN.Towary t ON t.Twr_TwrId = c.TwC_TwrID
GO

-- Dokumenty ERP z zamówień Apilo z numerem listu (bez numerów, które przyszły z przesyłek Apilo).
CREATE VIEW dbo.ApStatusyView AS
SELECT n.TrN_TrNID AS Ext_ErpId, n.TrN_NumerPelny AS Ext_Numer, a.Apz_ApiloId AS Ext_ApiloId, n.TrN_NrListu AS Ext_Wartosc
FROM dbo.ApiloZamowienia a
JOIN CDN.TraNag n ON n.TrN_TrNID = a.Apz_ErpId
WHERE ISNULL(n.TrN_NrListu, '') <> '' AND n.TrN_Anulowany = 0
  AND NOT EXISTS (SELECT 1 FROM dbo.ApiloPrzesylki p
                  WHERE p.Apr_KontoId = a.Apz_KontoId AND p.Apr_Zrodlo = 'APILO' AND p.Apr_ApiloOrderId = a.Apz_ApiloId
                    AND p.Apr_Tracking = n.TrN_NrListu)
GO

-- Zatwierdzone faktury sprzedaży (FS) do zamówień Apilo (numer obcy = id zamówienia Apilo).
CREATE VIEW dbo.ApFakturyView AS
SELECT n.TrN_TrNID AS Ext_ErpId, n.TrN_NumerPelny AS Ext_Numer, a.Apz_ApiloId AS Ext_ApiloId,
       CAST(n.TrN_RazemBrutto AS nvarchar(30)) AS Ext_Wartosc, n.TrN_RazemNetto AS Ext_Netto,
       n.TrN_RazemBrutto AS Ext_Brutto, n.TrN_Waluta AS Ext_Waluta
FROM CDN.TraNag n
JOIN dbo.ApiloZamowienia a ON a.Apz_ApiloId = n.TrN_NumerObcy
WHERE n.TrN_TypDokumentu = 302 AND n.TrN_Bufor = 0 AND n.TrN_Anulowany = 0
GO

-- Nagłówki dokumentów dla Easyship: odbiorca z dokumentu ERP, dane zamówienia BL (po numerze obcym),
-- kurier z mapy sposobów dostawy.
CREATE VIEW dbo.EasyshipDokumentyView AS
SELECT n.TrN_TrNID, n.TrN_NumerPelny, n.TrN_TypDokumentu, n.TrN_Bufor, n.TrN_Anulowany, n.TrN_TS_Export, n.TrN_DataDok, n.TrN_DataOpe,
       n.TrN_Opis, n.TrN_FPlId, n.TrN_RazemBrutto, n.TrN_Waluta,
       n.TrN_NumerObcy AS Es_NumerObcy, n.TrN_OdbNazwa AS Es_Odbiorca,
       CASE WHEN ISNULL(o.delivery_company, '') <> '' THEN 1 ELSE 0 END AS Es_OdbiorcaFirma,
       n.TrN_OdbUlica AS Es_Ulica, n.TrN_OdbMiasto AS Es_Miasto, n.TrN_OdbKodPocztowy AS Es_KodPocztowy,
       n.TrN_OdbKraj AS Es_KodKraju, n.TrN_OdbTelefon AS Es_Telefon, n.TrN_OdbEmail AS Es_Email,
       ISNULL(o.delivery_method, n.TrN_Kurier) AS Es_SposobDostawy, m.Ekm_Kurier AS Es_Kurier,
       CASE WHEN m.Ekm_Kurier IS NULL THEN '' ELSE 'MAPA' END AS Es_KurierZrodlo,
       o.delivery_point_id AS Es_PunktOdbioru,
       CASE WHEN ISNULL(o.delivery_point_id, '') = '' THEN '' ELSE ISNULL(m.Ekm_PunktTyp, 'PUNKT') END AS Es_PunktTyp,
       o.delivery_point_name AS Es_PunktNazwa,
       CASE WHEN ISNULL(o.delivery_point_address, '') = '' THEN NULL
            ELSE CONCAT(o.delivery_point_address, ', ', o.delivery_point_postcode, ' ', o.delivery_point_city) END AS Es_PunktAdres,
       n.TrN_NrListu AS Es_NrListu, UPPER(o.order_source) AS Es_Zrodlo, o.order_id AS Es_BlOrderId,
       o.order_source AS Es_BlZrodlo, o.external_order_id AS Es_ZamowienieMarketplace,
       CASE WHEN o.Id IS NULL THEN 0 ELSE 1 END AS Es_BlDane, DATEDIFF(minute, n.TrN_DataDok, GETDATE()) AS Es_WiekMin
FROM CDN.TraNag n
LEFT JOIN dbo.blOrders o ON CAST(o.order_id AS nvarchar(20)) = n.TrN_NumerObcy
LEFT JOIN dbo.EasyshipKurierzyMapa m ON m.Ekm_SposobDostawy = ISNULL(o.delivery_method, n.TrN_Kurier)
GO
