/*
 * Turns invoice records read through MDBQuery into UBL Invoice-2 XML carrying the Peppol billing
 * customization and profile identifiers, posts each document through HttpClientHelper, and
 * separately fetches invoice state changes back into the data store. PostInvoice splits a
 * semicolon-separated ID list and calls SyncInvoiceData once per ID. SyncInvoiceData reads the
 * header, allowance/charge, tax and line tables, builds the XML as one string with Add, and posts
 * it with the header's InvoiceUID. It reports only through its ref parameters, and PostInvoice
 * turns those into a numeric return code. GetInvoiceStatesChanges keeps a last-checked timestamp,
 * asks for changes since then, stores the newest state per invoice and advances the timestamp only
 * when every store succeeded.
 */
using Pragma32ToSABIS.DataAccess;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.OleDb;
using System.Globalization;
using System.Xml.Schema;

namespace Pragma32ToSABIS
{
    /// <summary>
    /// Holds no per-invoice state between calls, since every value used to build a document is a
    /// local of SyncInvoiceData. One instance can therefore process several IDs in sequence, which
    /// is how PostInvoice uses it.
    /// </summary>
    public class Sync
    {
        private string dbConnectionString;
        
        public Sync(string dbConnectionString)
        {
            this.dbConnectionString = dbConnectionString;
        }

        /// <summary>
        /// Returns 0 when every ID went through without a flagged error. It returns -1 if at least
        /// one invoice reported err, -5 for an empty or non-positive ID, -6 when handling one ID
        /// threw (including a non-numeric ID), and -9 when the outer block throws. Later -5 and -6
        /// results overwrite earlier codes, while -1 is set only over 0. Example: "12;abc;15",
        /// where 15 fails, gives 0, then -6, and the -1 for 15 is skipped because retCode is no
        /// longer above -1, so -6 is returned.
        /// </summary>
        public int PostInvoice(string ievpIDString, string customizationPar)
        {
            int retCode = 0;
            try
            {
                // Splitting happens before the empty check, so a null argument throws here, is a
                // SystemException, and ends in -9. A trailing separator, as in "12;", leaves an
                // empty last entry that long.Parse rejects, giving -6 for that entry.
                string[] ievpIDs = ievpIDString.Split(';');
                
                Console.WriteLine("ID: " + ievpIDString);
                if (customizationPar != "")
                {
                    Console.WriteLine("Par: " + customizationPar);
                }

                // An empty string still splits into one empty entry, so this early return is what
                // gives -5 instead of a parse failure and -6.
                if (ievpIDString == "")
                {
                    retCode = -5;
                    Console.WriteLine("Nenurodytas sąskaitos - faktūros ID");
                    return retCode;
                }
                
                // These are shared across iterations and passed by reference. SyncInvoiceData
                // resets both at its start, so each ID's outcome is read fresh after each call.
                bool? errB = null;
                string errMessageB = "";
                for (int i = 0; i < ievpIDs.Length; i++)
                {
                    try
                    {
                        // A parse failure or overflow throws into the per-ID catch below. The loop
                        // then continues with the next ID instead of aborting the whole batch.
                        long ievp_InvoiceID = long.Parse(ievpIDs[i]); 
                        // Zero and negative IDs are not looked up at all. They are reported like a
                        // missing ID, and the -5 overwrites whatever code earlier IDs produced.
                        if (ievp_InvoiceID > 0)
                        {
                            // SyncInvoiceData sets err to false or true on every path that reaches
                            // its body, so HasValue is expected to be true here. An err of false
                            // with a non-empty message is treated as an informational reply, not a
                            // failure.
                            SyncInvoiceData(ievp_InvoiceID, ref errB, ref errMessageB);
                            if (errB.HasValue && errB.Value)
                            {
                                // This keeps a more specific negative code from an earlier ID (-5
                                // or -6) from being replaced by the general -1.
                                if (retCode > -1)
                                {
                                    retCode = -1;
                                }
                               Console.WriteLine("Gauta klaida: \r\n" + errMessageB);
                            }
                            else if (errMessageB != "")
                            {
                               Console.WriteLine("Gautas atsakymas: " + errMessageB);
                            }
                            if (errMessageB.Length > 500)
                            {
                                errMessageB = errMessageB.Substring(0, 497) + "...";
                            }
                        }
                        else
                        {
                            retCode = -5;
                           Console.WriteLine("Nenurodytas sąskaitos - faktūros ID");
                        }
                    }
                    catch (Exception ex)
                    {
                        // Only the current ID is abandoned. The loop goes on, and the code is
                        // overwritten unconditionally, so the last exception seen decides -6 even
                        // after earlier -1 results.
                        retCode = -6;
                       Console.WriteLine("Err: " + ex.ToString());
                    }

                }
            }
            catch (SystemException ex)
            {
                // Reached for failures outside the per-ID loop, such as a null ID string. The
                // partial result of earlier IDs is discarded in favour of -9.
                retCode = -9;
               Console.WriteLine("Klaida: " + ex.Message);
                return retCode;
            }

            return retCode;
        }

        /// <summary>
        /// Produces exactly text: the loop appends empty strings and both branches append text
        /// alone. tabCount and withoutLastNewLine therefore change nothing, and the report is one
        /// continuous line with no indentation or line breaks.
        /// </summary>
        private string Add(string text, int tabCount = 0, bool withoutLastNewLine = false)
        {
            string retVal = "";
            for (int i = 0; i < tabCount; i++)
            {
                retVal = retVal + "";
            }

            if (!withoutLastNewLine)
            {
                retVal = retVal + text;
            }
            else
            {
                retVal = retVal + text;
            }

            return retVal;
        }

        private void DeleteTmpFiles()
        {

        }

