/*
 * Wraps a single invoice UID string in an object.
 */
namespace Pragma32ToSABIS.Model
{
    public class InvoiceUID
    {
        public string invoiceUID { get; set; }
    }
}
