/*
 * Reads invoices and their lines, taxes and allowance or charge rows from an OLE DB database, and
 * writes import results and state changes back to it. Every method opens its own connection from
 * GlbSettings.DBConnectionString, runs one or two statements and closes it, so the connection
 * string is the only shared state. The InvoiceUID that IEVP_InvoiceImportResultsApp stores is the
 * key that IEVP_InvoiceStatesChangesApp matches rows on. A single timestamp in the IEVP_Par row
 * with ID 1 is read by GetLastStatesChangesOn and written by LastStatesChangeOnUpd.
 */
using Pragma32ToSABIS.Model.Settings;
using System.Data;
using System.Data.OleDb;

namespace Pragma32ToSABIS.DataAccess
{
    public static class MDBQuery
    {
        /// <summary>
        /// Returns every IEVP_Invoice row with no filter. Each IEVP_InvoiceID can be passed to the
        /// Sel methods below.
        /// </summary>
        public static DataTable IEVP_InvoiceList()
        {
            string Query = "SELECT IEVP_InvoiceID, OrigDocID, OrigDocType FROM IEVP_Invoice";
            var Connection = new OleDbConnection(GlbSettings.DBConnectionString);
            var mDataAdapter = new OleDbDataAdapter(Query, Connection);
            Connection.Open();
            var mlDataSet = new DataSet();
            // The connection was opened explicitly, so Fill leaves it open until the Close below.
            // The DataSet is new, so the "DT" table it creates is Tables[0].
            mDataAdapter.Fill(mlDataSet, "DT");
            Connection.Close();

            return mlDataSet.Tables[0];
        }

        /// <summary>
        /// Returns the full header of one invoice. An ID with no matching row gives an empty table,
        /// not null. The ID is a long, so its text form holds only digits and an optional minus
        /// sign.
        /// </summary>
        public static DataTable IEVP_InvoiceSel(long ievpInvoiceID)
        {
            // The square brackets around Note quote that column name.
            string Query = "SELECT IEVP_InvoiceID, ID, UUID, IssueDate, InvoiceTypeCode, PaymentDueDate, PrepaidPaymentReceivedDate, DocumentCurrencyCode, ContractDocumentReferenceID, ContractDocumentReferenceUUID, ContractDocumentReferenceDTCode, AdditionalDocumentReferenceID, AdditionalDocumentReferenceDTCode, AccountingSupplierID, AccountingSupplierName, AccountingSupplierAddressLine, AccountingSupplierAdrStreet, AccountingSupplierAdrPostCode, AccountingSupplierAdrCity, AccountingSupplierAdrCountryCode, AccountingSupplierCompanyID, AccountingSupplierTaxScheme, AccountingSupplierFinancialAccountID, AccountingSupplierFinancialInstitutionBranchID, AccountingSupplierFinancialInstitutionBranchName, AccountingCustomerID, AccountingCustomerName, AccountingCustomerAddressLine, AccountingCustomerAdrStreet, AccountingCustomerAdrPostCode, AccountingCustomerAdrCity, AccountingCustomerAdrCountryCode, AccountingCustomerCompanyID, AccountingCustomerTaxScheme, TaxExclusiveAmount, PayableAmount, TaxAmount, [Note], SignatureID, SignaturePartyIdentificationID, SignatureName, PayeeID, PayeeName, PayeeAddressLine, PayeeCompanyID, PayeeTaxScheme, ContractDocumentReference2ID, ContractDocumentReference2DTCode, ContractDocumentReference2DType, AccountingCostCode, PayerCode, CustomerContactName, CustomerContactPhone, CustomerContactEmail, LineExtensionAmount, TaxInclusiveAmount, ChargeTotalAmount, AllowanceTotalAmount, PayableRoundingAmount, CreditNote, ActualDeliveryDate, DeliveryID, DeliveryAdrStreet, DeliveryAdrPostCode, DeliveryAdrCity, DeliveryAdrCountrySubentity, DeliveryAdrCountryCode, DeliverToName, OrigDocID, OrigDocType, StatusID, InvoiceUID FROM IEVP_Invoice WHERE IEVP_InvoiceID = " + ievpInvoiceID.ToString();
            var Connection = new OleDbConnection(GlbSettings.DBConnectionString);
            var mDataAdapter = new OleDbDataAdapter(Query, Connection);
            Connection.Open();
            var mlDataSet = new DataSet();
            mDataAdapter.Fill(mlDataSet, "DT");
            Connection.Close();

            return mlDataSet.Tables[0];
        }

