-- Dane startowe przykładu (ładowane po stubs/Erp/optima.sql i sql/integracje-wspolne.sql): magazyny, towary, ceny i stany
-- Optimy, dokumenty, konta integracji, schematy oraz źródło dokumentów WMS. Identyfikatory usług jak w stubs/Serwisy/seed.json.

-- ================================================================ ERP: magazyny, towary, ceny (1 detal brutto, 2 hurt netto), stany
INSERT INTO CDN.Magazyny (Mag_Symbol, Mag_Nazwa) VALUES ('MAG1', 'Magazyn główny'), ('MAG2', 'Magazyn sklepowy')
GO
INSERT INTO CDN.Towary (Twr_Kod, Twr_Nazwa, Twr_EAN, Twr_JM, Twr_Stawka, Twr_Typ) VALUES
    ('TWR-001', 'Kubek ceramiczny 300 ml', '5901234123457', 'szt', 23, 1),
    ('TWR-002', 'Koszulka bawełniana', '5901234123464', 'szt', 23, 1),
    ('TWR-003', 'Bluza z kapturem', '5901234123488', 'szt', 23, 1),
    ('TWR-004', 'Bluza z kapturem XL', '5901234123471', 'szt', 23, 1)
GO
INSERT INTO CDN.TwrCeny (TwC_TwrID, TwC_TwCNumer, TwC_Wartosc, TwC_Typ) VALUES
    (1, 1, 29.99, 2), (1, 2, 19.50, 1), (2, 1, 59.00, 2), (2, 2, 39.00, 1),
    (3, 1, 149.00, 2), (3, 2, 99.00, 1), (4, 1, 149.00, 2), (4, 2, 99.00, 1)
GO
INSERT INTO CDN.TwrIlosci (TwI_TwrId, TwI_MagId, TwI_Ilosc, TwI_Rezerwacje) VALUES
    (1, 1, 25, 3), (1, 2, 5, 0), (2, 1, 10, 4), (3, 1, 0, 0), (4, 1, 3, 1), (4, 2, 2, 0)
GO

-- ================================================================ ERP: dokumenty (TrN_TrNID 1..7)
-- 1 RO/1/2026 i 2 RO/2/2026: wysłane już do Easyship (zamówienia 5001 i 5002 usługi, pozycje TrE 1-4).
INSERT INTO CDN.TraNag (TrN_TypDokumentu, TrN_NumerPelny, TrN_Numer, TrN_Rok, TrN_Miesiac, TrN_DataDok, TrN_DataOpe, TrN_PodNazwa,
    TrN_OdbNazwa, TrN_OdbUlica, TrN_OdbMiasto, TrN_OdbKodPocztowy, TrN_OdbKraj, TrN_OdbTelefon, TrN_OdbEmail, TrN_Kurier, TrN_MagId,
    TrN_RazemNetto, TrN_RazemBrutto, TrN_TS_Export) VALUES
    (308, 'RO/1/2026', 1, 2026, 12, '2026-12-07', '2026-12-07', 'Jan Kowalski', 'Jan Kowalski', 'Polna 1', 'Kraków', '30-001', 'PL',
     '600100200', 'jan.kowalski@example.com', 'InPost Kurier', 1, 96.73, 118.98, '2026-12-07 10:00'),
    (308, 'RO/2/2026', 2, 2026, 12, '2026-12-07', '2026-12-07', 'Anna Nowak', 'Anna Nowak', 'Długa 5/2', 'Warszawa', '00-001', 'PL',
     '600300400', 'anna.nowak@example.com', 'DPD', 1, 168.28, 206.99, '2026-12-07 11:00')