        /// <summary>
        /// Builds and posts one invoice document. err and errMessage are reset to false and empty
        /// once the body starts. They become true with a message when the header row count is not
        /// exactly one, when there are no lines, or when anything throws while reading or building.
        /// A failure of the HTTP post itself is logged and recorded against the invoice but leaves
        /// err false, so the caller does not count it as an error.
        /// </summary>
        public void SyncInvoiceData(long ievp_InvoiceID, ref bool? err, ref string errMessage)
        {
            // Declared outside the try so the value read from the header is still in scope for the
            // post that follows the XML block.
            string invoiceUID = "";
            
            try
            {
                DeleteTmpFiles();

                long ievp_InvoiceLineID = 0;
                string report = "";

                err = false;
                errMessage = "";

                // All four tables are read before any check, so a failing query throws into the
                // outer catch. That catch records the error for this invoice ID and sets err.
                DataTable dtSel = MDBQuery.IEVP_InvoiceSel(ievp_InvoiceID);
                DataTable dtInvoiceAllowanceCharge = MDBQuery.IEVP_InvoiceAllowanceChargeSel(ievp_InvoiceID);
                DataTable dtInvoiceTax = MDBQuery.IEVP_InvoiceTaxSel(ievp_InvoiceID);
                DataTable dtInvoiceLine = MDBQuery.IEVP_InvoiceLineSel(ievp_InvoiceID);
               
                // Exactly one header row is required. Both zero rows and duplicates take the else
                // branch at the bottom, which sets err and returns without posting or recording an
                // import result.
                if (dtSel.Rows.Count == 1)
                {
                    
                    // An invoice without lines is rejected before any XML is built. Like the
                    // header check, this return only sets err and records nothing through
                    // IEVP_InvoiceImportResultsApp.
                    if (dtInvoiceLine.Rows.Count == 0)
                    {
                        err = true;
                        errMessage = "Negauti sąskaitos - faktūros eilučių duomenys";
                        return;
                    }
                    
                    DataRow dr = dtSel.Rows[0];

                    Console.WriteLine("---------------------------------------------------------");

                    // Sent alongside the XML to HttpClientHelper.PostInvoice. It is also the key
                    // that GetInvoiceStatesChanges later receives back from the service.
                    invoiceUID = Helpers.ExtractStringFromDataRow(dr, "InvoiceUID");

						//XML start
						report = report + Add("<?xml version=\"1.0\" encoding=\"UTF-8\"?>");
						report = report + Add("<Invoice xmlns=\"urn:oasis:names:specification:ubl:schema:xsd:Invoice-2\"");
						report = report + Add(" xmlns:cac=\"urn:oasis:names:specification:ubl:schema:xsd:CommonAggregateComponents-2\"", 1);
						report = report + Add(" xmlns:cbc=\"urn:oasis:names:specification:ubl:schema:xsd:CommonBasicComponents-2\">", 1);

						// The customization and profile identifiers are fixed, so every document
						// produced here claims the same specification and process.
						report = report + Add("<cbc:CustomizationID>urn:cen.eu:en16931:2017#compliant#urn:fdc:peppol.eu:2017:poacc:billing:3.0</cbc:CustomizationID>", 1);
						report = report + Add("<cbc:ProfileID>urn:fdc:peppol.eu:2017:poacc:billing:01:1.0</cbc:ProfileID>", 1);

                        // Header values are concatenated into the XML as read, with no conversion
                        // beyond the date and number formatting applied to specific fields.
                        string ID = Helpers.ExtractStringFromDataRow(dr, "ID");
                        report = report + Add("<cbc:ID>" + ID + "</cbc:ID>", 1);

                        DateTime IssueDate = Helpers.ExtractDateFromDataRow(dr, "IssueDate");
                        // Custom date formatting gives the ISO form the XML date type expects. For
                        // example, 2 March of some year renders as that year followed by -03-02.
                        report = report + Add("<cbc:IssueDate>" + IssueDate.ToString("yyyy-MM-dd") + "</cbc:IssueDate>", 1);

						DateTime InvoicePaymentDueDate = Helpers.ExtractDateFromDataRow(dr, "PaymentDueDate");
						report = report + Add("<cbc:DueDate>" + InvoicePaymentDueDate.ToString("yyyy-MM-dd") + "</cbc:DueDate>", 1);

						// The invoice type code is fixed, so this method only ever produces one
						// document type.
						report = report + Add("<cbc:InvoiceTypeCode>380</cbc:InvoiceTypeCode>", 1);

                        // Note is emitted only when the helper reports the field as non-empty.
                        // When the field is empty the element is left out instead of being written
                        // blank.
                        if (Helpers.DataRowFieldIsNotEmpty(dr, "Note"))
                        {
                            string Note = Helpers.ExtractStringFromDataRow(dr, "Note");
                            report = report + Add("<cbc:Note>" + Note + "</cbc:Note>", 1);
                        }

                        // The same currency code is reused as the currencyID attribute on every
                        // amount element below, both header and line amounts.
                        string DocumentCurrencyCode = Helpers.ExtractStringFromDataRow(dr, "DocumentCurrencyCode");
                        report = report + Add("<cbc:DocumentCurrencyCode>" + DocumentCurrencyCode + "</cbc:DocumentCurrencyCode>", 1);

                        // The ID is a fixed literal, so the condition always holds. Every invoice
                        // therefore carries an OrderReference with ID 1.
                        string OrderReference_ID = "1";
                        if (OrderReference_ID != "")
                        {
                            report = report + Add("<cac:OrderReference>", 1);
                            report = report + Add("<cbc:ID>" + OrderReference_ID + "</cbc:ID>", 2);
                            report = report + Add("</cac:OrderReference>", 1);
                        }

                        // Unlike the order reference, this block depends on data: an empty value
                        // drops the whole ContractDocumentReference element.
                        string ContractDocumentReferenceID = Helpers.ExtractStringFromDataRow(dr, "ContractDocumentReferenceID");
                        if (ContractDocumentReferenceID != "")
                        {
                            report = report + Add("<cac:ContractDocumentReference>", 1);
                            report = report + Add("<cbc:ID>" + ContractDocumentReferenceID + "</cbc:ID>", 2);
                            report = report + Add("</cac:ContractDocumentReference>", 1);
                        }

						report = report + Add("<cac:AccountingSupplierParty>", 1);
						report = report + Add("<cac:Party>", 2);
                        string AccountingSupplierID = Helpers.ExtractStringFromDataRow(dr, "AccountingSupplierID");
                        // The same supplier ID is used both as the electronic endpoint here and as
                        // the legal-entity CompanyID further down.
                        report = report + Add("<cbc:EndpointID schemeID=\"0200\">" + AccountingSupplierID + "</cbc:EndpointID>", 3);
						report = report + Add("<cac:PostalAddress>", 3);
                        string AccountingSupplierAdrStreet = Helpers.ExtractStringFromDataRow(dr, "AccountingSupplierAdrStreet");
                        string AccountingSupplierAdrPostCode = Helpers.ExtractStringFromDataRow(dr, "AccountingSupplierAdrPostCode");
                        string AccountingSupplierAdrCity = Helpers.ExtractStringFromDataRow(dr, "AccountingSupplierAdrCity");
                        string AccountingSupplierAdrCountryCode = Helpers.ExtractStringFromDataRow(dr, "AccountingSupplierAdrCountryCode");

                        // Street, city and postcode are each optional, but Country with
                        // IdentificationCode is always written, even when the country code read is
                        // empty.
                        if (AccountingSupplierAdrStreet != "")
                        {
                            report = report + Add("<cbc:StreetName>" + AccountingSupplierAdrStreet + "</cbc:StreetName>", 4);
                        }
                        if (AccountingSupplierAdrCity != "")
                        {
                            report = report + Add("<cbc:CityName>" + AccountingSupplierAdrCity + "</cbc:CityName>", 4);
                        }
                        if (AccountingSupplierAdrPostCode != "")
                        {
                            report = report + Add("<cbc:PostalZone>" + AccountingSupplierAdrPostCode + "</cbc:PostalZone>", 4);
                        }
                        
						report = report + Add("<cac:Country>", 4);
                        report = report + Add("<cbc:IdentificationCode>" + AccountingSupplierAdrCountryCode + "</cbc:IdentificationCode>", 5);
						report = report + Add("</cac:Country>", 4);
						
						report = report + Add("</cac:PostalAddress>", 3);

                        // The tax scheme block needs a non-empty field that is also not the
                        // literal ND, so ND acts as an explicit no-VAT-number marker.
                        if (Helpers.DataRowFieldIsNotEmpty(dr, "AccountingSupplierCompanyID"))
                        {
							string AccountingSupplierCompanyID = Helpers.ExtractStringFromDataRow(dr, "AccountingSupplierCompanyID");
	                        if (AccountingSupplierCompanyID != "ND")
	                        {
								report = report + Add("<cac:PartyTaxScheme>", 3);
								report = report + Add("<cbc:CompanyID>" + AccountingSupplierCompanyID + "</cbc:CompanyID>", 4);
								report = report + Add("<cac:TaxScheme>", 4);
								report = report + Add("<cbc:ID>VAT</cbc:ID>", 5);
								report = report + Add("</cac:TaxScheme>", 4);
								report = report + Add("</cac:PartyTaxScheme>", 3);
							}
						}

						// RegistrationName and CompanyID are written unconditionally, so the party
						// always has a legal entity element even when those values are empty.
						report = report + Add("<cac:PartyLegalEntity>", 3);
						string AccountingSupplierName = Helpers.ExtractStringFromDataRow(dr, "AccountingSupplierName");
						report = report + Add("<cbc:RegistrationName>" + AccountingSupplierName + "</cbc:RegistrationName>", 4);

                        report = report + Add("<cbc:CompanyID>" + AccountingSupplierID + "</cbc:CompanyID>", 4);
                        report = report + Add("</cac:PartyLegalEntity>", 3);
						report = report + Add("</cac:Party>", 2);
						report = report + Add("</cac:AccountingSupplierParty>", 1);

						report = report + Add("<cac:AccountingCustomerParty>", 1);
						report = report + Add("<cac:Party>", 2);
                        // Mirrors the supplier party: the customer ID is the endpoint and, below,
                        // also the legal-entity CompanyID.
                        string AccountingCustomerID = Helpers.ExtractStringFromDataRow(dr, "AccountingCustomerID");
                        report = report + Add("<cbc:EndpointID schemeID=\"0200\">" + AccountingCustomerID + "</cbc:EndpointID>", 3);

                        // The nullable extractor is used here, so only a database null omits
                        // PartyIdentification; an empty string still produces the element.
                        string PayerCode = Helpers.ExtractNullableStringFromDataRow(dr, "PayerCode");
                        if (PayerCode != null)
                        {
                            report = report + Add("<cac:PartyIdentification>", 3);
                            report = report + Add("<cbc:ID>" + PayerCode + "</cbc:ID>", 3);
                            report = report + Add("</cac:PartyIdentification>", 3);
                        }
						
						// Same optional street, city and postcode with a mandatory Country as in
						// the supplier address.
						report = report + Add("<cac:PostalAddress>", 3);
                        string AccountingCustomerAdrStreet = Helpers.ExtractStringFromDataRow(dr, "AccountingCustomerAdrStreet");
                        string AccountingCustomerAdrPostCode = Helpers.ExtractStringFromDataRow(dr, "AccountingCustomerAdrPostCode");
                        string AccountingCustomerAdrCity = Helpers.ExtractStringFromDataRow(dr, "AccountingCustomerAdrCity");
                        string AccountingCustomerAdrCountryCode = Helpers.ExtractStringFromDataRow(dr, "AccountingCustomerAdrCountryCode");

						if (AccountingCustomerAdrStreet != "")
						{
							report = report + Add("<cbc:StreetName>" + AccountingCustomerAdrStreet + "</cbc:StreetName>", 4);
						}
						if (AccountingCustomerAdrCity != "")
						{
							report = report + Add("<cbc:CityName>" + AccountingCustomerAdrCity + "</cbc:CityName>", 4);
						}
						if (AccountingCustomerAdrPostCode != "")
						{
							report = report + Add("<cbc:PostalZone>" + AccountingCustomerAdrPostCode + "</cbc:PostalZone>", 4);
						}

                        report = report + Add("<cac:Country>", 4);
                        report = report + Add("<cbc:IdentificationCode>" + AccountingCustomerAdrCountryCode + "</cbc:IdentificationCode>", 5);
						report = report + Add("</cac:Country>", 4);
						report = report + Add("</cac:PostalAddress>", 3);

						// The customer's VAT block follows the same non-empty and not-ND rule as
						// the supplier's.
						if (Helpers.DataRowFieldIsNotEmpty(dr, "AccountingCustomerCompanyID"))
						{
							string AccountingCustomerCompanyID = Helpers.ExtractStringFromDataRow(dr, "AccountingCustomerCompanyID");
							if (AccountingCustomerCompanyID != "ND")
							{
								report = report + Add("<cac:PartyTaxScheme>", 3);
								report = report + Add("<cbc:CompanyID>" + AccountingCustomerCompanyID + "</cbc:CompanyID>", 4);
								report = report + Add("<cac:TaxScheme>", 4);
								report = report + Add("<cbc:ID>VAT</cbc:ID>", 5);
								report = report + Add("</cac:TaxScheme>", 4);
								report = report + Add("</cac:PartyTaxScheme>", 3);
							}
						}

						report = report + Add("<cac:PartyLegalEntity>", 3);
						string AccountingCustomerName = Helpers.ExtractStringFromDataRow(dr, "AccountingCustomerName");
						report = report + Add("<cbc:RegistrationName>" + AccountingCustomerName + "</cbc:RegistrationName>", 4);

						report = report + Add("<cbc:CompanyID>" + AccountingCustomerID + "</cbc:CompanyID>", 4);
						report = report + Add("</cac:PartyLegalEntity>", 3);

						string CustomerContactName = Helpers.ExtractStringFromDataRow(dr, "CustomerContactName");
						string CustomerContactPhone = Helpers.ExtractStringFromDataRow(dr, "CustomerContactPhone");
						string CustomerContactEmail = Helpers.ExtractStringFromDataRow(dr, "CustomerContactEmail");

						// Contact is written only when at least one of name, phone or email is
						// non-empty, and then only with the sub-elements that have values.
						if ((CustomerContactName != "") || (CustomerContactPhone != "") || (CustomerContactEmail != ""))
						{
							report = report + Add("<cac:Contact>", 3);
							if (CustomerContactName != "")
							{
								report = report + Add("<cbc:Name>" + CustomerContactName + "</cbc:Name>", 4);
							}
							if (CustomerContactPhone != "")
							{
								report = report + Add("<cbc:Telephone>" + CustomerContactPhone + "</cbc:Telephone>", 4);
							}
							if (CustomerContactEmail != "")
							{
								report = report + Add("<cbc:ElectronicMail>" + CustomerContactEmail + "</cbc:ElectronicMail>", 4);
							}
							report = report + Add("</cac:Contact>", 3);
						}

						report = report + Add("</cac:Party>", 2);
						report = report + Add("</cac:AccountingCustomerParty>", 1);

						// PayeeParty hangs on PayeeID being non-null. When present, PayeeName is
						// written even if it is empty.
						string PayeeID = Helpers.ExtractNullableStringFromDataRow(dr, "PayeeID");
						if (PayeeID != null)
						{
							report = report + Add("<cac:PayeeParty>", 1);

                            string PayeeName = Helpers.ExtractStringFromDataRow(dr, "PayeeName");
                            report = report + Add("<cac:PartyName>", 2);
                            report = report + Add("<cbc:Name>" + PayeeName + "</cbc:Name>", 3);
                            report = report + Add("</cac:PartyName>", 2);
                            report = report + Add("<cac:PartyLegalEntity>", 2);
							report = report + Add("<cbc:CompanyID>" + PayeeID + "</cbc:CompanyID>", 3);
							report = report + Add("</cac:PartyLegalEntity>", 2);

							report = report + Add("</cac:PayeeParty>", 1);
						}

						// A delivery date of null, together with empty strings in every other
						// delivery field, means no Delivery element at all.
						DateTime? ActualDeliveryDate = Helpers.ExtractNullableDateFromDataRow(dr, "ActualDeliveryDate");
						string DeliveryID = Helpers.ExtractStringFromDataRow(dr, "DeliveryID");
						string DeliveryAdrStreet = Helpers.ExtractStringFromDataRow(dr, "DeliveryAdrStreet");
						string DeliveryAdrCity = Helpers.ExtractStringFromDataRow(dr, "DeliveryAdrCity");
						string DeliveryAdrPostCode = Helpers.ExtractStringFromDataRow(dr, "DeliveryAdrPostCode");
						string DeliveryAdrCountrySubentity = Helpers.ExtractStringFromDataRow(dr, "DeliveryAdrCountrySubentity");
						string DeliveryAdrCountryCode = Helpers.ExtractStringFromDataRow(dr, "DeliveryAdrCountryCode");
						string DeliverToName = Helpers.ExtractStringFromDataRow(dr, "DeliverToName");

						// The outer test includes DeliverToName and the date. A Delivery element
						// can thus hold only a date or only a party name, with no location.
						if ((ActualDeliveryDate != null) || (DeliveryID != "") || (DeliveryAdrStreet != "") ||
							(DeliveryAdrCity != "") || (DeliveryAdrPostCode != "") || (DeliveryAdrCountrySubentity != "") ||
							(DeliveryAdrCountryCode != "") || (DeliverToName != ""))
						{

							report = report + Add("<cac:Delivery>", 1);

							if (ActualDeliveryDate != null)
							{
								report = report + Add("<cbc:ActualDeliveryDate>" + ActualDeliveryDate.Value.ToString("yyyy-MM-dd") + "</cbc:ActualDeliveryDate>", 1);
							}

							// The location block ignores the date and the recipient name. Any
							// address field or the delivery ID on its own is enough to emit
							// DeliveryLocation with an Address.
							if ((DeliveryID != "") || (DeliveryAdrStreet != "") ||
								(DeliveryAdrCity != "") || (DeliveryAdrPostCode != "") || (DeliveryAdrCountrySubentity != "") ||
								(DeliveryAdrCountryCode != ""))
							{

								report = report + Add("<cac:DeliveryLocation>", 2);

								if (DeliveryID != "")
								{
									report = report + Add("<cbc:ID schemeID=\"0200\">" + DeliveryID + "</cbc:ID>", 3);
								}

								report = report + Add("<cac:Address>", 3);

								if (DeliveryAdrStreet != "")
								{
									report = report + Add("<cbc:StreetName>" + DeliveryAdrStreet + "</cbc:StreetName>", 4);
								}

								if (DeliveryAdrCity != "")
								{
									report = report + Add("<cbc:CityName>" + DeliveryAdrCity + "</cbc:CityName>", 4);
								}

								if (DeliveryAdrPostCode != "")
								{
									report = report + Add("<cbc:PostalZone>" + DeliveryAdrPostCode + "</cbc:PostalZone>", 4);
								}

								if (DeliveryAdrCountrySubentity != "")
								{
									report = report + Add("<cbc:CountrySubentity>" + DeliveryAdrCountrySubentity + "</cbc:CountrySubentity>", 4);
								}

								// Inside a delivery location the Country element is always
								// present, even when only the delivery ID triggered the block and
								// the country code is empty.
								report = report + Add("<cac:Country>", 4);
								report = report + Add("<cbc:IdentificationCode>" + DeliveryAdrCountryCode + "</cbc:IdentificationCode>", 5);
								report = report + Add("</cac:Country>", 4);

								report = report + Add("</cac:Address>", 3);


								report = report + Add("</cac:DeliveryLocation>", 2);
							}

							// DeliveryParty carries only a name; no other party data is written
							// for the recipient.
							if (DeliverToName != "")
							{
								report = report + Add("<cac:DeliveryParty>", 2);
								report = report + Add("<cac:PartyName>", 3);
								report = report + Add("<cbc:Name>" + DeliverToName + "</cbc:Name>", 4);
								report = report + Add("</cac:PartyName>", 3);
								report = report + Add("</cac:DeliveryParty>", 2);
							}
							report = report + Add("</cac:Delivery>", 1);
						}

						// The payment means code is fixed, and the supplier's account ID is
						// written without checking that it is non-empty.
						report = report + Add("<cac:PaymentMeans>", 1);
						report = report + Add("<cbc:PaymentMeansCode>30</cbc:PaymentMeansCode>", 2);
						string AccountingSupplierFinancialAccountID = Helpers.ExtractStringFromDataRow(dr, "AccountingSupplierFinancialAccountID");
						report = report + Add("<cac:PayeeFinancialAccount>", 2);
                        report = report + Add("<cbc:ID>" + AccountingSupplierFinancialAccountID + "</cbc:ID>", 3);
						report = report + Add("</cac:PayeeFinancialAccount>", 2);
						report = report + Add("</cac:PaymentMeans>", 1);

						// Document-level allowances and charges are emitted in table order, one
						// AllowanceCharge element per row.
						if (dtInvoiceAllowanceCharge.Rows.Count > 0)
						{
							for (int i = 0; i < dtInvoiceAllowanceCharge.Rows.Count; i++)
							{
                                DataRow drAC = dtInvoiceAllowanceCharge.Rows[i];

                                string ChargeIndicator = Helpers.ExtractStringFromDataRow(drAC, "ChargeIndicator");
                                string AllowanceChargeReasonCode = Helpers.ExtractStringFromDataRow(drAC, "AllowanceChargeReasonCode");
                                string AllowanceChargeReason = Helpers.ExtractStringFromDataRow(drAC, "AllowanceChargeReason");

                                decimal? MultiplierFactorNumeric = Helpers.ExtractNullableDecimalFromDataRow(drAC, "MultiplierFactorNumeric");
                                decimal Amount = Helpers.ExtractDecimalFromDataRow(drAC, "Amount");
                                decimal? BaseAmount = Helpers.ExtractNullableDecimalFromDataRow(drAC, "BaseAmount");

                                decimal? TaxCategoryPercent = Helpers.ExtractNullableDecimalFromDataRow(drAC, "TaxCategoryPercent");
                                // A null or zero percent maps to Z, any other percent to S. For
                                // example, 21 gives S, and 0 or null gives Z; with null the
                                // Percent element is also left out further down.
                                string taxCategoryID = "";
								if (TaxCategoryPercent != null)
								{
									if ((decimal)TaxCategoryPercent == 0)
									{
										taxCategoryID = "Z";
									}
									else
									{
										taxCategoryID = "S";
									}
								}
								else
								{
									taxCategoryID = "Z";
								}

                                report = report + Add("<cac:AllowanceCharge>", 1);
								// Lowercasing turns a stored value such as True into true, the
								// spelling the XML boolean type accepts.
								report = report + Add("<cbc:ChargeIndicator>" + ChargeIndicator.ToLower() + "</cbc:ChargeIndicator>", 2);
								if (AllowanceChargeReasonCode != "")
								{
									report = report + Add("<cbc:AllowanceChargeReasonCode>" + AllowanceChargeReasonCode + "</cbc:AllowanceChargeReasonCode>", 2);
								}
								if (AllowanceChargeReason != "")
								{
									report = report + Add("<cbc:AllowanceChargeReason>" + AllowanceChargeReason + "</cbc:AllowanceChargeReason>", 2);
								}
								if (MultiplierFactorNumeric != null)
								{
									// InvariantCulture keeps the dot as decimal separator whatever
									// the machine culture. The pattern drops trailing zeros and
									// allows up to twelve decimals, so 0.150 renders as 0.15 and
									// 5.0 renders as 5.
									report = report + Add("<cbc:MultiplierFactorNumeric>" + ((decimal)MultiplierFactorNumeric).ToString("0.############", CultureInfo.InvariantCulture) + "</cbc:MultiplierFactorNumeric>", 2);
								}
                                // This amount pattern forces two decimals and allows up to twelve,
                                // so 12.5 renders as 12.50 and 3.14159 renders as 3.14159.
                                report = report + Add("<cbc:Amount currencyID=\"" + DocumentCurrencyCode + "\">" + Amount.ToString("0.00##########", CultureInfo.InvariantCulture) + "</cbc:Amount>", 2);
                                if (BaseAmount != null)
								{
									report = report + Add("<cbc:BaseAmount currencyID=\"" + DocumentCurrencyCode + "\">" + ((decimal)BaseAmount).ToString("0.00##########", CultureInfo.InvariantCulture) + "</cbc:BaseAmount>", 2);
								}
								// Each document-level allowance or charge carries its own tax
								// category, derived from the percent mapped above.
								report = report + Add("<cac:TaxCategory>", 2);
								report = report + Add("<cbc:ID>" + taxCategoryID + "</cbc:ID>", 3);
								if (TaxCategoryPercent != null)
								{
									report = report + Add("<cbc:Percent>" + ((decimal)TaxCategoryPercent).ToString("0.############", CultureInfo.InvariantCulture) + "</cbc:Percent>", 3);
								}
								report = report + Add("<cac:TaxScheme>", 3);
								report = report + Add("<cbc:ID>VAT</cbc:ID>", 4);
								report = report + Add("</cac:TaxScheme>", 3);
								report = report + Add("</cac:TaxCategory>", 2);
								report = report + Add("</cac:AllowanceCharge>", 1);
							}
						}

						// The total is built in two passes over the tax table. The summed
						// TaxAmount must appear before the subtotals, so it is computed first and
						// the rows are read again to write each TaxSubtotal.
						report = report + Add("<cac:TaxTotal>", 1);

						decimal TaxAmount = 0;

						if (dtInvoiceTax.Rows.Count > 0)
						{
							for (int i = 0; i < dtInvoiceTax.Rows.Count; i++)
							{
                                // Null tax amounts are skipped in the sum. For example, rows of
                                // 10.50, null and 2.10 give 12.60.
                                decimal? Amount = Helpers.ExtractNullableDecimalFromDataRow(dtInvoiceTax.Rows[i], "TaxAmount");
                                if (Amount != null)
								{
									TaxAmount += (decimal)Amount;
								}
							}
						}

						// With an empty tax table the total is still written, as 0.00, with no
						// subtotals.
						report = report + Add("<cbc:TaxAmount currencyID=\"" + DocumentCurrencyCode + "\">" + TaxAmount.ToString("0.00##########", CultureInfo.InvariantCulture) + "</cbc:TaxAmount>", 2);

						if (dtInvoiceTax.Rows.Count > 0)
						{
							for (int i = 0; i < dtInvoiceTax.Rows.Count; i++)
							{
								DataRow drT = dtInvoiceTax.Rows[i];

								report = report + Add("<cac:TaxSubtotal>", 2);

								decimal TaxableAmount = Helpers.ExtractDecimalFromDataRow(drT, "TaxableAmount");
								decimal TaxAmount1 = Helpers.ExtractDecimalFromDataRow(drT, "TaxAmount");

								// Unlike the allowance case, the percent here is read as
								// non-nullable. The Percent element is always written, and 0 maps
								// to Z while any other value maps to S.
								decimal TaxCategoryPercent = Helpers.ExtractDecimalFromDataRow(drT, "TaxCategoryPercent");
								string TaxExemptionReason = Helpers.ExtractStringFromDataRow(drT, "TaxExemptionReason");
								
								string taxCategoryID = "";
								report = report + Add("<cbc:TaxableAmount currencyID=\"" + DocumentCurrencyCode + "\">" +
	                                    TaxableAmount.ToString("0.00##########", CultureInfo.InvariantCulture) + "</cbc:TaxableAmount>", 3);
                                report = report + Add("<cbc:TaxAmount currencyID=\"" + DocumentCurrencyCode + "\">" +
	                                    TaxAmount1.ToString("0.00##########", CultureInfo.InvariantCulture) + "</cbc:TaxAmount>", 3);

                                report = report + Add("<cac:TaxCategory>", 3);

								if (TaxCategoryPercent == 0)
								{
									taxCategoryID = "Z";
								}
								else
								{
									taxCategoryID = "S";
								}
								report = report + Add("<cbc:ID>" + taxCategoryID + "</cbc:ID>", 4);
								report = report + Add("<cbc:Percent>" + TaxCategoryPercent.ToString("0.############", CultureInfo.InvariantCulture) + "</cbc:Percent>", 4);
								// An exemption reason is added only when non-empty, for zero and
								// standard categories alike.
								if (TaxExemptionReason != "")
								{
									report = report + Add("<cbc:TaxExemptionReason>" + TaxExemptionReason + "</cbc:TaxExemptionReason>", 4);
								}
								report = report + Add("<cac:TaxScheme>", 4);
								report = report + Add("<cbc:ID>VAT</cbc:ID>", 5);
								report = report + Add("</cac:TaxScheme>", 4);
								report = report + Add("</cac:TaxCategory>", 3);
								report = report + Add("</cac:TaxSubtotal>", 2);
							}
						}

						report = report + Add("</cac:TaxTotal>", 1);

						// The monetary totals are taken from the header row as stored and are not
						// recomputed from the lines, allowances or tax rows written above.
						report = report + Add("<cac:LegalMonetaryTotal>", 1);

						decimal LineExtensionAmount = Helpers.ExtractDecimalFromDataRow(dr, "LineExtensionAmount");
						decimal TaxExclusiveAmount = Helpers.ExtractDecimalFromDataRow(dr, "TaxExclusiveAmount");
						decimal TaxInclusiveAmount = Helpers.ExtractDecimalFromDataRow(dr, "TaxInclusiveAmount");
						decimal? AllowanceTotalAmount = Helpers.ExtractNullableDecimalFromDataRow(dr, "AllowanceTotalAmount");
						decimal? PayableRoundingAmount = Helpers.ExtractNullableDecimalFromDataRow(dr, "PayableRoundingAmount");
						decimal? ChargeTotalAmount = Helpers.ExtractNullableDecimalFromDataRow(dr, "ChargeTotalAmount");
						decimal PayableAmount = Helpers.ExtractDecimalFromDataRow(dr, "PayableAmount");

						report = report + Add("<cbc:LineExtensionAmount currencyID=\"" + DocumentCurrencyCode + "\">" + LineExtensionAmount.ToString("0.00##########", CultureInfo.InvariantCulture) + "</cbc:LineExtensionAmount>", 2);
						report = report + Add("<cbc:TaxExclusiveAmount currencyID=\"" + DocumentCurrencyCode + "\">" + TaxExclusiveAmount.ToString("0.00##########", CultureInfo.InvariantCulture) + "</cbc:TaxExclusiveAmount>", 2);
						report = report + Add("<cbc:TaxInclusiveAmount currencyID=\"" + DocumentCurrencyCode + "\">" + TaxInclusiveAmount.ToString("0.00##########", CultureInfo.InvariantCulture) + "</cbc:TaxInclusiveAmount>", 2);

						// Allowance, charge and rounding totals are optional and omitted when
						// null. LineExtension, TaxExclusive, TaxInclusive and Payable amounts are
						// always written.
						if (AllowanceTotalAmount != null)
						{
							report = report + Add("<cbc:AllowanceTotalAmount currencyID=\"" + DocumentCurrencyCode + "\">" + ((decimal)AllowanceTotalAmount).ToString("0.00##########", CultureInfo.InvariantCulture) + "</cbc:AllowanceTotalAmount>", 2);
						}
						if (ChargeTotalAmount != null)
						{
							report = report + Add("<cbc:ChargeTotalAmount currencyID=\"" + DocumentCurrencyCode + "\">" + ((decimal)ChargeTotalAmount).ToString("0.00##########", CultureInfo.InvariantCulture) + "</cbc:ChargeTotalAmount>", 2);
						}
						if (PayableRoundingAmount != null)
						{
							report = report + Add("<cbc:PayableRoundingAmount currencyID=\"" + DocumentCurrencyCode + "\">" + ((decimal)PayableRoundingAmount).ToString("0.00##########", CultureInfo.InvariantCulture) + "</cbc:PayableRoundingAmount>", 2);
						}

						report = report + Add("<cbc:PayableAmount currencyID=\"" + DocumentCurrencyCode + "\">" + PayableAmount.ToString("0.00##########", CultureInfo.InvariantCulture) + "</cbc:PayableAmount>", 2);

						report = report + Add("</cac:LegalMonetaryTotal>", 1);

						// The earlier zero-line check means this loop always runs at least once
						// when reached.
						if (dtInvoiceLine.Rows.Count > 0)
						{
							for (int i = 0; i < dtInvoiceLine.Rows.Count; i++)
							{
								DataRow drL = dtInvoiceLine.Rows[i];

                                // The line's database ID keys the per-line allowance/charge query
                                // below.
                                ievp_InvoiceLineID = Helpers.ExtractLongFromDataRow(drL, "IEVP_InvoiceLineID");

                                int SeqNo = Helpers.ExtractInt32FromDataRow(drL, "SeqNo");

                                string LineNote = Helpers.ExtractNullableStringFromDataRow(drL, "Note");
                                string UnitCode = Helpers.ExtractStringFromDataRow(drL, "UnitCodeFromList");
                                
                                decimal InvoicedQuantity = Helpers.ExtractDecimalFromDataRow(drL, "InvoicedQuantity");
                                decimal LineLineExtensionAmount = Helpers.ExtractDecimalFromDataRow(drL, "LineExtensionAmount");
                                string ItemDetailDescription = Helpers.ExtractNullableStringFromDataRow(drL, "ItemDetailDescription");
                                string ItemName = Helpers.ExtractStringFromDataRow(drL, "ItemName");
                                string ItemOriginCountryCode = Helpers.ExtractNullableStringFromDataRow(drL, "ItemOriginCountryCode");

                                decimal ClassifiedTaxCategoryPercent = Helpers.ExtractDecimalFromDataRow(drL, "TaxCategoryPercent");
                                string taxCategoryID = "";
                                decimal PriceAmount = Helpers.ExtractDecimalFromDataRow(drL, "PriceAmount");
								
								// Line tax category follows the same rule: a percent of 0 gives Z,
								// any other value gives S.
								if (ClassifiedTaxCategoryPercent == 0)
								{
									taxCategoryID = "Z";
								}
								else
								{
									taxCategoryID = "S";
								}

								report = report + Add("<cac:InvoiceLine>", 1);
                                // The line ID in the XML is the stored SeqNo, not the loop index,
                                // so numbering follows the data even when it has gaps.
                                report = report + Add("<cbc:ID>" + SeqNo.ToString() + "</cbc:ID>", 2);
                                
                                // A line note that is null or only whitespace is omitted.
                                // Otherwise it is written untrimmed.
                                if ((LineNote != null) && (LineNote.Trim() != ""))
								{
									report = report + Add("<cbc:Note>" + LineNote + "</cbc:Note>", 2);
								}
								
								// The unit code is uppercased, and the quantity uses the pattern
								// without forced decimals, so 2.000 renders as 2.
								report = report + Add("<cbc:InvoicedQuantity unitCode=\"" + UnitCode.ToUpper() + "\">" + InvoicedQuantity.ToString("0.############", CultureInfo.InvariantCulture) + "</cbc:InvoicedQuantity>", 2);
	                            report = report + Add("<cbc:LineExtensionAmount currencyID=\"" + DocumentCurrencyCode + "\">" + LineLineExtensionAmount.ToString("0.00##########", CultureInfo.InvariantCulture) + "</cbc:LineExtensionAmount>", 2);

                                // One extra query runs per line, so a document with n lines makes
                                // n further calls here after the four initial reads.
                                DataTable dtLineAllowanceCharge = MDBQuery.IEVP_InvoiceLineAllowanceChargeSel(ievp_InvoiceLineID);

                                if (dtLineAllowanceCharge.Rows.Count > 0)
                                {
                                    for (int d = 0; d < dtLineAllowanceCharge.Rows.Count; d++)
                                    {
                                        DataRow drLAC = dtLineAllowanceCharge.Rows[d];

                                        string ChargeIndicator = Helpers.ExtractStringFromDataRow(drLAC, "ChargeIndicator");
                                        string AllowanceChargeReasonCode = Helpers.ExtractStringFromDataRow(drLAC, "AllowanceChargeReasonCode");
                                        string AllowanceChargeReason = Helpers.ExtractStringFromDataRow(drLAC, "AllowanceChargeReason");

                                        decimal? MultiplierFactorNumeric = Helpers.ExtractNullableDecimalFromDataRow(drLAC, "MultiplierFactorNumeric");
                                        decimal Amount = Helpers.ExtractDecimalFromDataRow(drLAC, "Amount");
                                        decimal? BaseAmount = Helpers.ExtractNullableDecimalFromDataRow(drLAC, "BaseAmount");

                                        // Line-level allowances and charges carry no TaxCategory;
                                        // the line's tax is given only by ClassifiedTaxCategory
                                        // inside Item.
                                        report = report + Add("<cac:AllowanceCharge>", 2);
                                        report = report + Add("<cbc:ChargeIndicator>" + ChargeIndicator.ToLower() + "</cbc:ChargeIndicator>", 3);
                                        if (AllowanceChargeReasonCode != "")
                                        {
                                            report = report + Add("<cbc:AllowanceChargeReasonCode>" + AllowanceChargeReasonCode + "</cbc:AllowanceChargeReasonCode>", 3);
                                        }
                                        if (AllowanceChargeReason != "")
                                        {
                                            report = report + Add("<cbc:AllowanceChargeReason>" + AllowanceChargeReason + "</cbc:AllowanceChargeReason>", 3);
                                        }
                                        if (MultiplierFactorNumeric != null)
                                        {
                                            report = report + Add("<cbc:MultiplierFactorNumeric>" + ((decimal)MultiplierFactorNumeric).ToString("0.############", CultureInfo.InvariantCulture) + "</cbc:MultiplierFactorNumeric>", 3);
                                        }
                                        report = report + Add("<cbc:Amount currencyID=\"" + DocumentCurrencyCode + "\">" + Amount.ToString("0.00##########", CultureInfo.InvariantCulture) + "</cbc:Amount>", 3);
                                        if (BaseAmount != null)
                                        {
                                            report = report + Add("<cbc:BaseAmount currencyID=\"" + DocumentCurrencyCode + "\">" + ((decimal)BaseAmount).ToString("0.00##########", CultureInfo.InvariantCulture) + "</cbc:BaseAmount>", 3);
                                        }
                                        report = report + Add("</cac:AllowanceCharge>", 2);
                                    }
                                }

								// Item comes after the line allowances and before Price, and this
								// order is kept for each line.
								report = report + Add("<cac:Item>", 2);
								if ((ItemDetailDescription != null) && (ItemDetailDescription != ""))
								{
									report = report + Add("<cbc:Description>" + ItemDetailDescription + "</cbc:Description>", 3);
								}
								report = report + Add("<cbc:Name>" + ItemName + "</cbc:Name>", 3);

                                // Origin country is emitted only for a non-null value; an empty
                                // string would still produce the element.
                                if (ItemOriginCountryCode != null)
                                {
                                    report = report + Add("<cac:OriginCountry>", 3);
                                    report = report + Add("<cbc:IdentificationCode>" + ItemOriginCountryCode + "</cbc:IdentificationCode>", 4);
                                    report = report + Add("</cac:OriginCountry>", 3);
                                }

                                report = report + Add("<cac:ClassifiedTaxCategory>", 3);
								report = report + Add("<cbc:ID>" + taxCategoryID + "</cbc:ID>", 4);
								report = report + Add("<cbc:Percent>" + ClassifiedTaxCategoryPercent.ToString("0.############", CultureInfo.InvariantCulture) + "</cbc:Percent>", 4);
								report = report + Add("<cac:TaxScheme>", 3);
								report = report + Add("<cbc:ID>VAT</cbc:ID>", 4);
								report = report + Add("</cac:TaxScheme>", 3);
								report = report + Add("</cac:ClassifiedTaxCategory>", 3);
								report = report + Add("</cac:Item>", 2);

								report = report + Add("<cac:Price>", 2);
                                report = report + Add("<cbc:PriceAmount currencyID=\"" + DocumentCurrencyCode + "\">" + PriceAmount.ToString("0.00##########", CultureInfo.InvariantCulture) + "</cbc:PriceAmount>", 3);
								report = report + Add("</cac:Price>", 2);

								SeqNo = SeqNo + 1;
								report = report + Add("</cac:InvoiceLine>", 1);
							}
						}


						// Add ignores its extra arguments, so this closing tag is appended the
						// same way as every other piece.
						report = report + Add("</Invoice>", 0, true);
						//XML end
                }
                else
                {
                    // Reached when the header query returned no row or more than one. No post is
                    // attempted and the outcome is only reported through the ref parameters.
                    err = true;
                    errMessage = "Nenurodytas arba nurodytas ne vienas sąskaitos - faktūros įrašas";
                    return;
                }

                Console.WriteLine("Pranešimas suformuotas");

                try
                {
                    // Result blocks until the HTTP task completes. A fault in the task surfaces as
                    // an AggregateException, so the message logged below is that wrapper's
                    // message.
                    Console.WriteLine(HttpClientHelper.PostInvoice(ievp_InvoiceID, report, invoiceUID).Result);
                }
                catch (Exception ex)
                {
                    // The post failure goes to a per-invoice log file and to the import results
                    // store with the error flag set. err is not changed, so PostInvoice still
                    // counts this invoice as successful.
                    HttpClientHelper.WriteToLogFile("PostInvoice_" + ievp_InvoiceID.ToString() + "_Err.txt", ex.Message);
                    MDBQuery.IEVP_InvoiceImportResultsApp(ievp_InvoiceID, true, ex.Message, "");
                    Console.WriteLine(ex.Message);
                }
                
            }
            catch (Exception ex)
            {
                // Catches failures from the queries and from building the XML. The message is
                // logged to a file distinct from the post-failure log, then stored as the
                // invoice's import result.
                string xerr = "";
                xerr = ex.Message;

                Console.WriteLine(xerr);
                HttpClientHelper.WriteToLogFile("PostInvoice_" + ievp_InvoiceID.ToString() + "_ErrX.txt", xerr);

                // If this call throws too, the exception escapes SyncInvoiceData and lands in
                // PostInvoice's per-ID catch, giving -6.
                MDBQuery.IEVP_InvoiceImportResultsApp(ievp_InvoiceID, true, xerr, "");
                err = true;
                errMessage = xerr;
                
            }
        }