        /// <summary>
        /// Returns the lines of one invoice. Each IEVP_InvoiceLineID in the result is the key for
        /// IEVP_InvoiceLineAllowanceChargeSel.
        /// </summary>
        public static System.Data.DataTable IEVP_InvoiceLineSel(long ievpInvoiceID)
        {
            string Query = "SELECT IEVP_InvoiceLineID, IEVP_InvoiceID, ItemDescription, UnitCode, InvoicedQuantity, LineExtensionAmount, PriceAmount, TaxAmount, TaxCategoryID, TaxCategoryPercent, TaxCategoryTaxTypeCode, ItemName, ItemDetailDescription, SeqNo, Note, ItemOriginCountryCode, UnitCodeFromList FROM IEVP_InvoiceLine WHERE IEVP_InvoiceID =  " + ievpInvoiceID.ToString();
            var Connection = new OleDbConnection(GlbSettings.DBConnectionString);
            var mDataAdapter = new OleDbDataAdapter(Query, Connection);
            Connection.Open();
            var mlDataSet = new DataSet();
            mDataAdapter.Fill(mlDataSet, "DT");
            Connection.Close();

            return mlDataSet.Tables[0];
        }

        /// <summary>
        /// Returns the tax breakdown rows of one invoice, or an empty table if it has none.
        /// </summary>
        public static System.Data.DataTable IEVP_InvoiceTaxSel(long ievpInvoiceID)
        {
            string Query = "SELECT IEVP_InvoiceTaxID, IEVP_InvoiceID, TaxAmount, TaxCategoryID, TaxCategoryPercent, TaxCategoryTaxTypeCode, TaxableAmount, TaxExemptionReason FROM IEVP_InvoiceTax WHERE IEVP_InvoiceID =  " + ievpInvoiceID.ToString();
            var Connection = new OleDbConnection(GlbSettings.DBConnectionString);
            var mDataAdapter = new OleDbDataAdapter(Query, Connection);
            Connection.Open();
            var mlDataSet = new DataSet();
            mDataAdapter.Fill(mlDataSet, "DT");
            Connection.Close();

            return mlDataSet.Tables[0];
        }

        /// <summary>
        /// Returns allowance and charge rows at invoice level, keyed by invoice ID.
        /// </summary>
        public static System.Data.DataTable IEVP_InvoiceAllowanceChargeSel(long ievpInvoiceID)
        {
            string Query = "SELECT AllowanceChargeReason, AllowanceChargeReasonCode, Amount, BaseAmount, ChargeIndicator, IEVP_InvoiceAllowanceChargeID, IEVP_InvoiceID, MultiplierFactorNumeric, TaxCategoryPercent FROM IEVP_InvoiceAllowanceCharge WHERE IEVP_InvoiceID = " + ievpInvoiceID.ToString();
            var Connection = new OleDbConnection(GlbSettings.DBConnectionString);
            var mDataAdapter = new OleDbDataAdapter(Query, Connection);
            Connection.Open();
            var mlDataSet = new DataSet();
            mDataAdapter.Fill(mlDataSet, "DT");
            Connection.Close();

            return mlDataSet.Tables[0];
        }

        /// <summary>
        /// Returns allowance and charge rows for one invoice line, so it takes a line ID rather
        /// than an invoice ID.
        /// </summary>
        public static System.Data.DataTable IEVP_InvoiceLineAllowanceChargeSel(long ievpInvoiceLineID)
        {
            string Query = "SELECT IEVP_InvoiceLineAllowanceChargeID, IEVP_InvoiceLineID, BaseAmount, ID, ChargeIndicator, MultiplierFactorNumeric, Amount, AllowanceChargeReasonCode, AllowanceChargeReason, TaxCategoryPercent FROM IEVP_InvoiceLineAllowanceCharge WHERE IEVP_InvoiceLineID = " + ievpInvoiceLineID.ToString();
            var Connection = new OleDbConnection(GlbSettings.DBConnectionString);
            var mDataAdapter = new OleDbDataAdapter(Query, Connection);
            Connection.Open();
            var mlDataSet = new DataSet();
            mDataAdapter.Fill(mlDataSet, "DT");
            Connection.Close();

            return mlDataSet.Tables[0];
        }

