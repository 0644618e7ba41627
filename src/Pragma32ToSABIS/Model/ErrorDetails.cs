/*
 * Carries one error message string in a property named errorText.
 */
namespace Pragma32ToSABIS.Model
{
    public class ErrorDetails
    {
        public string errorText { get; set; }
    }
}