GO
-- 3 RO/3/2026: z zamówienia BL 5003, z numerem listu wpisanym w ERP, jeszcze niewysłane do Easyship.
-- 4 FS/1/2026: faktura do zamówienia BL 5003.
-- 5 RO/4/2026: z zamówienia BL 5004 (anulowanego w BL), w buforze.
INSERT INTO CDN.TraNag (TrN_TypDokumentu, TrN_NumerPelny, TrN_NumerObcy, TrN_Numer, TrN_Rok, TrN_Miesiac, TrN_DataDok, TrN_DataOpe,
    TrN_PodKod, TrN_PodNazwa, TrN_PodNipKraj, TrN_PodNipE, TrN_OdbNazwa, TrN_OdbUlica, TrN_OdbMiasto, TrN_OdbKodPocztowy, TrN_OdbKraj,
    TrN_OdbTelefon, TrN_OdbEmail, TrN_Kurier, TrN_NrListu, TrN_MagId, TrN_RazemNetto, TrN_RazemBrutto, TrN_Bufor) VALUES
    (308, 'RO/3/2026', '5003', 3, 2026, 12, '2026-12-08', '2026-12-08', 'piotr.wisniewski', 'Piotr Wiśniewski', NULL, NULL,
     'Piotr Wiśniewski', 'ul. Długa 10', 'Gdańsk', '80-001', 'PL', '600500600', 'piotr@example.com', 'InPost Kurier',
     'INPOST-0000000003', 1, 95.93, 118.00, 0),
    (302, 'FS/1/2026', '5003', 1, 2026, 12, '2026-12-08', '2026-12-08', 'piotr.wisniewski', 'Piotr Wiśniewski', NULL, NULL,
     'Piotr Wiśniewski', 'ul. Długa 10', 'Gdańsk', '80-001', 'PL', '600500600', 'piotr@example.com', 'InPost Kurier',
     NULL, 1, 95.93, 118.00, 0),
    (308, 'RO/4/2026', '5004', 4, 2026, 12, '2026-12-09', '2026-12-09', 'firma.abc', 'ABC Sp. z o.o.', 'PL', '7791011327',
     'Ewa Zielińska', 'ul. Prosta 3', 'Poznań', '60-001', 'PL', '221234567', 'biuro@abc.example.com', 'Kurier DPD',
     NULL, 1, 89.41, 109.97, 1)
GO
-- 6 RO/5/2026: z zamówienia Apilo AL2600002, z numerem listu wpisanym w ERP. 7 FS/2/2026: faktura do niego.
INSERT INTO CDN.TraNag (TrN_TypDokumentu, TrN_NumerPelny, TrN_NumerObcy, TrN_Numer, TrN_Rok, TrN_Miesiac, TrN_DataDok, TrN_DataOpe,
    TrN_PodKod, TrN_PodNazwa, TrN_PodNipKraj, TrN_PodNipE, TrN_OdbNazwa, TrN_OdbUlica, TrN_OdbMiasto, TrN_OdbKodPocztowy, TrN_OdbKraj,
    TrN_OdbTelefon, TrN_OdbEmail, TrN_Kurier, TrN_NrListu, TrN_MagId, TrN_RazemNetto, TrN_RazemBrutto) VALUES
    (308, 'RO/5/2026', 'AL2600002', 5, 2026, 12, '2026-12-09', '2026-12-09', 'firma.abc', 'ABC Sp. z o.o.', 'PL', '5250000000',
     'Anna Nowak', 'Długa 5/2', 'Warszawa', '00-001', 'PL', '600300400', 'anna.nowak@example.com', 'DPD', 'DPD-000000000001',
     1, 94.81, 108.49),
    (302, 'FS/2/2026', 'AL2600002', 2, 2026, 12, '2026-12-09', '2026-12-09', 'firma.abc', 'ABC Sp. z o.o.', 'PL', '5250000000',
     'Anna Nowak', 'Długa 5/2', 'Warszawa', '00-001', 'PL', '600300400', 'anna.nowak@example.com', 'DPD', NULL,
     1, 94.81, 108.49)
