/*
 * Looks up StoreFront error codes through one native error mapper shared by every ErrorMapper
 * instance, and parses the returned text into an ErrorInfo. The mapper is created lazily with
 * double-checked locking. Exceptions at each step are caught, logged and turned into an empty
 * string or a null ErrorInfo.
 */
using Lanrora.Logger;
using LibCtxErrormapperWinManagedInterop;
using System;

namespace EvriVan
{
    // Using .NET lock
    public class ErrorMapper : IErrorMapper
    {
        /// <summary>
        /// Volatile, so the unlocked first check sees a fully published reference from another
        /// thread.
        /// </summary>
        private static volatile CtxErrorMapperCliWrapper _errorMapper = null;
        private static readonly object _syncRoot = new object();

        private static CtxErrorMapperCliWrapper GetOrCreateMapper()
        {
            if (_errorMapper == null)
            {
                lock (_syncRoot)
                {
                    // This second check stops two threads that both passed the outer check from
                    // each creating a mapper.
                    if (_errorMapper == null)
                    {
                        Tracer.Launch.Trace("Creating error mapper instance...");
                        var localizationDelegate = new LocalizationParameterDelegate();
                        var analyticsDelegate = new ErrorAnalyticsDelegate();
                        // If the factory returns null, the field stays null and the next call
                        // tries again.
                        _errorMapper = CtxErrorMapperFactoryCliWrapper.CreateCtxErrorMapper(
                            localizationDelegate, analyticsDelegate, null);
                    }
                }
            }
            return _errorMapper;
        }

        private const string StoreFrontComponent = "storefront";
        
        private string GetStoreFrontErrorInformation(string errorCode)
        {
            try
            {
                Tracer.Launch.Trace("Getting store front error details for code: " + errorCode);
                var errorMapper = GetOrCreateMapper();
                if (errorMapper == null)
                {
                    return string.Empty;
                }

                var errorDetails = errorMapper.GetStoreFrontErrorDetails(errorCode);

                if (string.IsNullOrEmpty(errorDetails))
                {
                    Tracer.Launch.Trace("No error details found for code: " + errorCode);
                }

                // This may be null or empty; GetErrorInfo treats both as no details.
                return errorDetails;
            }
            catch (Exception ex)
            {
                Tracer.Launch.Error(ex, "Error getting store front error details");
                return string.Empty;
            }
        }

        public ErrorInfo GetErrorInfo(string errorComponent, string componentErrorCode)
        {
            ErrorInfo info = null;
            try
            {
                // Only the "storefront" component, compared ignoring case, is looked up; any other
                // component, or null, returns null.
                if (!string.IsNullOrEmpty(errorComponent) && errorComponent.Equals(StoreFrontComponent, StringComparison.OrdinalIgnoreCase))
                {
                    var errorInformation = GetStoreFrontErrorInformation(componentErrorCode);
                    
                    if (!string.IsNullOrEmpty(errorInformation))
                    {
                        Tracer.Launch.Trace("Parsing error details for code: " + componentErrorCode);
                        info = ErrorInfoParser.Parse(errorInformation);
                    }
                }
            }
            catch (Exception ex)
            {
                Tracer.Launch.Error(ex, "Error getting error info");
                info = null;
            }

            return info;
        }
    }
}
