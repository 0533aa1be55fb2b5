/*
 * Turns launch failures into "name:code" strings for reporting. A failure can be a LaunchResult
 * value or a text key, and each is looked up in its own static table. Both methods put the
 * caller's name before the code, separated by a colon.
 */
using Lanrora.BaseClassLibrary.SessionLaunchEvent;
using System.Collections.Generic;

namespace EvriVan;

/// <summary>
/// All members are static. The tables are built on first use and no shown code changes them
/// afterwards.
/// </summary>
public class ErrorCode
{

    /// <summary>
    /// Codes 10001 to 10021 live in this table, and the string table carries on from 10022, so no
    /// code appears twice across the two.
    /// </summary>
    private static Dictionary<LaunchResult, string> _launchResultErrorCodes = new Dictionary<LaunchResult, string>
        {
            // EDisableFileSystemRedirection failed
            { LaunchResult.EDisableFileSystemRedirectionFailed, "PRELAUNCH_ERR-10001" },

            // EEnableFileSystemRedirection failed
            { LaunchResult.EEnableFileSystemRedirectionFailed, "PRELAUNCH_ERR-10002" },

            // EVDACloseSysFileFailed
            { LaunchResult.EVDACloseSysFileFailed, "PRELAUNCH_ERR-10003" },

            // ELaunchProcessCreationFailed
            { LaunchResult.ELaunchProcessCreationFailed, "PRELAUNCH_ERR-10004" },

            // ELaunchProcessMappedStorageFailed
            { LaunchResult.ELaunchProcessMappedStorageFailed, "PRELAUNCH_ERR-10005" },

            // ELaunchProcessConsoleFailed
            { LaunchResult.ELaunchProcessConsoleFailed, "PRELAUNCH_ERR-10006" },

            // ELaunchProcessResourceFailed
            { LaunchResult.ELaunchProcessResourceFailed, "PRELAUNCH_ERR-10007" },

            // ELaunchProcessAuthServerFailed
            { LaunchResult.ELaunchProcessAuthServerFailed, "PRELAUNCH_ERR-10008" },

            // ELaunchProcessCWAStatusFailed
            { LaunchResult.ELaunchProcessCWAStatusFailed, "PRELAUNCH_ERR-10009" },

            // ELaunchProcessRegistryFailed
            { LaunchResult.ELaunchProcessRegistryFailed, "PRELAUNCH_ERR-10010" },

            // ELaunchICAPrincipalExceptionFailed
            { LaunchResult.ELaunchICAPrincipalExceptionFailed, "PRELAUNCH_ERR-10011" },

            // ELaunchEMSRegistryFailed
            { LaunchResult.ELaunchEMSRegistryFailed, "PRELAUNCH_ERR-10012" },

            // ELaunchDecryptPasswordFailed
            { LaunchResult.ELaunchDecryptPasswordFailed, "PRELAUNCH_ERR-10013" },

            // ELaunchExceptionFailed
            { LaunchResult.ELaunchExceptionFailed, "PRELAUNCH_ERR-10014" },

            // ELaunchWindowFailed
            { LaunchResult.ELaunchWindowFailed, "PRELAUNCH_ERR-10015" },

            // ELaunchMessageBoxFailed
            { LaunchResult.ELaunchMessageBoxFailed, "PRELAUNCH_ERR-10016" },

            // ELaunchInversePrincipalFailed
            { LaunchResult.ELaunchInversePrincipalFailed, "PRELAUNCH_ERR-10017" },

            // EFileCopyFailed
            { LaunchResult.EFileCopyFailed, "PRELAUNCH_ERR-10018" },

            // EAccessDenied
            { LaunchResult.EAccessDenied, "PRELAUNCH_ERR-10019" },

            //  ELaunchRTFileNotFound
            { LaunchResult.ELaunchRTFileNotFound, "PRELAUNCH_ERR-10020" },

            {LaunchResult.ELaunchCTERSecDescFailed, "PRELAUNCH_ERR-10021"}

        };

    /// <summary>
    /// Every key here must be lowercase, because GetErrorCode(string) lowercases its argument
    /// before the lookup; a key with capitals could never match.
    /// </summary>
    private static Dictionary<string, string> _errorCodes = new Dictionary<string, string>
        {
            // No matching client installed
            { "noclientinstalled", "PRELAUNCH_ERR-10022" },

            // No CWA installed
            { "nocwa", "PRELAUNCH_ERR-10023" },

            // ICA file retrieval error at reconnection
            { "icafileretrieveerrorreconnection", "PRELAUNCH_ERR-10024" }
        };

    public static string GetErrorCode(LaunchResult result)
    {
        // ToString gives the enum member's name, so EAccessDenied returns
        // "EAccessDenied:PRELAUNCH_ERR-10019". A value missing from the table makes the indexer
        // throw KeyNotFoundException.
        return result.ToString() + ":" + _launchResultErrorCodes[result];
    }

    public static string GetErrorCode(string result)
    {
        // Only the lookup ignores case; the prefix keeps the caller's casing, so "NoCWA" returns
        // "NoCWA:PRELAUNCH_ERR-10023". A null argument throws on ToLowerInvariant, and an unknown
        // key throws KeyNotFoundException.
        return result + ":" + _errorCodes[result.ToLowerInvariant()];
    }


}