GO
INSERT INTO CDN.TraElem (TrE_TrNId, TrE_Lp, TrE_TwrId, TrE_TwrKod, TrE_TwrNazwa, TrE_Ilosc, TrE_Jm, TrE_Cena, TrE_CenaBrutto, TrE_Stawka,
    TrE_WartoscNetto, TrE_WartoscBrutto) VALUES
    (1, 1, 1, 'TWR-001', 'Kubek ceramiczny 300 ml', 2, 'szt', 24.3821, 29.99, 23, 48.76, 59.98),
    (1, 2, 2, 'TWR-002', 'Koszulka bawełniana', 1, 'szt', 47.9675, 59.00, 23, 47.97, 59.00),
    (2, 1, 1, 'TWR-001', 'Kubek ceramiczny 300 ml', 1, 'szt', 24.3821, 29.99, 23, 24.38, 29.99),
    (2, 2, 2, 'TWR-002', 'Koszulka bawełniana', 3, 'szt', 47.9675, 59.00, 23, 143.90, 177.00),
    (3, 1, 2, 'TWR-002', 'Koszulka bawełniana', 2, 'szt', 47.9675, 59.00, 23, 95.93, 118.00),
    (4, 1, 2, 'TWR-002', 'Koszulka bawełniana', 2, 'szt', 47.9675, 59.00, 23, 95.93, 118.00),
    (5, 1, 1, 'TWR-001', 'Kubek ceramiczny 300 ml', 3, 'szt', 24.3821, 29.99, 23, 73.15, 89.97),
    (5, 2, NULL, 'TRANSPORT', 'TRANSPORT', 1, 'szt', 16.2602, 20.00, 23, 16.26, 20.00),
    (6, 1, 1, 'TWR-001', 'Kubek ceramiczny 300 ml', 1, 'szt', 40.6423, 49.99, 23, 40.64, 49.99),
    (6, 2, 2, 'TWR-002', 'Koszulka bawełniana', 3, 'szt', 18.0556, 19.50, 8, 54.17, 58.50),
    (7, 1, 1, 'TWR-001', 'Kubek ceramiczny 300 ml', 1, 'szt', 40.6423, 49.99, 23, 40.64, 49.99),
    (7, 2, 2, 'TWR-002', 'Koszulka bawełniana', 3, 'szt', 18.0556, 19.50, 8, 54.17, 58.50)
GO
-- Zaznaczenie dokumentów 1 i 2 na liście (wydruk/eksport zaznaczonych).
INSERT INTO CDN.RptZaznaczenia2 (RpZ2_GUID, RPZ2_GIDNumer) VALUES
    ('7b0c2f7e-0000-4000-8000-000000000001', 1), ('7b0c2f7e-0000-4000-8000-000000000001', 2)
GO

-- ================================================================ konta integracji (Ikn_Id 1..4)
INSERT INTO dbo.ApiIntegracjeKonta (Ikn_Nazwa, Ikn_System, Ikn_Aktywne, Ikn_BaseUrl, Ikn_ClientId, Ikn_ClientSecret, Ikn_AuthCode) VALUES
    ('BL', 'BASELINKER', 1, 'http://127.0.0.1:5080/baselinker/connector.php', NULL, 'bl-token-demo', NULL),
    ('APILO', 'APILO', 1, 'http://127.0.0.1:5080/apilo/rest/', 'apilo-app-1', 'apilo-sekret-1', 'APILO-KOD-1'),
    ('EASYSHIP', 'EASYSHIP', 1, 'http://127.0.0.1:5080/easyship/', 'wms-test', 'wms-haslo-1', NULL),
    ('BL_ARCHIWUM', 'BASELINKER', 0, 'http://127.0.0.1:5080/baselinker/connector.php', NULL, 'bl-token-archiwum', NULL)
GO

