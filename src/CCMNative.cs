/*
 * Declares the two ReceiverShim.dll functions that CCM calls; the launch passes its four strings
 * as UTF-16 wide-character pointers, and both functions return an int.
 */
using System.Runtime.InteropServices;

namespace EvriVan
{
    internal static class CCMNative
    {
        [DllImport("ReceiverShim.dll", EntryPoint = "CCMICALaunch")]
        internal static extern int CCMICALaunch(
            [MarshalAs(UnmanagedType.LPWStr)] string cmSdkDllPath,
            [MarshalAs(UnmanagedType.LPWStr)] string icaFilePath,
            [MarshalAs(UnmanagedType.LPWStr)] string cmdLine,
            [MarshalAs(UnmanagedType.LPWStr)] string url);

        [DllImport("ReceiverShim.dll", EntryPoint = "CCMExit")]
        internal static extern int CCMExit();
    }
}
