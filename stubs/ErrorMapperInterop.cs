// Stand-in for the native error-mapper library (LibCtxErrormapperWinManagedInterop): looks a
// store-front code up in errormapper.json beside the program, fills {parameters} through the
// localization delegate, reports found or not found through the analytics delegate, and returns the
// "Key: value" lines that ErrorInfoParser reads; an unknown code gives an empty string.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json;

namespace LibCtxErrormapperWinManagedInterop
{
    public interface ICtxLocalizationParameterDelegateCli
    {
        string LocalizedParameterValueForKey(string key);
    }

    public interface ICtxErrorAnalyticsDelegateCli
    {
        void ReportErrorMappingFound(string errorCode, string domain);
        void ReportErrorMappingNotFound(string errorCode, string domain);
    }

    public class CtxErrorMapperCliWrapper
    {
        private const string StoreFrontDomain = "storefront";
        private static readonly string[] Keys = { "Error Message", "Recommendation Message", "Remediation Info", "Remediation Action" };
        private readonly Dictionary<string, Dictionary<string, Dictionary<string, string>>> _data;
        private readonly ICtxLocalizationParameterDelegateCli _localization;
        private readonly ICtxErrorAnalyticsDelegateCli _analytics;

        internal CtxErrorMapperCliWrapper(string dataFile, ICtxLocalizationParameterDelegateCli localization, ICtxErrorAnalyticsDelegateCli analytics)
        {
            _data = JsonConvert.DeserializeObject<Dictionary<string, Dictionary<string, Dictionary<string, string>>>>(File.ReadAllText(dataFile));
            _localization = localization;
            _analytics = analytics;
        }

        public string GetStoreFrontErrorDetails(string errorCode)
        {
            if (!_data.TryGetValue(StoreFrontDomain, out var codes) || !codes.TryGetValue(errorCode, out var entry))
            {
                _analytics.ReportErrorMappingNotFound(errorCode, StoreFrontDomain);
                return string.Empty;
            }
            _analytics.ReportErrorMappingFound(errorCode, StoreFrontDomain);
            var details = new StringBuilder();
            foreach (string key in Keys)
            {
                if (entry.TryGetValue(key, out string text))
                {
                    text = Regex.Replace(text, @"\{(\w+)\}", m => _localization.LocalizedParameterValueForKey(m.Groups[1].Value));
                    details.Append(key).Append(": ").Append(text).Append('\n');
                }
            }
            return details.ToString();
        }
    }

    public static class CtxErrorMapperFactoryCliWrapper
    {
        /// <summary>
        /// A null data file means errormapper.json beside the program.
        /// </summary>
        public static CtxErrorMapperCliWrapper CreateCtxErrorMapper(ICtxLocalizationParameterDelegateCli localization,
            ICtxErrorAnalyticsDelegateCli analytics, string dataFile)
        {
            return new CtxErrorMapperCliWrapper(dataFile ?? Path.Combine(AppContext.BaseDirectory, "errormapper.json"), localization, analytics);
        }
    }
}