-- ================================================================ stan integracji sprzed startu
-- Zamówienia BL 5003 (zrealizowane: RO/3/2026) i 5004 (RO/4/2026), przetworzone wcześniej (Stan 1 = StanPrzetworzony).
INSERT INTO dbo.blOrders (KontoId, Stan, LiczbaProb, ErpId, ErpTyp, TS, order_id, order_status_id, date_confirmed, currency, payment_done,
    payment_method, payment_method_cod, delivery_method, delivery_price, user_login, order_source, order_source_id, shop_order_id,
    external_order_id, want_invoice, delivery_fullname, delivery_company, delivery_address, delivery_city, delivery_postcode,
    delivery_country_code, phone, email, invoice_nip, invoice_company) VALUES
    (1, 1, 0, 3, 308, '2026-12-08', 5003, 13, 1796468000, 'PLN', 118.00, 'Przelew', '0', 'InPost Kurier', 0, 'piotr.wisniewski',
     'shop', 101, 9002, '', '0', 'Piotr Wiśniewski', '', 'ul. Długa 10', 'Gdańsk', '80-001', 'PL', '600500600', 'piotr@example.com', '', ''),
    (1, 1, 0, 5, 308, '2026-12-09', 5004, 13, 1796814000, 'PLN', 0, 'Przelew', '0', 'Kurier DPD', 20.00, 'firma.abc',
     'personal', 0, 0, '', '1', 'Ewa Zielińska', 'ABC Sp. z o.o.', 'ul. Prosta 3', 'Poznań', '60-001', 'PL', '221234567',
     'biuro@abc.example.com', '7791011327', 'ABC Sp. z o.o.')
GO
-- Zamówienie Apilo AL2600002 przetworzone wcześniej (Apz_Stan 2) -> RO/5/2026.
INSERT INTO dbo.ApiloZamowienia (Apz_KontoId, Apz_ApiloId, Apz_IdExternal, Apz_PlatformAccountId, Apz_StatusApilo, Apz_PaymentStatus,
    Apz_Stan, Apz_ErpId, Apz_ErpTyp, Apz_ErpNumer) VALUES
    (2, 'AL2600002', 'SKLEP-2002', 2, 4, 0, 2, 6, 308, 'RO/5/2026')
GO
-- RO/1/2026 i RO/2/2026 w Easyship (Esz_Stan 2 = EasyshipStan.Wyslane).
INSERT INTO dbo.EasyshipZamowienia (Esz_SchematId, Esz_TrNId, Esz_NumerPelny, Esz_OrderNb, Esz_Stan, Esz_LiczbaProb, Esz_Kurier,
    Esz_EspOrderId, Esz_StatusWms, Esz_DataWyslania) VALUES
    (18, 1, 'RO/1/2026', 'RO/1/2026', 2, 1, 'INPOST', 5001, 'NEW', '2026-12-07 10:00'),
    (18, 2, 'RO/2/2026', 'RO/2/2026', 2, 1, 'DPD', 5002, 'NEW', '2026-12-07 11:00')
GO
INSERT INTO dbo.EasyshipPozycje (Esp_EszId, Esp_TrEId, Esp_TwrKod, Esp_Ilosc) VALUES
    (1, 1, 'TWR-001', 2), (1, 2, 'TWR-002', 1), (2, 3, 'TWR-001', 1), (2, 4, 'TWR-002', 3)
GO
INSERT INTO dbo.EasyshipKurierzyMapa (Ekm_SposobDostawy, Ekm_Kurier, Ekm_PunktTyp) VALUES
    ('InPost Paczkomaty', 'INPOST', 'INPOST'), ('InPost Kurier', 'INPOST', NULL), ('Kurier DPD', 'DPD', NULL), ('DPD', 'DPD', NULL)
GO

-- ================================================================ źródło dokumentów WMS (kolumny jak WmsDocuments / WmsLines)
CREATE TABLE dbo.WmsDokumenty (
    Id int NOT NULL PRIMARY KEY,
    NumberString nvarchar(50) NOT NULL,
    DefId int NOT NULL DEFAULT 0,
    Direction int NOT NULL DEFAULT 0,
    Date datetime NOT NULL,
    Description nvarchar(200) NULL,
    ErpId int NULL,
    StateId int NOT NULL DEFAULT 0
)
GO
CREATE TABLE dbo.WmsPozycje (
    Id int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    DocumentId int NOT NULL,
    ItemCode nvarchar(50) NULL,
    Barcode nvarchar(64) NULL,
    Quantity decimal(18,4) NOT NULL,
    UM nvarchar(10) NULL,
    Description nvarchar(300) NULL
)
GO
-- WMS/1 bez DefId (typ z TypDokumentu= schematu), WMS/2 jako PZ (307) z towarem spoza kartoteki.
INSERT INTO dbo.WmsDokumenty (Id, NumberString, DefId, Direction, Date, Description) VALUES
    (1, 'WMS/1/2026', 0, 1, '2026-12-09', 'Wydanie z magazynu WMS'),
    (2, 'WMS/2/2026', 307, 0, '2026-12-09', 'Przyjęcie dostawy')
