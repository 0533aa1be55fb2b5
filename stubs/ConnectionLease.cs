// Stand-in for the connection-lease engine (Lanrora.BaseClassLibrary.ConnectionLease): the lease of
// a resource key is the file <key>.lease in the store's and user's lease folder; a missing one is an
// error, a present one is launched like an ICA file through the project's CCM.Launch, and the
// progress handler registered for the launch box gets its resolution event.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using EvriVan;
using Lanrora.BaseClassLibrary.CustomException;
using Lanrora.Logger;

namespace Lanrora.BaseClassLibrary.ConnectionLease
{
    public class CLResolutionEventArgs : EventArgs
    {
        public enum CLResolutionState
        {
            Now,
            Earlier,
            Recently
        }

        public CLResolutionEventArgs(CLResolutionState state)
        {
            this.state = state;
        }

        public CLResolutionState state { get; }
    }

    public class ProgressUIHandler
    {
        private static readonly Dictionary<uint, ProgressUIHandler> _handlers = new Dictionary<uint, ProgressUIHandler>();
        private uint _tryCount;

        public ProgressUIHandler(int displayTimeoutSeconds)
        {
        }

        public event EventHandler<CLResolutionEventArgs> OnCLResolutionEvent;

        public long CLSessionId { get; private set; }

        public uint GetCLResolutionTryCount() => _tryCount;

        public static void Add(uint launchBoxId, ProgressUIHandler handler)
        {
            lock (_handlers)
            {
                _handlers[launchBoxId] = handler;
            }
        }

        public static void SetCLSessionId(uint launchBoxId, long sessionId)
        {
            if (Find(launchBoxId) is ProgressUIHandler handler)
            {
                handler.CLSessionId = sessionId;
            }
        }

        internal static ProgressUIHandler Find(uint launchBoxId)
        {
            lock (_handlers)
            {
                return _handlers.TryGetValue(launchBoxId, out ProgressUIHandler handler) ? handler : null;
            }
        }

        internal void Resolve(CLResolutionEventArgs.CLResolutionState state)
        {
            _tryCount++;
            OnCLResolutionEvent?.Invoke(this, new CLResolutionEventArgs(state));
        }
    }

    public class CLLauncher
    {
        private static long _lastSessionId;

        public void LaunchViaCLFile(Dictionary<string, string> clLaunchArgs, ref long clSessionId)
        {
            string leaseFile = Path.Combine(clLaunchArgs["CL_CLSYNCFOLDER"], clLaunchArgs["CL_RESOURCEKEY"] + ".lease");
            if (!File.Exists(leaseFile))
            {
                throw new FileNotFoundException("No connection lease for " + clLaunchArgs["CL_RESOURCEKEY"], leaseFile);
            }
            Tracer.ConnectionLeasing.Trace("Launching lease file " + leaseFile);
            int result = CCM.Launch(Config.CitrixICAPath, leaseFile, string.Empty, string.Empty);
            if (result != 0)
            {
                throw new CCMErrorException(result);
            }
            clSessionId = Interlocked.Increment(ref _lastSessionId);
            if (clLaunchArgs.TryGetValue("CL_LAUNCHBOXID", out string launchBoxId))
            {
                ProgressUIHandler.Find(uint.Parse(launchBoxId))?.Resolve(CLResolutionEventArgs.CLResolutionState.Now);
            }
        }
    }
}
