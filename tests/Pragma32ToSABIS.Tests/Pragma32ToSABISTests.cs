using System.Xml.Linq;
using Pragma32ToSABIS.DataAccess;
using Xunit;

namespace Pragma32ToSABIS.Tests
{
    public class JobTests
    {
        private static readonly XNamespace Cac = "urn:oasis:names:specification:ubl:schema:xsd:CommonAggregateComponents-2";
        private static readonly XNamespace Cbc = "urn:oasis:names:specification:ubl:schema:xsd:CommonBasicComponents-2";

        /// <summary>
        /// SQLite integers come back as long and NULL comes back as DBNull.Value, which is why the
        /// assertions compare with 2L or DBNull.Value.
        /// </summary>
        private static object? Invoice(Pragma pragma, string column, int id = 1) =>
            pragma.Scalar("SELECT " + column + " FROM IEVP_Invoice WHERE IEVP_InvoiceID = " + id);

        private static XElement Received(Pragma pragma, int id) =>
            XDocument.Parse(pragma.Sabis.Invoices[(string)Invoice(pragma, "InvoiceUID", id)!]).Root!;

        [Fact]
        public void PostInvoice_SendsEachInvoiceAndStoresItsUID()
        {
            using var pragma = new Pragma(Pragma.SampleRows);
            // The arguments are the command, a version string and the invoice IDs separated by
            // semicolons; 0 is the expected exit code.
            Assert.Equal(0, pragma.Run(new[] { "PostInvoice", "1.0.0.0", "1;2" }));

            foreach (int id in new[] { 1, 2 })
            {
                Assert.Equal(2L, Invoice(pragma, "StatusID", id));
                // In the sample rows, IEVP_Invoice row n belongs to VPirkimai IDokID 100 + n, so
                // both rows must hold the same UID.
                Assert.Equal(Invoice(pragma, "InvoiceUID", id), pragma.Scalar("SELECT InvoiceUID FROM VPirkimai WHERE IDokID = " + (100 + id)));
            }
            Assert.NotEqual(Invoice(pragma, "InvoiceUID", 1), Invoice(pragma, "InvoiceUID", 2));
            XElement invoice = Received(pragma, 1);
            Assert.Equal("PRK-0001", (string?)invoice.Element(Cbc + "ID"));
            Assert.Equal(2, invoice.Elements(Cac + "InvoiceLine").Count());
            Assert.Equal("171.00", (string?)invoice.Element(Cac + "LegalMonetaryTotal")!.Element(Cbc + "PayableAmount"));
        }

        [Fact]
        public void PutInvoice_ResendsAnInvoiceUnderItsUID()
        {
            using var pragma = new Pragma(Pragma.SampleRows);
            pragma.Run(new[] { "PostInvoice", "1.0.0.0", "1" });
            object? uid = Invoice(pragma, "InvoiceUID");

            Assert.Equal(0, pragma.Run(new[] { "PutInvoice", "1.0.0.0", "1" }));
            Assert.Equal(uid, Invoice(pragma, "InvoiceUID"));
            Assert.Equal(2L, Invoice(pragma, "StatusID"));
            Assert.Single(pragma.Sabis.Invoices);
        }

        [Fact]
        public void GetInvoiceStatesChanges_WritesTheStatesBack()
        {
            // LastStatesChangesOn starts at a fixed value, so the test can tell whether a run
            // moved it.
            using var pragma = new Pragma(Pragma.SampleRows + "UPDATE IEVP_Par SET LastStatesChangesOn = '2024-06-01 00:00';");
            pragma.Run(new[] { "PostInvoice", "1.0.0.0", "1" });

            // A state that can't be stored (the row is locked) is asked for again on the next run.
            pragma.Execute("CREATE TRIGGER locked BEFORE UPDATE ON VPirkimai BEGIN SELECT RAISE(ABORT, 'locked'); END;");
            // The trigger makes each VPirkimai update fail. The test expects the starting point to
            // stay unchanged so that the next run asks again.
            pragma.Run(new[] { "GetInvoiceStatesChanges", "1.0.0.0" });
            Assert.Equal("2024-06-01 00:00", pragma.Scalar("SELECT LastStatesChangesOn FROM IEVP_Par"));
            pragma.Execute("DROP TRIGGER locked;");

            Assert.Equal(0, pragma.Run(new[] { "GetInvoiceStatesChanges", "1.0.0.0" }));
            Assert.Equal(11L, pragma.Scalar("SELECT BusenaID FROM VPirkimai WHERE IDokID = 101"));
            Assert.Equal("Pateikta (SABIS)", pragma.Scalar("SELECT Busena FROM VPirkimai WHERE IDokID = 101"));
            Assert.Equal(11L, Invoice(pragma, "StatusID"));
            DateTime storedOn = DateTime.Parse((string)pragma.Scalar("SELECT LastStatesChangesOn FROM IEVP_Par")!);
            // The stored starting point must now be close to the time of the run, which shows it
            // was advanced after the states were written.
            Assert.True(DateTime.Now - storedOn < TimeSpan.FromMinutes(2));
        }