GO
INSERT INTO dbo.WmsPozycje (DocumentId, ItemCode, Barcode, Quantity, UM, Description) VALUES
    (1, 'TWR-001', '5901234123457', 2, 'szt', 'Kubek ceramiczny 300 ml'),
    (1, '', '5901234123471', 1, 'szt', 'Bluza z kapturem XL'),
    (2, 'TWR-002', '5901234123464', 10, 'szt', 'Koszulka bawełniana'),
    (2, 'TWR-999', '', 5, 'szt', 'Czapka zimowa')
GO

-- ================================================================ schematy (Isc_Id 1..21)
-- Isc_Rodzaj = RodzajSchematu: Dokumenty 1, Towary 2, Kontrahenci 3, WMS 22. Isc_Kierunek = KierunekSchematu: Import 0, Eksport 1.
-- Isc_Typ = TypSchematu: Easyship 3, Baselinker 4, Apilo 5.
-- 1 Dokumenty/Import/Baselinker
INSERT INTO dbo.ImportSchematExt (Isc_Name, Isc_Rodzaj, Isc_Kierunek, Isc_Typ, Isc_Parm1) VALUES ('BL: test połączenia', 1, 0, 4, 'Konto=BL;Zadanie=PING')
GO
-- 2 Dokumenty/Import/Baselinker
INSERT INTO dbo.ImportSchematExt (Isc_Name, Isc_Rodzaj, Isc_Kierunek, Isc_Typ, Isc_Parm1) VALUES ('BL: słowniki', 1, 0, 4, 'Konto=BL;Zadanie=SLOWNIKI')
GO
-- 3 Dokumenty/Import/Baselinker
INSERT INTO dbo.ImportSchematExt (Isc_Name, Isc_Rodzaj, Isc_Kierunek, Isc_Typ, Isc_Parm1) VALUES ('BL: dziennik zdarzeń', 1, 0, 4, 'Konto=BL;Zadanie=ZDARZENIA;Limit=1000')
GO
-- 4 Dokumenty/Import/Baselinker
INSERT INTO dbo.ImportSchematExt (Isc_Name, Isc_Rodzaj, Isc_Kierunek, Isc_Typ, Isc_Parm1, Isc_Parm2) VALUES ('BL: zamówienia do RO', 1, 0, 4,
    'Konto=BL;Zadanie=ZAMOWIENIA;StatusyImport=12;StatusOk=13;StatusBlad=16', 'TypDokumentu=308;DniWstecz=30;Limit=50;MaxProb=5;Magazyn=MAG1')