        /// <summary>
        /// Always returns 0: retCode is never changed, and failures show up only in the console,
        /// the log file and a timestamp that is not advanced. The par argument is not read.
        /// </summary>
        public int GetInvoiceStatesChanges(string par)
        {
            int retCode = 0;
            try
            {
                // This fixed default start is used only when the store has no previous timestamp,
                // so the first run asks for changes from that date onward.
                DateTime invoiceStateChangesOn = new DateTime(2024, 05, 01);
                DateTime? invoiceStateChangesOnX =  MDBQuery.GetLastStatesChangesOn();
                if (invoiceStateChangesOnX != null)
                {
                    invoiceStateChangesOn = (DateTime)invoiceStateChangesOnX;
                }

                Console.WriteLine("Užklausiama SABIS pasikeitusių būsenų po: " + invoiceStateChangesOn.ToString());

                // The timestamp is captured before the request. Storing it afterwards makes the
                // next run start no later than this request, so changes made while the request
                // runs are asked for again instead of skipped.
                DateTime executedOn = DateTime.Now;
                bool statesStored = true;

				// Result blocks on the request; a failure here throws into the outer catch, which
				// logs it and leaves the stored timestamp unchanged.
				List<Model.InvoiceStatesChanges> invoiceStates = HttpClientHelper.GetInvoiceStatesChanges(invoiceStateChangesOn).Result;
                if ((invoiceStates != null) && (invoiceStates.Count > 0)) 
                {

                    /* RESPONSE:

                        [{"invoiceUID":"2024/0001","dataStates":
                            [
                                {"state":"NEW","date":"2024-05-17 11:24:26","system":"System","note":""},
                                {"state":"SEND","date":"2024-05-19 01:30:34","system":"System","note":""}
                            ]
                        }]

                        [{"invoiceUID":"2024/0003","dataStates":[{"state":"NEW","date":"2024-05-17 11:24:26","system":"System","note":""},{"state":"SEND","date":"2024-05-19 01:30:34","system":"System","note":""}]}]
                         
                    */

                    foreach(Model.InvoiceStatesChanges invState in invoiceStates)
                    {
						Model.DataState schState = null;
						DateTime schStateDate = DateTime.MinValue;
                        // Starting at DateTime.MinValue, any dated entry replaces the candidate,
                        // and because the comparison is less-or-equal, the later entry in the list
                        // wins a tie. For example, NEW at 11:24 and SEND two days later gives
                        // SEND.
                        foreach (Model.DataState ds in invState.dataStates) //choice freshest
                        {
                            if (schStateDate <= ds.date)
                            {
                                schState = ds;
                                schStateDate = ds.date;
                            }
                        }

                        // An invoice with an empty state list leaves schState null and stores
                        // nothing.
                        if (schState != null)
                        {
							try
							{
								// Only the single newest state per invoice is stored; older
								// entries from the same response are not saved.
								MDBQuery.IEVP_InvoiceStatesChangesApp(invState.invoiceUID, schState.state, schState.date, schState.system, schState.note);
							}
							catch (Exception ex)
                            {
                                // One failed store does not stop the loop. It only blocks the
                                // timestamp update, so the whole window is requested again next
                                // run and already-stored states may arrive a second time.
                                statesStored = false;
                                Console.WriteLine("Err (StatesChangesApp): " + ex.Message);
                            }
						}
					}
                }

                
                // A null or empty response leaves statesStored true, so the timestamp advances
                // even when nothing was returned.
                if (statesStored)
                    MDBQuery.LastStatesChangeOnUpd(executedOn);
            }
            catch (Exception ex)
            {
                // Exceptions here come from the timestamp read, the request, iterating the
                // response or the timestamp update. Whichever it is, only its message is logged.
                HttpClientHelper.WriteToLogFile("GetInvoiceStatesChanges_ErrX.txt", ex.Message);

                Console.WriteLine(ex.Message);
            }
            return retCode;
        }

    }

}
