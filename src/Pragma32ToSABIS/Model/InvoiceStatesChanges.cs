/*
 * Pairs one invoice UID with its list of dated state changes.
 */
namespace Pragma32ToSABIS.Model
{
    public class InvoiceStatesChanges
    {
        public List<DataState> dataStates { get; set; }
        public string invoiceUID { get; set; }
    }
}