        /// <summary>
        /// Records an import outcome. It sets status, message and UID on the IEVP_Invoice row, then
        /// copies the same UID onto the VPirkimai row whose IDokID equals that invoice's OrigDocID.
        /// </summary>
        public static void IEVP_InvoiceImportResultsApp(long ievpInvoiceID, bool? err, string errorMessage, string invoiceUID)
        {
            int StatusID = 0;
            // Only err == false gives 2. Both true and null give 3, because a null bool? compared
            // with false is false.
            if (err == false)
            {
                StatusID = 2;
            }
            else
            {
                StatusID = 3;
            }

            // An empty message becomes one space, so with no UID the stored message is never an
            // empty string.
            if (errorMessage == "")
            {
                errorMessage = " ";
            }
            // A null invoiceUID also passes this test and yields the prefix "[] ". Example:
            // invoiceUID "ABC" with errorMessage "" gives "[ABC]  ", which ends in the space added
            // above.
            if (invoiceUID != "")
            {
                errorMessage = "[" + invoiceUID + "] " + errorMessage;
            }

            // OLE DB binds ? placeholders by position and ignores parameter names. The parameters
            // must therefore be added in the order ErrorMessage, then InvoiceUID.
            string Query = "UPDATE IEVP_Invoice SET ErrorMessage = ?, StatusID = "+StatusID.ToString()+", InvoiceUID = ? WHERE IEVP_InvoiceID = " + ievpInvoiceID.ToString();
            var Connection = new OleDbConnection(GlbSettings.DBConnectionString);
            var Command = new OleDbCommand(Query, Connection);
            Command.Parameters.AddWithValue("@ErrorMessage", errorMessage.ToString());
            // A null UID is stored as an empty string.
            Command.Parameters.AddWithValue("@InvoiceUID", invoiceUID ?? "");
            Connection.Open();
            Command.ExecuteNonQuery();
            Connection.Close();

            // This runs after the first update, on a second connection. If no IEVP_Invoice row
            // matches, the subquery returns nothing and no VPirkimai row is changed.
            string Query2 = "UPDATE VPirkimai SET InvoiceUID = ? WHERE IDokID = (SELECT TOP 1 OrigDocID FROM IEVP_Invoice WHERE IEVP_InvoiceID = " + ievpInvoiceID.ToString() + ")";
            var Connection2 = new OleDbConnection(GlbSettings.DBConnectionString);
            var Command2 = new OleDbCommand(Query2, Connection2);
            Command2.Parameters.AddWithValue("@InvoiceUID", invoiceUID ?? "");
            Connection2.Open();
            Command2.ExecuteNonQuery();
            Connection2.Close();
        }

