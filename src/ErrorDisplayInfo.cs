/*
 * Nine string properties, each with a public getter and setter and no default or check, so any of
 * them stays null until a caller sets it.
 */
namespace EvriVan
{
    /// <summary>
    /// What the error screen shows for a failed launch.
    /// </summary>
    public class ErrorDisplayInfo
    {
        public string ErrorMessage { get; set; }
        public string ErrorTitle { get; set; }
        public string ErrorCode { get; set; }
        public string CancellationReason { get; set; }
        public string CancellationReasonText { get; set; }
        public string Recommendation { get; set; }
        public string Remedy { get; set; }
        public string ErrorComponentName { get; set; }
        public string ComponentErrorCode { get; set; }
    }
}
