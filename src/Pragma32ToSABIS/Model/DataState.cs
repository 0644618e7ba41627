/*
 * One dated state change with its reporting system and a note that defaults to empty.
 */
namespace Pragma32ToSABIS.Model
{
    public class DataState
    {
        public DateTime date { get; set; }
        public string state { get; set; }
        public string system { get; set; }
        public string note { get; set; } = "";
    }
}
