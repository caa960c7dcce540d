-- Stand-in schema of the XD point-of-sale database (the host of the add-on), written from the
-- add-on's calls and SQL; not the real schema. XDPeople.Data.Db.InitializeDatabase runs it on every
-- start: it only creates what is missing and seeds what a fresh XD needs to work.
-- The add-on creates its own UX_SD_* tables (SQLUtility.CreateUXSDTables).

CREATE TABLE IF NOT EXISTS items (
    KeyId VARCHAR(25) NOT NULL PRIMARY KEY,
    Id INT NOT NULL AUTO_INCREMENT UNIQUE,
    Description VARCHAR(200) NULL,
    GroupId INT NOT NULL DEFAULT 0,
    UnitId INT NOT NULL DEFAULT 0,
    TaxGroupId INT NOT NULL DEFAULT 0,
    ItemType INT NOT NULL DEFAULT 0,
    BarCode VARCHAR(50) NULL,
    SupplierId INT NOT NULL DEFAULT 0,
    RetailPrice DECIMAL(18,4) NOT NULL DEFAULT 0,
    Inactive TINYINT(1) NOT NULL DEFAULT 0,
    CreateDate DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
    SyncStamp DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS item_attribute_values (
    Id INT NOT NULL PRIMARY KEY,
    ItemKeyId VARCHAR(25) NOT NULL,
    AttributeName VARCHAR(50) NOT NULL,
    Value VARCHAR(100) NOT NULL,
    KEY (ItemKeyId)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS ItemStock (
    ItemKeyId VARCHAR(25) NOT NULL,
    WarehouseId INT NOT NULL,
    Quantity DECIMAL(18,4) NOT NULL DEFAULT 0,
    LastEntrance DATETIME NULL,
    LastExit DATETIME NULL,
    PRIMARY KEY (ItemKeyId, WarehouseId)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS item_groups (
    Id INT NOT NULL PRIMARY KEY,
    Description VARCHAR(100) NULL,
    SyncStamp DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS item_units (
    Id INT NOT NULL PRIMARY KEY,
    Description VARCHAR(100) NULL,
    Symbol VARCHAR(10) NULL
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS tax_groups (
    TaxId INT NOT NULL PRIMARY KEY,
    Description VARCHAR(100) NULL
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS taxes (
    Id INT NOT NULL PRIMARY KEY,
    Description VARCHAR(100) NULL,
    Tax DECIMAL(9,4) NOT NULL DEFAULT 0,
    TaxGroupId INT NOT NULL DEFAULT 0,
    RegionId INT NOT NULL DEFAULT 0
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS tax_regions (
    Id INT NOT NULL PRIMARY KEY,
    Description VARCHAR(100) NULL
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS tax_countries (
    KeyId VARCHAR(3) NOT NULL PRIMARY KEY,
    Id INT NOT NULL AUTO_INCREMENT UNIQUE,
    Name VARCHAR(100) NULL
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS currencies (
    KeyId VARCHAR(3) NOT NULL PRIMARY KEY,
    Description VARCHAR(100) NULL,
    Symbol VARCHAR(5) NULL
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS payment_modes (
    Id INT NOT NULL PRIMARY KEY,
    Description VARCHAR(100) NULL
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS payment_types (
    Id INT NOT NULL PRIMARY KEY,
    Description VARCHAR(100) NULL,
    PaymentMechanism VARCHAR(5) NOT NULL
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS users (
    Id INT NOT NULL PRIMARY KEY,
    Name VARCHAR(100) NOT NULL,
    Email VARCHAR(200) NULL,
    PasswordHash CHAR(64) NULL,
    Inactive TINYINT(1) NOT NULL DEFAULT 0
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS warehouses (
    Id INT NOT NULL PRIMARY KEY,
    Description VARCHAR(100) NULL
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS xconfig (
    Id INT NOT NULL PRIMARY KEY,
    RegionId INT NOT NULL
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS entities (
    KeyId VARCHAR(25) NOT NULL PRIMARY KEY,
    Guid CHAR(36) NULL,
    Name VARCHAR(200) NULL,
    TaxNumber VARCHAR(30) NULL,
    Email VARCHAR(200) NULL,
    Address VARCHAR(200) NULL,
    AddressLine2 VARCHAR(200) NULL,
    City VARCHAR(100) NULL,
    PostalCode VARCHAR(20) NULL,
    Country VARCHAR(3) NULL,
    Phone VARCHAR(30) NULL,
    Mobile VARCHAR(30) NULL,
    IsCustomer TINYINT(1) NOT NULL DEFAULT 0,
    IsSuplier TINYINT(1) NOT NULL DEFAULT 0,
    RegionId INT NOT NULL DEFAULT 0,
    PaymentModeId INT NOT NULL DEFAULT 0,
    EmployeeId INT NOT NULL DEFAULT 0,
    PriceLine INT NOT NULL DEFAULT 0,
    Inactive TINYINT(1) NOT NULL DEFAULT 0,
    SyncStamp DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

-- DocumentType: 1 sale, 2 purchase, 3 stock. StockEffect: -1 out, 1 in, 0 none.
CREATE TABLE IF NOT EXISTS document_types (
    Id INT NOT NULL PRIMARY KEY,
    KeyId VARCHAR(5) NOT NULL UNIQUE,
    Description VARCHAR(100) NULL,
    DocumentType INT NOT NULL,
    Instances INT NOT NULL DEFAULT 1,
    StockEffect INT NOT NULL DEFAULT 0
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS document_series (
    Id INT NOT NULL PRIMARY KEY,
    Description VARCHAR(100) NULL
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS documents (
    Guid CHAR(36) NOT NULL PRIMARY KEY,
    TypeId INT NOT NULL,
    SeriesId INT NOT NULL,
    Number INT NOT NULL,
    CreateDate DATETIME NOT NULL,
    EntityKeyId VARCHAR(25) NULL,
    EntityName VARCHAR(200) NULL,
    CurrencyKeyId VARCHAR(3) NULL,
    PaymentModeId INT NOT NULL DEFAULT 0,
    PaymentTypeId INT NOT NULL DEFAULT 0,
    SalesmanId INT NOT NULL DEFAULT 0,
    RegionId INT NOT NULL DEFAULT 0,
    AddressLine1 VARCHAR(200) NULL,
    AddressLine2 VARCHAR(200) NULL,
    City VARCHAR(100) NULL,
    PostalCode VARCHAR(20) NULL,
    Country VARCHAR(3) NULL,
    ExtraDocReference VARCHAR(100) NULL,
    NetTotal DECIMAL(18,2) NOT NULL DEFAULT 0,
    TaxTotal DECIMAL(18,2) NOT NULL DEFAULT 0,
    Total DECIMAL(18,2) NOT NULL DEFAULT 0,
    IsVoid TINYINT(1) NOT NULL DEFAULT 0,
    SyncStamp DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP,
    UNIQUE KEY (TypeId, SeriesId, Number),
    KEY (ExtraDocReference)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS document_lines (
    Guid CHAR(36) NOT NULL PRIMARY KEY,
    DocumentGuid CHAR(36) NOT NULL,
    LineNumber INT NOT NULL,
    ItemKeyId VARCHAR(25) NULL,
    Description VARCHAR(200) NULL,
    Quantity DECIMAL(18,4) NOT NULL DEFAULT 0,
    UnitPrice DECIMAL(18,4) NOT NULL DEFAULT 0,
    DiscountPercent DECIMAL(9,4) NOT NULL DEFAULT 0,
    TaxId INT NOT NULL DEFAULT 0,
    TaxRate DECIMAL(9,4) NOT NULL DEFAULT 0,
    IsTaxIncluded TINYINT(1) NOT NULL DEFAULT 0,
    OriginWarehouse INT NOT NULL DEFAULT 0,
    NetTotal DECIMAL(18,2) NOT NULL DEFAULT 0,
    TaxTotal DECIMAL(18,2) NOT NULL DEFAULT 0,
    KEY (DocumentGuid)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

-- LayoutType 1: document. ContentType 0: report, 1: ZPL label.
CREATE TABLE IF NOT EXISTS layouts (
    Guid CHAR(36) NOT NULL PRIMARY KEY,
    Name VARCHAR(100) NOT NULL,
    Path VARCHAR(200) NULL,
    LayoutType INT NOT NULL,
    ContentType INT NOT NULL DEFAULT 0,
    IsDefault TINYINT(1) NOT NULL DEFAULT 0
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS ProvinceCodes (
    CountryID VARCHAR(3) NOT NULL,
    ProvinceID VARCHAR(10) NOT NULL,
    ProvinceName VARCHAR(100) NULL,
    DtAlt DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
    PRIMARY KEY (CountryID, ProvinceID)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS LocalityCodes (
    LocalityID BIGINT NOT NULL PRIMARY KEY,
    CountryID VARCHAR(3) NOT NULL,
    ProvinceID VARCHAR(10) NULL,
    LocalityName VARCHAR(100) NULL,
    DtAlt DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

-- First rows of a fresh XD. The admin employee's password is "admin" (SHA-256 hex).
INSERT IGNORE INTO users (Id, Name, PasswordHash) VALUES (1, 'admin', SHA2('admin', 256));
INSERT IGNORE INTO currencies (KeyId, Description, Symbol) VALUES ('EUR', 'Euro', '€');
INSERT IGNORE INTO payment_types (Id, Description, PaymentMechanism) VALUES (1, 'Outros', 'ou');
INSERT IGNORE INTO payment_modes (Id, Description) VALUES (1, 'Pronto pagamento');
INSERT IGNORE INTO tax_regions (Id, Description) VALUES (1, 'Continente');
INSERT IGNORE INTO xconfig (Id, RegionId) VALUES (1, 1);
INSERT IGNORE INTO tax_countries (KeyId, Name) VALUES ('PT', 'Portugal');
INSERT IGNORE INTO tax_groups (TaxId, Description) VALUES (1, 'Normal'), (2, 'Intermédia'), (3, 'Reduzida'), (4, 'Isento');
INSERT IGNORE INTO taxes (Id, Description, Tax, TaxGroupId, RegionId) VALUES (1, 'Normal', 23, 1, 1), (2, 'Intermédia', 13, 2, 1), (3, 'Reduzida', 6, 3, 1), (4, 'Isento', 0, 4, 1);
INSERT IGNORE INTO item_units (Id, Description, Symbol) VALUES (1, 'Unidade', 'UN');
INSERT IGNORE INTO item_groups (Id, Description) VALUES (1, 'Geral');
INSERT IGNORE INTO warehouses (Id, Description) VALUES (1, 'Armazém 1');
INSERT IGNORE INTO document_types (Id, KeyId, Description, DocumentType, Instances, StockEffect) VALUES
    (1, 'FT', 'Fatura', 1, 1, -1),
    (2, 'VFA', 'Fatura de fornecedor', 2, 1, 1),
    (3, 'ES', 'Entrada de stock', 3, 1, 1);
INSERT IGNORE INTO document_series (Id, Description) VALUES (1, 'Série 1');
INSERT IGNORE INTO layouts (Guid, Name, Path, LayoutType, ContentType, IsDefault) VALUES ('5b0f8f3e-6a58-4c1d-9d3e-2f4a9b1c7d10', 'Documento A4', 'SalesDocument', 1, 0, 1);
