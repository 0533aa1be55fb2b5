/*
 * Container for four fields filled by ErrorInfoParser; any field with no matching line stays null.
 */
namespace EvriVan
{
    public class ErrorInfo
    {
        public string ErrorMessage { get; set; }
        public string RecommendationMessage { get; set; }
        public string RemediationInfo { get; set; }
        public string RemediationAction { get; set; }
    }
}
