/*
 * Answers whether a browser can be started from registry settings. Load stops at the first root,
 * machine before user, whose key holds an int (DWORD) enable flag, and takes all three values from
 * that one key.
 */
using System;
using Microsoft.Win32;

namespace EvriVan.WorkspaceBrowser
{
    /// <summary>
    /// The workspace browser's settings under SOFTWARE\Obrotro\Browser, machine first, then user:
    /// IsChromiumEnabled (DWORD), ChromiumInstallPath and ChromiumCmdLineArgs.
    /// </summary>
    public class BrowserConfig
    {
        private const string BrowserKey = @"SOFTWARE\Obrotro\Browser";
        private bool _enabled;

        public string BrowserExePath { get; private set; }
        public string BrowserCmdLineArgs { get; private set; } = string.Empty;

        public void Load()
        {
            foreach (RegistryKey root in new[] { Registry.LocalMachine, Registry.CurrentUser })
            {
                using (RegistryKey key = root.OpenSubKey(BrowserKey))
                {
                    // A key that exists but has no int flag is skipped, and a machine flag of 0
                    // still wins over any user setting.
                    if (key != null && key.GetValue("IsChromiumEnabled") is int enabled)
                    {
                        _enabled = enabled != 0;
                        BrowserExePath = key.GetValue("ChromiumInstallPath") as string;
                        BrowserCmdLineArgs = key.GetValue("ChromiumCmdLineArgs") as string ?? string.Empty;
                        return;
                    }
                }
            }
        }

        public bool IsBrowserEnabled()
        {
            // Needs both the flag and a non-blank path; after a Load that found nothing, the flag
            // stays false.
            return _enabled && !String.IsNullOrWhiteSpace(BrowserExePath);
        }
    }
}
