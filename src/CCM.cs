/*
 * Serializes a launch and an exit of the native layer by locking on the CCM type, so calls through
 * these methods never overlap; an exception from the native call is logged through the launch
 * tracer instead of reaching the caller.
 */
using System;
using Lanrora.DB;

namespace EvriVan
{
    public static class CCM
    {
        public static int Launch(string cmSdkDllPath, string icaFilePath, string cmdLine, string url)
        {
            lock (typeof(CCM))
            {
                try
                {
                    return CCMNative.CCMICALaunch(cmSdkDllPath, icaFilePath, cmdLine, url);
                }
                catch (Exception ex)
                {
                    Tracer.Launch.Error(ex, "CCM Launch");
                    // A thrown exception yields the fixed code 100 in place of the native result.
                    return 100;
                }
            }
        }

        public static void Exit()
        {
            lock (typeof(CCM))
            {
                try
                {
                    CCMNative.CCMExit();
                }
                catch (Exception ex)
                {
                    Tracer.Launch.Error(ex, "CCM Exit");
                }
            }
        }
    }
}