GO
-- 5 Dokumenty/Import/Baselinker
INSERT INTO dbo.ImportSchematExt (Isc_Name, Isc_Rodzaj, Isc_Kierunek, Isc_Typ, Isc_Parm1) VALUES ('BL: anulowania', 1, 0, 4, 'Konto=BL;Zadanie=ANULOWANIA;StatusyAnulowane=15')
GO
-- 6 Dokumenty/Import/Baselinker
INSERT INTO dbo.ImportSchematExt (Isc_Name, Isc_Rodzaj, Isc_Kierunek, Isc_Typ, Isc_Parm1) VALUES ('BL: przesyłki do ERP', 1, 0, 4, 'Konto=BL;Zadanie=PRZESYLKI;ListDoERP=1')
GO
-- 7 Dokumenty/Eksport/Baselinker
INSERT INTO dbo.ImportSchematExt (Isc_Name, Isc_Rodzaj, Isc_Kierunek, Isc_Typ, Isc_Parm1) VALUES ('BL: numery listów', 1, 1, 4, 'Konto=BL;Zadanie=STATUSY_LISTY;StatusList=14')
GO
-- 8 Dokumenty/Eksport/Baselinker
INSERT INTO dbo.ImportSchematExt (Isc_Name, Isc_Rodzaj, Isc_Kierunek, Isc_Typ, Isc_Parm1) VALUES ('BL: faktury', 1, 1, 4, 'Konto=BL;Zadanie=FAKTURY;Faktura=PDF')
GO
-- 9 Towary/Import/Baselinker
INSERT INTO dbo.ImportSchematExt (Isc_Name, Isc_Rodzaj, Isc_Kierunek, Isc_Typ, Isc_Parm1) VALUES ('BL: katalog towarów', 2, 0, 4, 'Konto=BL;Zadanie=TOWARY;InventoryId=1')
GO
-- 10 Towary/Eksport/Baselinker
INSERT INTO dbo.ImportSchematExt (Isc_Name, Isc_Rodzaj, Isc_Kierunek, Isc_Typ, Isc_Parm1) VALUES ('BL: stany', 2, 1, 4,
    'Konto=BL;Zadanie=STANY;InventoryId=1;Magazyny=MAG1+MAG2;MagazynBL=bl_1;Stan=DOSTEPNY;TrybTestowy=NIE')
GO
-- 11 Towary/Eksport/Baselinker
INSERT INTO dbo.ImportSchematExt (Isc_Name, Isc_Rodzaj, Isc_Kierunek, Isc_Typ, Isc_Parm1) VALUES ('BL: ceny', 2, 1, 4,
    'Konto=BL;Zadanie=CENY;InventoryId=1;GrupyCen=1:105;TrybTestowy=NIE')
GO
-- 12 Dokumenty/Import/Apilo
INSERT INTO dbo.ImportSchematExt (Isc_Name, Isc_Rodzaj, Isc_Kierunek, Isc_Typ, Isc_Parm1) VALUES ('Apilo: test połączenia', 1, 0, 5, 'Konto=APILO;Zadanie=PING')
GO
-- 13 Dokumenty/Import/Apilo
INSERT INTO dbo.ImportSchematExt (Isc_Name, Isc_Rodzaj, Isc_Kierunek, Isc_Typ, Isc_Parm1) VALUES ('Apilo: słowniki', 1, 0, 5, 'Konto=APILO;Zadanie=SLOWNIKI')
GO
-- 14 Dokumenty/Import/Apilo
INSERT INTO dbo.ImportSchematExt (Isc_Name, Isc_Rodzaj, Isc_Kierunek, Isc_Typ, Isc_Parm1, Isc_Parm2) VALUES ('Apilo: zamówienia do RO', 1, 0, 5,
    'Konto=APILO;Zadanie=ZAMOWIENIA;StatusyImport=1;StatusOk=4;StatusBlad=9', 'TypDokumentu=308;DniWstecz=30;PlatnosciPobranie=2;Magazyn=MAG1')
