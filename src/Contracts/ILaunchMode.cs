using System;
using System.Collections.Generic;
using Lanrora.BaseClassLibrary.ConnectionLease;
using Lanrora.Model;

namespace EvriVan.Contracts
{
    /// <summary>
    /// The ways a resource can be launched: through a connection lease or through the ICA file.
    /// </summary>
    public interface ILaunchMode
    {
        LaunchResult LaunchViaConnectionLease(CLLauncher clLauncher, BaseLaunchArgs launchArgs, Dictionary<string, string> clLaunchArgs);

        LaunchResult LaunchViaICAFile(LaunchArgs launchArgs, Dictionary<string, string> clLaunchArgs = null);

        LaunchResult ReconnectToWorkspaceOnCLExpired(IProvider store, Action<IProvider> postCLExpired);
    }
}
