/*
 * Declares one lookup of an ErrorInfo by component name and error code.
 */
namespace EvriVan
{
    public interface IErrorMapper
    {
        ErrorInfo GetErrorInfo(string errorComponent, string componentErrorCode);
    }
}