        /// <summary>
        /// Applies one reported state to both VPirkimai and IEVP_Invoice, matching rows by
        /// InvoiceUID. A recognised state also sets BusenaID and Busena, and StatusID, to 11–18. An
        /// unrecognised one updates only the comment, system, date and message columns.
        /// </summary>
        public static void IEVP_InvoiceStatesChangesApp(string invoiceUID, string state, DateTime date, string system, string note)
        {
            int? BusenaID = null;
            string Busena = "";
            // Matching ignores case. A null state throws here, before any update runs.
            switch (state.ToUpper())
            {
                case "PROVIDED":
                    BusenaID = 11; //Pateikta
                    Busena = "Pateikta (SABIS)";
                    break;
                case "CHECKED":
                    BusenaID = 12; //tikrinama
                    Busena = "Tikrinama (SABIS)";
                    break;
                case "APPROVED":
                    BusenaID = 13; //Patvirtinta
                    Busena = "Patvirtinta (SABIS)";
                    break;
                case "RETURNED_TO_SUPPLIER":
                    BusenaID = 14; //Grąžinta tikslinimui
                    Busena = "Grąžinta tikslinimui (SABIS)";
                    break;
                case "RETURNED_TO_BUYER":
                    BusenaID = 15; //Grąžinta tikrinimui
                    Busena = "Grąžinta tikrinimui (SABIS)";
                    break;
                case "ACCEPTED":
                    BusenaID = 16; //Priimta
                    Busena = "Priimta (SABIS)";
                    break;
                case "REJECTED":
                    BusenaID = 17; //Atmesta
                    Busena = "Atmesta (SABIS)";
                    break;
                case "PAYDED":
                    BusenaID = 18; //Apmokėta
                    Busena = "Apmokėta (SABIS)";
                    break;
                // Unknown states leave the Busena label empty, so the texts built below carry no
                // label.
                default:
                    BusenaID = null;
                    Busena = "";
                    break;
            }

            string paBusenaIDUpd = "";
            string paBusenaUpd = "";
            // The BusenaID and Busena assignments are appended only for a recognised state, so an
            // unknown state leaves those columns unchanged.
            if (BusenaID != null)
            {
                paBusenaIDUpd = ", BusenaID = "+ BusenaID.ToString();
                // The label is put straight into the SQL in single quotes. It is always one of the
                // fixed strings set in the switch above.
                paBusenaUpd = ", Busena = '"+Busena+"'";
            }

            string paPar1 = "";
            // For UID "U1", state APPROVED and note "x", this gives "[U1] Patvirtinta (SABIS) - x
            // (yyyy-MM-dd HH:mm)". For an unknown state with an empty note it gives "[U1]  (…)",
            // with two spaces.
            paPar1 = "["+ invoiceUID.ToString() +"] " + Busena;

            if (note != "")
            {
                paPar1 = paPar1 + " - "+note;
            }
            paPar1 = paPar1 + " (" + date.ToString("yyyy-MM-dd HH:mm")+")";

            // The placeholders run BusenosKomentaras, BusenosSistema, Par1, then InvoiceUID in the
            // WHERE clause, and the parameter adds must follow that order. BusenosData is written
            // as minute-precision text, so seconds are lost.
            string Query = "UPDATE VPirkimai SET " +
                    "  BusenosKomentaras = ?" +
                    ", BusenosSistema = ?" +
                    ", BusenosData = '" + date.ToString("yyyy-MM-dd HH:mm") + "'"+
                    ", Par1 = ?" +
                    paBusenaIDUpd +
                    paBusenaUpd +
                " WHERE InvoiceUID = ?";

            var Connection = new OleDbConnection(GlbSettings.DBConnectionString);
            var Command = new OleDbCommand(Query, Connection);
            // note and system must be non-null, because ToString on null throws.
            Command.Parameters.AddWithValue("@BusenosKomentaras", note.ToString());
            Command.Parameters.AddWithValue("@BusenosSistema", system.ToString());
            Command.Parameters.AddWithValue("@Par1", paPar1);
            Command.Parameters.AddWithValue("@InvoiceUID", invoiceUID.ToString());
            Connection.Open();
            Command.ExecuteNonQuery();
            Connection.Close();

            // This is built the same way as paPar1, so both tables get identical text.
            string ErrorMessageUpd = "";
            ErrorMessageUpd = "[" + invoiceUID.ToString() + "] " + Busena;

            if (note != "")
            {
                ErrorMessageUpd = ErrorMessageUpd + " - " + note;
            }
            ErrorMessageUpd = ErrorMessageUpd + " (" + date.ToString("yyyy-MM-dd HH:mm") + ")";

            // The trailing comma and space join this optional assignment to the ErrorMessage
            // assignment that always follows.
            string StatusIDUpd = "";
            if (BusenaID != null)
            {
                StatusIDUpd = "StatusID = " + BusenaID.ToString() + ", ";
            }
            // This matches only rows whose InvoiceUID was set earlier, for example by
            // IEVP_InvoiceImportResultsApp.
            string Query2 = "UPDATE IEVP_Invoice SET " + StatusIDUpd + "ErrorMessage = ?" + " WHERE InvoiceUID = ?";
            var Connection2 = new OleDbConnection(GlbSettings.DBConnectionString);
            var Command2 = new OleDbCommand(Query2, Connection2);
            Command2.Parameters.AddWithValue("@ErrorMessage", ErrorMessageUpd);
            Command2.Parameters.AddWithValue("@InvoiceUID", invoiceUID.ToString());
            Connection2.Open();
            Command2.ExecuteNonQuery();
            Connection2.Close();
        }

        /// <summary>
        /// Returns null when the IEVP_Par row with ID 1 is missing, in which case ExecuteScalar
        /// gives null, or when its LastStatesChangesOn column holds DBNull.
        /// </summary>
        public static DateTime?  GetLastStatesChangesOn()
        {
            DateTime? LastStatesChangesOn = null;

            string Query = "SELECT TOP 1 LastStatesChangesOn FROM IEVP_Par WHERE IEVP_ParID = 1";
            var Connection = new OleDbConnection(GlbSettings.DBConnectionString);
            var Command = new OleDbCommand(Query, Connection);
            Connection.Open();
            var lastStatesChangesOn = Command.ExecuteScalar();
            if (lastStatesChangesOn != null && lastStatesChangesOn != DBNull.Value)
            {
                // The direct cast requires the column value to be a DateTime.
                LastStatesChangesOn = (DateTime)lastStatesChangesOn;
            }
            Connection.Close();

            return LastStatesChangesOn; 
        }


        /// <summary>
        /// The timestamp is written as yyyy-MM-dd HH:mm text, so a later GetLastStatesChangesOn
        /// returns queryOn cut down to the minute.
        /// </summary>
        public static void LastStatesChangeOnUpd(DateTime queryOn)
        {
            string Query = "UPDATE IEVP_Par SET LastStatesChangesOn = '" + queryOn.ToString("yyyy-MM-dd HH:mm") + "' WHERE IEVP_ParID = 1";
            var Connection = new OleDbConnection(GlbSettings.DBConnectionString);
            var Command = new OleDbCommand(Query, Connection);
            Connection.Open();
            Command.ExecuteNonQuery();
            Connection.Close();
        }
    }  
}
