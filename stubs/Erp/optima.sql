-- Zastępczy skrypt bazy ERP (stand-in for Comarch Optima): tabele Optimy, których używa kod integracji,
-- jego widoki i zapytania schematów - tylko potrzebne kolumny. Ładowany przed sql/integracje-wspolne.sql.
CREATE SCHEMA CDN
GO

-- Dokumenty handlowe. TrN_TypDokumentu: 302 FS, 305 PA, 306 WZ, 307 PZ, 308 RO ...
CREATE TABLE CDN.TraNag (
    TrN_TrNID int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    TrN_TypDokumentu int NOT NULL,
    TrN_NumerPelny nvarchar(30) NOT NULL,
    TrN_NumerObcy nvarchar(50) NULL,
    TrN_Numer int NOT NULL,
    TrN_Rok int NOT NULL,
    TrN_Miesiac int NOT NULL,
    TrN_DataDok datetime NOT NULL,
    TrN_DataOpe datetime NOT NULL,
    TrN_DataWys datetime NULL,
    TrN_Opis nvarchar(1000) NULL,
    TrN_PodKod nvarchar(50) NULL,
    TrN_PodNazwa nvarchar(200) NULL,
    TrN_PodNipKraj nvarchar(5) NULL,
    TrN_PodNipE nvarchar(20) NULL,
    TrN_OdbNazwa nvarchar(200) NULL,
    TrN_OdbUlica nvarchar(200) NULL,
    TrN_OdbMiasto nvarchar(100) NULL,
    TrN_OdbKodPocztowy nvarchar(20) NULL,
    TrN_OdbKraj nvarchar(5) NULL,
    TrN_OdbTelefon nvarchar(50) NULL,
    TrN_OdbEmail nvarchar(150) NULL,
    TrN_FPlId int NULL,
    TrN_Waluta nvarchar(5) NOT NULL DEFAULT 'PLN',
    TrN_MagId int NULL,
    TrN_RazemNetto decimal(18,2) NOT NULL DEFAULT 0,
    TrN_RazemBrutto decimal(18,2) NOT NULL DEFAULT 0,
    TrN_Bufor tinyint NOT NULL DEFAULT 0,
    TrN_Anulowany tinyint NOT NULL DEFAULT 0,
    TrN_TS_Export datetime NULL,
    TrN_NrListu nvarchar(100) NULL,
    TrN_Kurier nvarchar(100) NULL
)
GO

-- Pozycje dokumentów; TrE_TwrId NULL = usługa bez kartoteki (np. transport).
CREATE TABLE CDN.TraElem (
    TrE_TrEID int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    TrE_TrNId int NOT NULL,
    TrE_Lp int NOT NULL,
    TrE_TwrId int NULL,
    TrE_TwrKod nvarchar(50) NULL,
    TrE_TwrNazwa nvarchar(300) NULL,
    TrE_Ilosc decimal(18,4) NOT NULL,
    TrE_Jm nvarchar(10) NULL,
    TrE_Cena decimal(18,4) NOT NULL DEFAULT 0,
    TrE_CenaBrutto decimal(18,4) NOT NULL DEFAULT 0,
    TrE_Stawka decimal(5,2) NOT NULL DEFAULT 23,
    TrE_WartoscNetto decimal(18,2) NOT NULL DEFAULT 0,
    TrE_WartoscBrutto decimal(18,2) NOT NULL DEFAULT 0
)
GO

CREATE INDEX IX_TraElem_TrNId ON CDN.TraElem (TrE_TrNId)
GO

-- Kartoteki; Twr_Typ: 1 towar, 0 usługa.
CREATE TABLE CDN.Towary (
    Twr_TwrId int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    Twr_Kod nvarchar(50) NOT NULL UNIQUE,
    Twr_Nazwa nvarchar(300) NOT NULL,
    Twr_EAN nvarchar(64) NULL,
    Twr_JM nvarchar(10) NOT NULL DEFAULT 'szt',
    Twr_Stawka decimal(5,2) NOT NULL DEFAULT 23,
    Twr_Typ tinyint NOT NULL DEFAULT 1
)
GO

-- Cenniki: TwC_TwCNumer = numer ceny; TwC_Typ 1 = cena netto, 2 = cena brutto.
CREATE TABLE CDN.TwrCeny (
    TwC_TwCID int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    TwC_TwrID int NOT NULL,
    TwC_TwCNumer int NOT NULL,
    TwC_Wartosc decimal(18,4) NOT NULL,
    TwC_Typ tinyint NOT NULL DEFAULT 1,
    CONSTRAINT UQ_TwrCeny UNIQUE (TwC_TwrID, TwC_TwCNumer)
)
GO

CREATE TABLE CDN.Magazyny (
    Mag_MagId int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    Mag_Symbol nvarchar(20) NOT NULL UNIQUE,
    Mag_Nazwa nvarchar(100) NULL
)
GO

-- Stan i rezerwacje towaru w magazynie.
CREATE TABLE CDN.TwrIlosci (
    TwI_TwIId int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    TwI_TwrId int NOT NULL,
    TwI_MagId int NOT NULL,
    TwI_Ilosc decimal(18,4) NOT NULL DEFAULT 0,
    TwI_Rezerwacje decimal(18,4) NOT NULL DEFAULT 0,
    CONSTRAINT UQ_TwrIlosci UNIQUE (TwI_TwrId, TwI_MagId)
)
GO

-- Zaznaczenia dokumentów na listach (wydruki, eksport zaznaczonych).
CREATE TABLE CDN.RptZaznaczenia2 (
    RpZ2_GUID nvarchar(50) NOT NULL,
    RPZ2_GIDNumer int NOT NULL,
    CONSTRAINT PK_RptZaznaczenia2 PRIMARY KEY (RpZ2_GUID, RPZ2_GIDNumer)
)
GO
