-- Sample Pragma data: the parameters row and two purchase invoices with their VPirkimai rows (IDokID = OrigDocID).
INSERT INTO IEVP_Par (IEVP_ParID, LastStatesChangesOn) VALUES (1, NULL);

-- Invoice 1, full: line 1 10 x 12.00 less 10% = 108.00 at 21%, line 2 2 x 25.00 = 50.00 at 0%, invoice allowance 8.00 at 21%.
INSERT INTO IEVP_Invoice (IEVP_InvoiceID, ID, IssueDate, PaymentDueDate, DocumentCurrencyCode, ContractDocumentReferenceID,
  AccountingSupplierID, AccountingSupplierName, AccountingSupplierAdrStreet, AccountingSupplierAdrPostCode, AccountingSupplierAdrCity,
  AccountingSupplierAdrCountryCode, AccountingSupplierCompanyID, AccountingSupplierFinancialAccountID,
  AccountingCustomerID, AccountingCustomerName, AccountingCustomerAdrStreet, AccountingCustomerAdrPostCode, AccountingCustomerAdrCity,
  AccountingCustomerAdrCountryCode, AccountingCustomerCompanyID, PayerCode, CustomerContactName, CustomerContactPhone, CustomerContactEmail,
  PayeeID, PayeeName, ActualDeliveryDate, DeliveryAdrStreet, DeliveryAdrPostCode, DeliveryAdrCity, DeliveryAdrCountryCode, DeliverToName,
  [Note], LineExtensionAmount, AllowanceTotalAmount, TaxExclusiveAmount, TaxAmount, TaxInclusiveAmount, PayableAmount,
  OrigDocID, OrigDocType, StatusID)
VALUES (1, 'PRK-0001', '2026-11-30', '2026-12-30', 'EUR', 'S-2026/15',
  '300000001', 'UAB Tiekėjas', 'Gedimino pr. 1', 'LT-01103', 'Vilnius', 'LT', 'LT100000000011', 'LT127300010000000001',
  '188600000', 'Biudžetinė įstaiga', 'Laisvės al. 10', 'LT-44001', 'Kaunas', 'LT', 'LT886000000017', '1886', 'Jonas Jonaitis', '+37060000000', 'jonas@example.lt',
  '300000002', 'UAB Gavėjas', '2026-11-28', 'Pramonės g. 5', 'LT-51327', 'Kaunas', 'LT', 'Sandėlis',
  'Prekės pagal sutartį', 158.00, 8.00, 150.00, 21.00, 171.00, 171.00,
  101, 'PIR', 1);

INSERT INTO IEVP_InvoiceLine (IEVP_InvoiceLineID, IEVP_InvoiceID, SeqNo, ItemName, ItemDetailDescription, UnitCode, UnitCodeFromList,
  InvoicedQuantity, PriceAmount, LineExtensionAmount, TaxAmount, TaxCategoryID, TaxCategoryPercent, ItemOriginCountryCode, Note)
VALUES (11, 1, 1, 'Popierius A4', 'Biuro popierius, 500 lapų', 'pak', 'h87', 10, 12.00, 108.00, 22.68, 'S', 21, 'LT', 'Su nuolaida'),
       (12, 1, 2, 'Knyga', 'Mokomoji knyga', 'vnt', 'h87', 2, 25.00, 50.00, 0, 'Z', 0, NULL, NULL);

INSERT INTO IEVP_InvoiceLineAllowanceCharge (IEVP_InvoiceLineAllowanceChargeID, IEVP_InvoiceLineID, ID, ChargeIndicator,
  AllowanceChargeReasonCode, AllowanceChargeReason, MultiplierFactorNumeric, Amount, BaseAmount, TaxCategoryPercent)
VALUES (111, 11, '1', 'False', '95', 'Nuolaida', 10, 12.00, 120.00, 21);

INSERT INTO IEVP_InvoiceAllowanceCharge (IEVP_InvoiceAllowanceChargeID, IEVP_InvoiceID, ChargeIndicator, AllowanceChargeReasonCode,
  AllowanceChargeReason, Amount, TaxCategoryPercent)
VALUES (21, 1, 'False', '95', 'Nuolaida už kiekį', 8.00, 21);

INSERT INTO IEVP_InvoiceTax (IEVP_InvoiceTaxID, IEVP_InvoiceID, TaxableAmount, TaxAmount, TaxCategoryID, TaxCategoryPercent, TaxExemptionReason)
VALUES (31, 1, 100.00, 21.00, 'S', 21, NULL),
       (32, 1, 50.00, 0, 'Z', 0, 'Knygos');

-- Invoice 2, plain: one line 1 x 200.00 at 21%, supplier without a VAT code.
INSERT INTO IEVP_Invoice (IEVP_InvoiceID, ID, IssueDate, PaymentDueDate, DocumentCurrencyCode, AccountingSupplierID, AccountingSupplierName,
  AccountingSupplierAdrCountryCode, AccountingSupplierCompanyID, AccountingSupplierFinancialAccountID, AccountingCustomerID,
  AccountingCustomerName, AccountingCustomerAdrCountryCode, LineExtensionAmount, TaxExclusiveAmount, TaxAmount, TaxInclusiveAmount,
  PayableAmount, OrigDocID, OrigDocType, StatusID)
VALUES (2, 'PRK-0002', '2026-12-01', '2026-12-31', 'EUR', '300000003', 'MB Paslaugos', 'LT', 'ND', 'LT127300010000000002', '188600000',
  'Biudžetinė įstaiga', 'LT', 200.00, 200.00, 42.00, 242.00, 242.00, 102, 'PIR', 1);

INSERT INTO IEVP_InvoiceLine (IEVP_InvoiceLineID, IEVP_InvoiceID, SeqNo, ItemName, UnitCode, UnitCodeFromList, InvoicedQuantity,
  PriceAmount, LineExtensionAmount, TaxAmount, TaxCategoryID, TaxCategoryPercent)
VALUES (21, 2, 1, 'Konsultacijos', 'val', 'hur', 1, 200.00, 200.00, 42.00, 'S', 21);

INSERT INTO IEVP_InvoiceTax (IEVP_InvoiceTaxID, IEVP_InvoiceID, TaxableAmount, TaxAmount, TaxCategoryID, TaxCategoryPercent)
VALUES (41, 2, 200.00, 42.00, 'S', 21);

INSERT INTO VPirkimai (IDokID) VALUES (101), (102);