GO
-- 15 Dokumenty/Eksport/Apilo
INSERT INTO dbo.ImportSchematExt (Isc_Name, Isc_Rodzaj, Isc_Kierunek, Isc_Typ, Isc_Parm1) VALUES ('Apilo: numery listów', 1, 1, 5, 'Konto=APILO;Zadanie=STATUSY_LISTY;Przewoznik=12;StatusList=7')
GO
-- 16 Dokumenty/Eksport/Apilo
INSERT INTO dbo.ImportSchematExt (Isc_Name, Isc_Rodzaj, Isc_Kierunek, Isc_Typ, Isc_Parm1) VALUES ('Apilo: faktury', 1, 1, 5, 'Konto=APILO;Zadanie=FAKTURY')
GO
-- 17 Dokumenty/Import/Apilo
INSERT INTO dbo.ImportSchematExt (Isc_Name, Isc_Rodzaj, Isc_Kierunek, Isc_Typ, Isc_Parm1) VALUES ('Apilo: przesyłki do ERP', 1, 0, 5, 'Konto=APILO;Zadanie=PRZESYLKI;ListDoERP=1')
GO
-- 18 Dokumenty/Eksport/Easyship: RO zatwierdzone i jeszcze nieeksportowane (do 5 prób); Isc_Eksport oznacza dokument wysłany.
INSERT INTO dbo.ImportSchematExt (Isc_Name, Isc_Rodzaj, Isc_Kierunek, Isc_Typ, Isc_Parm1, Isc_ImpNagQuery, Isc_ImpElemQuery, Isc_Eksport) VALUES
    ('Easyship: eksport RO', 1, 1, 3, 'Konto=EASYSHIP;Kurier=DPD',
     'SELECT v.* FROM dbo.EasyshipDokumentyView v WHERE v.TrN_TypDokumentu = 308 AND v.TrN_Bufor = 0 AND v.TrN_Anulowany = 0 AND v.TrN_TS_Export IS NULL AND NOT EXISTS (SELECT 1 FROM dbo.EasyshipZamowienia z WHERE z.Esz_TrNId = v.TrN_TrNID AND z.Esz_LiczbaProb >= 5)',
     'SELECT e.TrE_TrEID AS ErpId, e.TrE_Lp AS Lp, t.Twr_Kod AS OptimaKod, e.TrE_TwrKod AS Code, t.Twr_EAN AS EAN, e.TrE_TwrNazwa AS Name, e.TrE_Ilosc AS InvoiceQuantity, e.TrE_Jm AS UnitOfMeasure FROM CDN.TraElem e JOIN CDN.Towary t ON t.Twr_TwrId = e.TrE_TwrId AND t.Twr_Typ = 1',
     'UPDATE CDN.TraNag SET TrN_TS_Export = CASE WHEN @ErrStatus = 0 THEN GETDATE() ELSE TrN_TS_Export END WHERE TrN_TrNID = @Id')
GO
-- 19 Dokumenty/Import/Easyship: dokumenty wysłane (Esz_Stan 2 Wyslane, 4 Zrealizowane, 5 Zakonczone) -> WZ z realizacji.
INSERT INTO dbo.ImportSchematExt (Isc_Name, Isc_Rodzaj, Isc_Kierunek, Isc_Typ, Isc_Parm1, Isc_ImpNagQuery) VALUES
    ('Easyship: realizacje do WZ', 1, 0, 3, 'Konto=EASYSHIP;TypDokumentu=306',
     'SELECT n.TrN_TrNID, n.TrN_NumerPelny, n.TrN_DataDok, n.TrN_DataOpe FROM CDN.TraNag n JOIN dbo.EasyshipZamowienia z ON z.Esz_TrNId = n.TrN_TrNID WHERE z.Esz_Stan IN (2, 4, 5)')
GO
-- 20 WMS/Import: dokumenty WMS bez dokumentu ERP -> dokument Optimy (DefId albo TypDokumentu=).
INSERT INTO dbo.ImportSchematExt (Isc_Name, Isc_Rodzaj, Isc_Kierunek, Isc_Typ, Isc_Parm1, Isc_ImpNagQuery, Isc_ImpElemQuery, Isc_Eksport) VALUES
    ('WMS: dokumenty do ERP', 22, 0, 0, 'TypDokumentu=306',
     'SELECT Id, NumberString, DefId, Direction, Date, Description, ErpId FROM dbo.WmsDokumenty WHERE ISNULL(ErpId, 0) = 0',
     'SELECT Id, DocumentId, ItemCode, Barcode, Quantity, UM, Description FROM dbo.WmsPozycje',
     'UPDATE dbo.WmsDokumenty SET ErpId = @NewId, StateId = 2 WHERE Id = @Id')
GO
-- 21 Kontrahenci/Import: rodzaj, którego ten ERP nie obsługuje.
INSERT INTO dbo.ImportSchematExt (Isc_Name, Isc_Rodzaj, Isc_Kierunek, Isc_Typ) VALUES ('Kontrahenci: import', 3, 0, 0)
GO
