-- The Pragma 3.2 tables that the program reads and writes (stand-in for the Pragma Access database, in SQLite).
CREATE TABLE IEVP_Invoice (
  IEVP_InvoiceID INTEGER PRIMARY KEY, ID TEXT, UUID TEXT, IssueDate DATETIME, InvoiceTypeCode TEXT,
  PaymentDueDate DATETIME, PrepaidPaymentReceivedDate DATETIME, DocumentCurrencyCode TEXT,
  ContractDocumentReferenceID TEXT, ContractDocumentReferenceUUID TEXT, ContractDocumentReferenceDTCode TEXT,
  AdditionalDocumentReferenceID TEXT, AdditionalDocumentReferenceDTCode TEXT,
  AccountingSupplierID TEXT, AccountingSupplierName TEXT, AccountingSupplierAddressLine TEXT,
  AccountingSupplierAdrStreet TEXT, AccountingSupplierAdrPostCode TEXT, AccountingSupplierAdrCity TEXT,
  AccountingSupplierAdrCountryCode TEXT, AccountingSupplierCompanyID TEXT, AccountingSupplierTaxScheme TEXT,
  AccountingSupplierFinancialAccountID TEXT, AccountingSupplierFinancialInstitutionBranchID TEXT,
  AccountingSupplierFinancialInstitutionBranchName TEXT,
  AccountingCustomerID TEXT, AccountingCustomerName TEXT, AccountingCustomerAddressLine TEXT,
  AccountingCustomerAdrStreet TEXT, AccountingCustomerAdrPostCode TEXT, AccountingCustomerAdrCity TEXT,
  AccountingCustomerAdrCountryCode TEXT, AccountingCustomerCompanyID TEXT, AccountingCustomerTaxScheme TEXT,
  TaxExclusiveAmount REAL, PayableAmount REAL, TaxAmount REAL, Note TEXT,
  SignatureID TEXT, SignaturePartyIdentificationID TEXT, SignatureName TEXT,
  PayeeID TEXT, PayeeName TEXT, PayeeAddressLine TEXT, PayeeCompanyID TEXT, PayeeTaxScheme TEXT,
  ContractDocumentReference2ID TEXT, ContractDocumentReference2DTCode TEXT, ContractDocumentReference2DType TEXT,
  AccountingCostCode TEXT, PayerCode TEXT, CustomerContactName TEXT, CustomerContactPhone TEXT, CustomerContactEmail TEXT,
  LineExtensionAmount REAL, TaxInclusiveAmount REAL, ChargeTotalAmount REAL, AllowanceTotalAmount REAL,
  PayableRoundingAmount REAL, CreditNote TEXT, ActualDeliveryDate DATETIME, DeliveryID TEXT, DeliveryAdrStreet TEXT,
  DeliveryAdrPostCode TEXT, DeliveryAdrCity TEXT, DeliveryAdrCountrySubentity TEXT, DeliveryAdrCountryCode TEXT,
  DeliverToName TEXT, OrigDocID INTEGER, OrigDocType TEXT, StatusID INTEGER, InvoiceUID TEXT, ErrorMessage TEXT
);

CREATE TABLE IEVP_InvoiceLine (
  IEVP_InvoiceLineID INTEGER PRIMARY KEY, IEVP_InvoiceID INTEGER, ItemDescription TEXT, UnitCode TEXT,
  InvoicedQuantity REAL, LineExtensionAmount REAL, PriceAmount REAL, TaxAmount REAL, TaxCategoryID TEXT,
  TaxCategoryPercent REAL, TaxCategoryTaxTypeCode TEXT, ItemName TEXT, ItemDetailDescription TEXT, SeqNo INTEGER,
  Note TEXT, ItemOriginCountryCode TEXT, UnitCodeFromList TEXT
);

CREATE TABLE IEVP_InvoiceTax (
  IEVP_InvoiceTaxID INTEGER PRIMARY KEY, IEVP_InvoiceID INTEGER, TaxAmount REAL, TaxCategoryID TEXT,
  TaxCategoryPercent REAL, TaxCategoryTaxTypeCode TEXT, TaxableAmount REAL, TaxExemptionReason TEXT
);

CREATE TABLE IEVP_InvoiceAllowanceCharge (
  IEVP_InvoiceAllowanceChargeID INTEGER PRIMARY KEY, IEVP_InvoiceID INTEGER, AllowanceChargeReason TEXT,
  AllowanceChargeReasonCode TEXT, Amount REAL, BaseAmount REAL, ChargeIndicator TEXT, MultiplierFactorNumeric REAL,
  TaxCategoryPercent REAL
);

CREATE TABLE IEVP_InvoiceLineAllowanceCharge (
  IEVP_InvoiceLineAllowanceChargeID INTEGER PRIMARY KEY, IEVP_InvoiceLineID INTEGER, BaseAmount REAL, ID TEXT,
  ChargeIndicator TEXT, MultiplierFactorNumeric REAL, Amount REAL, AllowanceChargeReasonCode TEXT,
  AllowanceChargeReason TEXT, TaxCategoryPercent REAL
);

CREATE TABLE IEVP_Par (IEVP_ParID INTEGER PRIMARY KEY, LastStatesChangesOn DATETIME);

CREATE TABLE VPirkimai (
  IDokID INTEGER PRIMARY KEY, InvoiceUID TEXT, BusenosKomentaras TEXT, BusenosSistema TEXT, BusenosData DATETIME,
  Par1 TEXT, BusenaID INTEGER, Busena TEXT
);
