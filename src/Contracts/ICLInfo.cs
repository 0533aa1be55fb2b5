using System;
using EvriVan.Models;

namespace EvriVan.Contracts
{
    /// <summary>
    /// Connection lease details of the resource being launched.
    /// </summary>
    public interface ICLInfo
    {
        String ResourceKey { get; }
        Boolean LeaseSupported { get; }
        String LeaseType { get; }
        double LeaseVersion { get; }
        LaunchPreference Preference { get; }
        String DisplayName { get; }
    }
}
