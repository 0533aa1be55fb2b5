// Stand-in for the ICA engine (Lanrora.LaunchUtils): fetches the ICA file from the store, writes it
// to a .ica file and hands that file to the project's CCM.Launch; a non-zero result is thrown as
// CCMErrorException so that the codes reach LaunchErrorHandler.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using EvriVan;
using Lanrora.BaseClassLibrary;
using Lanrora.BaseClassLibrary.CustomException;
using Lanrora.Logger;
using Lanrora.Model;

namespace Lanrora.BaseClassLibrary.CustomException
{
    public class CCMErrorException : Exception
    {
        public CCMErrorException(int errorCode)
            : base("The connection manager returned " + errorCode)
        {
            ErrorCode = errorCode;
        }

        public int ErrorCode { get; }
    }
}

namespace Lanrora.LaunchUtils.Launcher
{
    public enum ICALauncherType
    {
        Launch,
        Save
    }

    public class IcaFetchContext
    {
        public string StrJasonLaunchParam { get; set; }
        public string LaunchUrl { get; set; }
        public bool IsRequestForPreLaunch { get; set; }
        public string TransactionId { get; set; }
        public uint LaunchId { get; set; }
        public Action<uint, string, uint, string, bool> UpdateLaunchBox { get; set; }
        public Func<bool> IsLaunchCancelled { get; set; }
    }

    public class LauncherContext
    {
        public string Content { get; set; }
        public string CmdLine { get; set; }
        public string StoreURL { get; set; }
        public string StoreSR { get; set; }
        public string Username { get; set; }
        public string LaunchTime { get; set; }
        public string FileLocation { get; set; }
        public string IsCloudStore { get; set; }
        public bool IsCallFromStorebrowse { get; set; }
        public string LaunchCancelUrl { get; set; }
        public string OriginalIcaContent { get; set; }
    }

    public interface IICALauncher
    {
        string GetICAFileRetryLoop(IICAProvider provider, IcaFetchContext context, ref string transactionId, ref string originalIcaContent);
        void PrepareICA(LauncherContext context);
        void SetCLArgsForFallback(Dictionary<string, string> clLaunchArgs);
        bool IsAzureADLogonType();
        int Launch(string launchedFrom, string transactionId, IResource resource);
    }

    public static class LauncherFactory
    {
        public static IICALauncher GetICALauncher(ICALauncherType type)
        {
            return new IcaFileLauncher(type == ICALauncherType.Save);
        }
    }

    internal class IcaFileLauncher : IICALauncher
    {
        private static int _lastSessionId;
        private readonly bool _saveOnly;
        private LauncherContext _context;

        internal IcaFileLauncher(bool saveOnly)
        {
            _saveOnly = saveOnly;
        }

        internal string IcaFilePath { get; private set; }

        public string GetICAFileRetryLoop(IICAProvider provider, IcaFetchContext context, ref string transactionId, ref string originalIcaContent)
        {
            transactionId = context.TransactionId;
            if (context.IsLaunchCancelled())
            {
                return string.Empty;
            }
            context.UpdateLaunchBox(context.LaunchId, "Fetching the ICA file", 0, context.LaunchUrl, true);
            originalIcaContent = provider.GetICAFile(context.LaunchUrl, context.TransactionId);
            return originalIcaContent;
        }

        public void PrepareICA(LauncherContext context)
        {
            _context = context;
            Directory.CreateDirectory(context.FileLocation);
            IcaFilePath = Path.Combine(context.FileLocation, Guid.NewGuid().ToString("N") + ".ica");
            File.WriteAllText(IcaFilePath, context.Content);
            Tracer.Launch.Trace("ICA file written to " + IcaFilePath);
        }

        public void SetCLArgsForFallback(Dictionary<string, string> clLaunchArgs)
        {
            if (clLaunchArgs != null)
            {
                Tracer.ConnectionLeasing.Trace("ICA launch is a fallback for lease " + clLaunchArgs["CL_RESOURCEKEY"]);
            }
        }

        public bool IsAzureADLogonType()
        {
            return _context.Content.Contains("LogonType=AzureAD", StringComparison.OrdinalIgnoreCase);
        }

        public int Launch(string launchedFrom, string transactionId, IResource resource)
        {
            if (_saveOnly)
            {
                return 0;
            }
            int result = CCM.Launch(Config.CitrixICAPath, IcaFilePath, _context.CmdLine ?? string.Empty, _context.StoreURL ?? string.Empty);
            if (result != 0)
            {
                throw new CCMErrorException(result);
            }
            return Interlocked.Increment(ref _lastSessionId);
        }
    }
}

namespace Lanrora.LaunchUtils.Utils
{
    public static class LaunchUtility
    {
        public static bool ReconnectionInProgress { get; set; }

        public static string GetIcaFilePath(string appCommandLine)
        {
            return Path.Combine(Path.GetTempPath(), "evrivan");
        }

        /// <summary>
        /// The first entry of the [ApplicationServers] section names the application.
        /// </summary>
        public static string GetInternalNameFromICAFileContent(string icaContent)
        {
            bool inSection = false;
            foreach (string rawLine in (icaContent ?? string.Empty).Split('\n'))
            {
                string line = rawLine.Trim();
                if (line.StartsWith("["))
                {
                    inSection = line.Equals("[ApplicationServers]", StringComparison.OrdinalIgnoreCase);
                }
                else if (inSection && line.Length > 0)
                {
                    return line.Split('=')[0];
                }
            }
            return string.Empty;
        }

        public static void SaveTimeStampForTelemetry(string key)
        {
            Tracer.Launch.Trace($"Telemetry {key}: {DateTime.UtcNow:O}");
        }

        public static void logIcaError(string message)
        {
            Tracer.Launch.Error(message);
        }

        /// <summary>
        /// Plain: there is no foreground window to hand over here.
        /// </summary>
        public static void AllowSetForegroundWindowToWfcrun32()
        {
        }
    }
}

namespace LaunchUtils.Launcher
{
}

namespace LaunchUtils.Utils
{
    /// <summary>
    /// The older name of the utility class: hands on to Lanrora.LaunchUtils.Utils.LaunchUtility.
    /// </summary>
    public static class LaunchUtility
    {
        public static void SaveTimeStampForTelemetry(string key) => Lanrora.LaunchUtils.Utils.LaunchUtility.SaveTimeStampForTelemetry(key);
    }
}
