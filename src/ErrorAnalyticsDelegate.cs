/*
 * Receives the native error mapper's reports on whether a code had a mapping in a domain, and only
 * writes each report to the launch trace.
 */
using Lanrora.Logger;
using LibCtxErrormapperWinManagedInterop;

namespace EvriVan
{
    public class ErrorAnalyticsDelegate : ICtxErrorAnalyticsDelegateCli
    {
        public void ReportErrorMappingFound(string errorCode, string domain)
        {
            Tracer.Launch.Trace("Error mapping found for code: " + errorCode + " in domain: " + domain);
        }

        public void ReportErrorMappingNotFound(string errorCode, string domain)
        {
            Tracer.Launch.Trace("Error mapping not found for code: " + errorCode + " in domain: " + domain);
        }
    }
}
