/*
 * Holds a resource's lease settings as read-only values that are checked once in the constructor:
 * a lease counts as supported only when the caller says so, the resource key is not blank and the
 * preference text parses as a LaunchPreference.
 */
using EvriVan.Contracts;
using EvriVan.Models;
using System;

namespace EvriVan
{
    public class CLInfo : ICLInfo
    {
        public CLInfo(string resourceKey,
            string leasePreference, 
            bool leaseSupported,
            string leaseType,
            double leaseVersion,
            string displayName)
        {
            this.ResourceKey = resourceKey;
            this.LeaseSupported = leaseSupported;
            this.LeaseType = leaseType;
            this.LeaseVersion = leaseVersion;

            this.DisplayName = displayName;

            // Parsing ignores case, and on failure preference is the enum's zero value, which is
            // still stored. For example, leaseSupported true with a null preference fails here and
            // ends up false.
            Boolean isParsed = Enum.TryParse(leasePreference, true, out LaunchPreference preference);
            this.Preference = preference;

            if (this.LeaseSupported)
            {
                if (String.IsNullOrWhiteSpace(resourceKey) || !isParsed)
                {
                    this.LeaseSupported = false;
                }
            }
        }

        public String ResourceKey { get; }
        public Boolean LeaseSupported { get; }
        public String LeaseType { get; }
        public double LeaseVersion { get; }
        public LaunchPreference Preference { get; }
        public String DisplayName { get; }
    }
}
