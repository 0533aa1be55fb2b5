/*
 * Answers the native error mapper's localization lookups by tracing the key and always returning
 * an empty string.
 */
using Lanrora.Logger;
using LibCtxErrormapperWinManagedInterop;

namespace EvriVan
{
    public class LocalizationParameterDelegate : ICtxLocalizationParameterDelegateCli
    {
        public string LocalizedParameterValueForKey(string key)
        {
            Tracer.Launch.Trace("LocalizedParameterValueForKey: Key - " + key);
            return string.Empty;
        }
    }
}