        [Fact]
        public void TermMode_FormsTheInvoiceButSendsNothing()
        {
            using var pragma = new Pragma(Pragma.SampleRows);
            Assert.Equal(0, pragma.Run(new[] { "PostInvoice", "1.0.0.0", "1", "TERM" }));
            Assert.Empty(pragma.Sabis.Invoices);
            Assert.Equal(1L, Invoice(pragma, "StatusID"));
            Assert.Equal(DBNull.Value, Invoice(pragma, "InvoiceUID"));
        }

        [Fact]
        public void LogToTmpFile_WritesRequestAndResponseToLogs()
        {
            // The Logs folder is deleted first, so Assert.Single counts only the files written by
            // this run, named with the command and the invoice ID.
            string logs = Path.Combine(AppContext.BaseDirectory, "Logs");
            if (Directory.Exists(logs))
                Directory.Delete(logs, true);
            using var pragma = new Pragma(Pragma.SampleRows);
            pragma.Run(new[] { "PostInvoice", "1.0.0.0", "2" }, logToTmpFile: true);

            foreach (string name in new[] { "Request.xml", "Request.json", "Response.json" })
                Assert.Single(Directory.GetFiles(logs, "*_PostInvoice_2_" + name));
        }

        /// <summary>
        /// The params array takes the InlineData values after the first, so the first row runs with
        /// no arguments at all. The expected codes are -6 for no arguments, an older version, an
        /// unknown command or a non-numeric ID, and -5 for an empty ID list.
        /// </summary>
        [Theory]
        [InlineData(-6)]
        [InlineData(-6, "PostInvoice", "0.9.0.0", "1")]
        [InlineData(-6, "SendInvoice", "1.0.0.0", "1")]
        [InlineData(-5, "PostInvoice", "1.0.0.0", "")]
        [InlineData(-6, "PostInvoice", "1.0.0.0", "A1")]
        public void CommandLine_WrongArgumentsGiveTheirCodes(int expected, params string[] args)
        {
            using var pragma = new Pragma(Pragma.SampleRows);
            Assert.Equal(expected, pragma.Run(args));
            Assert.Empty(pragma.Sabis.Invoices);
        }

        [Fact]
        public void MissingSettingsFile_GivesMinus9()
        {
            using var pragma = new Pragma(Pragma.SampleRows);
            // Start is called instead of Run, so no settings file is written; the one deleted here
            // may have been left by an earlier test.
            File.Delete(Path.Combine(AppContext.BaseDirectory, "appsettings.json"));
            Assert.Equal(-9, Pragma.Start(new[] { "PostInvoice", "1.0.0.0", "1" }));
        }

        [Theory]
        [InlineData("wrong-secret", "", "Error: Empty token")]
        [InlineData(Pragma.Secret, "UPDATE IEVP_Invoice SET ID = NULL;", "Nenurodytas sąskaitos numeris (cbc:ID)")]
        public void SabisRefusal_IsStoredWithStatus3(string secret, string rows, string error)
        {
            using var pragma = new Pragma(Pragma.SampleRows + rows);
            pragma.Run(new[] { "PostInvoice", "1.0.0.0", "1" }, secret);
            Assert.Equal(3L, Invoice(pragma, "StatusID"));
            Assert.Contains(error, (string)Invoice(pragma, "ErrorMessage")!);
        }

        [Fact]
        public void InvoiceWithoutLines_IsNotSent()
        {
            using var pragma = new Pragma(Pragma.SampleRows + "DELETE FROM IEVP_InvoiceLine WHERE IEVP_InvoiceID = 2;");
            bool? err = null;
            string message = "";
            // SyncInvoiceData reports its outcome through the two ref arguments; an invoice with
            // no lines sets err to true and is never posted.
            new Sync(pragma.ConnectionString).SyncInvoiceData(2, ref err, ref message);
            Assert.True(err);
            Assert.Equal("Negauti sąskaitos - faktūros eilučių duomenys", message);
            Assert.Empty(pragma.Sabis.Invoices);
        }

