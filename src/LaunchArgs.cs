/*
 * Holds launch arguments in two layers: LaunchArgs builds a BaseLaunchArgs from its constructor's
 * values and keeps the ICA-only values beside it. A caller can then pass on just the shared layer,
 * as ICARunner does for the lease launch.
 */
using Lanrora.Model;
using EvriVan.Models;

namespace EvriVan
{
    /// <summary>
    /// The arguments of a launch that every launch path needs.
    /// </summary>
    public class BaseLaunchArgs
    {
        public BaseLaunchArgs(IProvider store, IGlobalState state, IResource optResource, LaunchProgressUI launchProgressUI, uint launchId, string obrotroId)
        {
            Store = store;
            State = state;
            OptResource = optResource;
            LaunchProgressUI = launchProgressUI;
            LaunchId = launchId;
            ObrotroId = obrotroId;
        }

        public IProvider Store { get; }
        public IGlobalState State { get; }
        public IResource OptResource { get; }
        /// <summary>
        /// Of the shared layer, only the progress view and launch id can be replaced after
        /// construction; the store, state, resource and ObrotroId stay fixed.
        /// </summary>
        public LaunchProgressUI LaunchProgressUI { get; set; }
        public uint LaunchId { get; set; }
        public string ObrotroId { get; }
    }

    /// <summary>
    /// The arguments of an ICA launch.
    /// </summary>
    public class LaunchArgs
    {
        public LaunchArgs(IProvider store, IGlobalState state, string resourceId, Program.ReconnectAction icaReconnectAction, IResource optResource,
            bool isRequestForPreLaunch, LaunchProgressUI launchProgressUI, uint launchId, LaunchContext launchContext, string iconPath)
        {
            // launchContext must not be null: its ObrotroId is read here, before the context
            // itself is stored.
            BaseLaunchArgs = new BaseLaunchArgs(store, state, optResource, launchProgressUI, launchId, launchContext.ObrotroId);
            ResourceId = resourceId;
            // Null when no resource is given.
            ResourceName = optResource?.FriendlyName;
            IcaReconnectAction = icaReconnectAction;
            IsRequestForPreLaunch = isRequestForPreLaunch;
            LaunchContext = launchContext;
        }

        public BaseLaunchArgs BaseLaunchArgs { get; }
        public string ResourceId { get; }
        public string ResourceName { get; }
        public Program.ReconnectAction IcaReconnectAction { get; }
        public bool IsRequestForPreLaunch { get; }
        public LaunchContext LaunchContext { get; }
        /// <summary>
        /// The only value the constructor does not set; it stays null until assigned.
        /// </summary>
        public string OriginalIcaContent { get; set; }
    }
}
