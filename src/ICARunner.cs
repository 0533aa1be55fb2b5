/*
 * Chooses a launch path and runs it through the ILaunchMode it is given. A failed software check
 * returns its result before any launch starts. The ICA file is launched at once, without lease
 * arguments, when launchICAOnly is set, clInfo is null, or the lease is unsupported or not
 * preferred. Otherwise a lease launch runs first; any result but Success is traced, then the
 * workspace reconnect runs and an ICA file launch follows.
 */
using System;
using System.Collections.Generic;
using Analytics;
using EvriVan.Contracts;
using EvriVan.Models;
using Lanrora.BaseClassLibrary;
using Lanrora.BaseClassLibrary.ConnectionLease;
using Lanrora.Logger;
using Lanrora.Model;

namespace EvriVan
{
    /// <summary>
    /// Runs an ICA launch: through the connection lease when the resource supports one and prefers
    /// it, falling back to the ICA file when that fails; else through the ICA file.
    /// </summary>
    public static class ICARunner
    {
        public static LaunchResult Launch(LaunchArgs launchArgs, ILaunchMode mode, Action<IProvider> postCLExpired, ICLInfo clInfo,
            ICtxAnalytics ctxAnalytics, LaunchHelper launchHelper, string storeBrowseCmd, bool launchICAOnly, Action resumeICALaunch)
        {
            LaunchResult result = launchHelper.CheckForMissingSoftware();
            if (result != LaunchResult.Success)
            {
                return result;
            }

            if (launchICAOnly || clInfo == null || !clInfo.LeaseSupported || clInfo.Preference != LaunchPreference.ConnectionLease)
            {
                return mode.LaunchViaICAFile(launchArgs);
            }

            IProvider store = launchArgs.BaseLaunchArgs.Store;
            // Built once and reused by the ICA file fallback, so both calls carry the same
            // transaction id and the lease folder of this store and user.
            var clLaunchArgs = new Dictionary<string, string>
            {
                { "CL_CORRELATIONID", launchArgs.LaunchContext.TransactionId },
                { "CL_CLSYNCFOLDER", ConfigUtils.GetConnectionLeaseFolderForStoreAndUser(store.StoreGuid, store.UserGuid) },
                { "CL_RESOURCEKEY", clInfo.ResourceKey },
                { "CL_DISPLAYNAME", clInfo.DisplayName }
            };
            result = mode.LaunchViaConnectionLease(new CLLauncher(), launchArgs.BaseLaunchArgs, clLaunchArgs);
            if (result == LaunchResult.Success)
            {
                return result;
            }

            Tracer.ConnectionLeasing.Trace($"{launchArgs.LaunchContext.TransactionId}: lease launch ended with {result}, falling back to the ICA file");
            // The reconnect's result is dropped; the caller gets the fallback's result.
            mode.ReconnectToWorkspaceOnCLExpired(store, postCLExpired);
            return mode.LaunchViaICAFile(launchArgs, clLaunchArgs);
        }
    }
}