        /// <summary>
        /// Each SABIS state maps to a BusenaID and a Busena. Lower-case "rejected" is still
        /// expected to map to 17. NEW has no mapping, so BusenaID keeps its starting value 5 and
        /// Busena keeps "Gauta".
        /// </summary>
        [Theory]
        [InlineData("PROVIDED", "", 11, "Pateikta (SABIS)")]
        [InlineData("CHECKED", "", 12, "Tikrinama (SABIS)")]
        [InlineData("APPROVED", "", 13, "Patvirtinta (SABIS)")]
        [InlineData("RETURNED_TO_SUPPLIER", "", 14, "Grąžinta tikslinimui (SABIS)")]
        [InlineData("RETURNED_TO_BUYER", "", 15, "Grąžinta tikrinimui (SABIS)")]
        [InlineData("ACCEPTED", "", 16, "Priimta (SABIS)")]
        [InlineData("rejected", "Trūksta sutarties", 17, "Atmesta (SABIS)")]
        [InlineData("PAYDED", "", 18, "Apmokėta (SABIS)")]
        [InlineData("NEW", "", 5, "")]
        public void InvoiceStatesChangesApp_MapsEachSabisState(string state, string note, long busenaID, string busena)
        {
            // Only these two rows are inserted, without the sample rows. MDBQuery is called
            // statically and relies on the connection string the constructor put into GlbSettings.
            using var pragma = new Pragma("INSERT INTO VPirkimai (IDokID, InvoiceUID, BusenaID, Busena) VALUES (101, '2026/0001', 5, 'Gauta');"
                + "INSERT INTO IEVP_Invoice (IEVP_InvoiceID, InvoiceUID, StatusID) VALUES (1, '2026/0001', 5);");
            MDBQuery.IEVP_InvoiceStatesChangesApp("2026/0001", state, new DateTime(2026, 12, 11, 10, 24, 26), "SABIS", note);

            // The expected text drops the seconds. For example, 10:24:26 with APPROVED and no note
            // gives "[2026/0001] Patvirtinta (SABIS) (2026-12-11 10:24)". A note is added after "
            // - ".
            string text = "[2026/0001] " + busena + (note == "" ? "" : " - " + note) + " (2026-12-11 10:24)";
            Assert.Equal(busenaID, pragma.Scalar("SELECT BusenaID FROM VPirkimai"));
            Assert.Equal(busena == "" ? "Gauta" : busena, pragma.Scalar("SELECT Busena FROM VPirkimai"));
            Assert.Equal(text, pragma.Scalar("SELECT Par1 FROM VPirkimai"));
            Assert.Equal(busenaID, Invoice(pragma, "StatusID"));
            Assert.Equal(text, Invoice(pragma, "ErrorMessage"));
        }

        [Fact]
        public void InvoiceXml_FollowsTheInvoiceData()
        {
            // Invoice 2 gets markup characters, a newline and a backslash, which must come back
            // unchanged after the posted XML is parsed.
            using var pragma = new Pragma(Pragma.SampleRows + "UPDATE IEVP_Invoice SET AccountingSupplierName = 'A & B <C>', [Note] = 'Eilutė 1' || char(10) || 'C:\\Pragma' WHERE IEVP_InvoiceID = 2;");
            pragma.Run(new[] { "PostInvoice", "1.0.0.0", "1;2" });
            XElement full = Received(pragma, 1), plain = Received(pragma, 2);

            // Invoice 1 has two lines, with tax categories S and Z, and the tax subtotals must
            // list the same categories in the same order.
            Assert.Equal(new[] { "S", "Z" }, full.Elements(Cac + "InvoiceLine").Select(l => (string)l.Descendants(Cac + "ClassifiedTaxCategory").Single().Element(Cbc + "ID")!));
            Assert.Equal(new[] { "S", "Z" }, full.Descendants(Cac + "TaxSubtotal").Select(t => (string)t.Element(Cac + "TaxCategory")!.Element(Cbc + "ID")!));
            Assert.Single(full.Element(Cac + "AccountingSupplierParty")!.Descendants(Cac + "PartyTaxScheme"));
            Assert.NotNull(full.Element(Cac + "Delivery"));
            Assert.NotNull(full.Element(Cac + "PayeeParty"));
            Assert.Equal("95", (string?)full.Element(Cac + "InvoiceLine")!.Element(Cac + "AllowanceCharge")!.Element(Cbc + "AllowanceChargeReasonCode"));

            // For invoice 2, these optional parts must be left out entirely, not written as empty
            // elements.
            Assert.Empty(plain.Element(Cac + "AccountingSupplierParty")!.Descendants(Cac + "PartyTaxScheme"));
            Assert.Null(plain.Element(Cac + "Delivery"));
            Assert.Null(plain.Element(Cac + "PayeeParty"));
            Assert.Equal("A & B <C>", (string?)plain.Descendants(Cbc + "RegistrationName").First());
            Assert.Equal("Eilutė 1\nC:\\Pragma", (string?)plain.Element(Cbc + "Note"));
            Assert.Null(plain.Descendants(Cac + "Item").Single().Element(Cbc + "Description"));
        }
    }
}
