// Stand-in for the product's settings library (Lanrora.BaseClassLibrary.Config and ConfigUtils):
// each value is read from the registry stand-in, first under HKEY_CURRENT_USER then under
// HKEY_LOCAL_MACHINE (Software\Obrotro\Lanrora), else its default.
using System;
using System.IO;
using Microsoft.Win32;

namespace Lanrora.BaseClassLibrary
{
    public enum ICALaunchMethod
    {
        Off,
        On
    }

    public static class Config
    {
        private const string SettingsKey = @"Software\Obrotro\Lanrora";

        public const string propertyAuthDomain = "AuthDomain";
        public const string SupportabilityPrefix = "[Supportability]";
        public const string SupportabilityLaunch = "[Launch]";
        public const string SupportabilityWebApps = "[WebApps]";

        private static object Read(string name)
        {
            return Registry.GetValue(@"HKEY_CURRENT_USER\" + SettingsKey, name, null)
                ?? Registry.GetValue(@"HKEY_LOCAL_MACHINE\" + SettingsKey, name, null);
        }

        private static bool Flag(string name, bool defaultValue)
        {
            object value = Read(name);
            return value == null ? defaultValue : Convert.ToInt32(value) != 0;
        }

        private static int Number(string name, int defaultValue)
        {
            object value = Read(name);
            return value == null ? defaultValue : Convert.ToInt32(value);
        }

        private static string Text(string name, string defaultValue)
        {
            return Read(name)?.ToString() ?? defaultValue;
        }

        /// <summary>
        /// Defaults to the connection-manager stand-in built beside the program.
        /// </summary>
        public static string CitrixICAPath => Text("CitrixICAPath", Path.Combine(AppContext.BaseDirectory, "ReceiverShim.dll"));
        public static ICALaunchMethod ICALaunchMethod => Flag("ICALaunchMethod", true) ? ICALaunchMethod.On : ICALaunchMethod.Off;
        public static bool PublishSafeContent => Flag("PublishSafeContent", true);
        public static bool PublishUnsafeContent => Flag("PublishUnsafeContent", false);
        public static bool AADSSOEnabled => Flag("AADSSOEnabled", false);
        public static bool AuthmanLiteSupported => Flag("AuthmanLiteSupported", false);
        public static bool IsLaunchCEBFromWSUIEnabled => Flag("IsLaunchCEBFromWSUIEnabled", false);
        public static bool IsNewLaunchExpEnabled => Flag("IsNewLaunchExpEnabled", false);
        public static bool IsNewLaunchExperienceForSFEnabled => Flag("IsNewLaunchExperienceForSFEnabled", false);
        public static bool PersistentICAEnabled => Flag("PersistentICAEnabled", false);
        public static string PersistICAConfiguredApp => Text("PersistICAConfiguredApp", string.Empty);
        public static int MaxRetryCountForPersistentICA => Number("MaxRetryCountForPersistentICA", 3);
        public static int ProgressUIDisplayTimeout => Number("ProgressUIDisplayTimeout", 30);
        public static bool SupportWorkspaceControl => Flag("SupportWorkspaceControl", false);
        public static bool WorkspaceControlReconnectionPromptEnabled => Flag("WorkspaceControlReconnectionPromptEnabled", false);
        public static string DesktopViewerWindowName => Text("DesktopViewerWindowName", "Desktop Viewer");
    }

    public static class ConfigUtils
    {
        /// <summary>
        /// The lease folder of a store and user: .evrivan/leases/&lt;store guid&gt;/&lt;user guid&gt; in the
        /// user's profile folder.
        /// </summary>
        public static string GetConnectionLeaseFolderForStoreAndUser(string storeGuid, string userGuid)
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".evrivan", "leases", storeGuid, userGuid);
        }

        public static bool IsConnectionLeaseFolderForStoreAndUserPresent(string storeGuid, string userGuid)
        {
            return Directory.Exists(GetConnectionLeaseFolderForStoreAndUser(storeGuid, userGuid));
        }

        public static string GetDefaultLogonPointBySrIdFromRegistry(string serviceRecordId)
        {
            return Registry.GetValue(@"HKEY_CURRENT_USER\Software\Obrotro\Lanrora\Sites\" + serviceRecordId, "DefaultLogonPoint", null) as string;
        }

        /// <summary>
        /// A resource id is "&lt;store&gt;.&lt;internal id&gt;"; the part after the first dot is returned.
        /// </summary>
        public static string GetInternalResourceId(string resourceId)
        {
            int dot = resourceId.IndexOf('.');
            return dot < 0 ? resourceId : resourceId.Substring(dot + 1);
        }
    }
}
