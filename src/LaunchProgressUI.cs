/*
 * Keeps each shown progress box in a static registry keyed by the id Show hands out, so the static
 * calls can reach a box by id alone; every use of the registry is locked. Error details added for
 * a transaction id pile up in a second static map and are printed, then dropped, by
 * NotifyLaunchError for the same id, so they must be added before that call. The update,
 * breadcrumb and error-code calls only write to the console or the trace.
 */
using System;
using System.Collections.Generic;
using Lanrora.Logger;

namespace EvriVan
{
    /// <summary>
    /// The launch progress and error view: each launch box and error is printed to standard output.
    /// Boxes are found by id; error details are gathered by transaction id until the error is shown.
    /// </summary>
    public class LaunchProgressUI : IDisposable
    {
        private static readonly Dictionary<uint, LaunchProgressUI> _boxes = new Dictionary<uint, LaunchProgressUI>();
        private static readonly Dictionary<string, string> _errorDetails = new Dictionary<string, string>();
        private static uint _lastId;

        /// <summary>
        /// Zero until Show runs; after that, this box's key in the registry.
        /// </summary>
        public uint launchBoxId;

        public LaunchProgressUI(string iconPath)
        {
        }

        public bool Cancelled { get; private set; }

        public uint Show(string transactionId, string title, string resourceName)
        {
            lock (_boxes)
            {
                launchBoxId = ++_lastId;
                _boxes[launchBoxId] = this;
            }
            // With an empty title the trailing space is trimmed: resource Calc and title "" print
            // "Launching Calc".
            Console.WriteLine($"Launching {resourceName} {title}".TrimEnd());
            return launchBoxId;
        }

        public static uint CreateAndShow(string transactionId, string title, string resourceName, string iconPath, bool? isCancelEnabled)
        {
            // The new box is not disposed here; it stays registered until CloseLaunchBox receives
            // the returned id.
            return new LaunchProgressUI(iconPath).Show(transactionId, title, resourceName);
        }

        public static void UpdateLaunchBox(uint launchBoxId, string title, uint progressCount, string message, bool isCancelEnabled)
        {
            Console.WriteLine($"  {title}: {message}");
        }

        public static void CloseLaunchBox(uint launchBoxId, string transactionId)
        {
            // An unknown or already closed id does nothing.
            Find(launchBoxId)?.Dispose();
        }

        public static void CancelLaunch(uint launchBoxId, bool isError)
        {
            if (Find(launchBoxId) is LaunchProgressUI box)
            {
                box.Cancelled = true;
            }
        }

        public static void SetSSPErrorMsg(uint launchBoxId, string message, int fallbackSuccess)
        {
            Console.WriteLine("  " + message);
        }

        public static void AddBreadCrumbForLaunch(string transactionId, string message)
        {
            Tracer.Launch.Trace($"{transactionId}: {message}");
        }

        public static void ShouldEnableFixButton(string transactionId, string isEnabled)
        {
            Tracer.Launch.Trace($"{transactionId}: fix button enabled {isEnabled}");
        }

        public static void SetRemedyAndRecommendationForTheError(string transactionId, string recommendation, string remedy)
        {
            AddDetail(transactionId, $"  Recommendation: {recommendation}\n  Remedy: {remedy}");
        }

        public static void SetErrorComponentNameAndErrorCodeForTheError(string transactionId, string errorComponentName, string errorCode)
        {
            AddDetail(transactionId, $"  Component: {errorComponentName} ({errorCode})");
        }

        public static void NotifyLaunchError(string transactionId, string message, string resourceName, string title, string errorCode, string storeUrl)
        {
            Console.WriteLine($"Cannot start {resourceName}. {title}".TrimEnd());
            // Every line of the message is indented: a\nb prints as "  a" and "  b". A null
            // message throws.
            Console.WriteLine("  " + message.Replace("\n", "\n  "));
            Console.WriteLine("  Error code: " + errorCode);
            lock (_errorDetails)
            {
                // Details are removed as they are printed, so a later error for the same
                // transaction id shows only details added after this one.
                if (_errorDetails.Remove(transactionId, out string details))
                {
                    Console.WriteLine(details);
                }
            }
        }

        public static void SetLaunchErrorCode(string transactionId, string errorCode, string extendedErrorCodeInfo)
        {
            Console.WriteLine("Error code: " + errorCode);
            Console.WriteLine("  " + extendedErrorCodeInfo);
        }

        private static void AddDetail(string transactionId, string detail)
        {
            lock (_errorDetails)
            {
                // Appends on a new line: a component detail followed by a remedy detail gives two
                // lines, component first. A null transactionId throws, as dictionary keys cannot
                // be null.
                _errorDetails[transactionId] = _errorDetails.TryGetValue(transactionId, out string details) ? details + "\n" + detail : detail;
            }
        }

        private static LaunchProgressUI Find(uint launchBoxId)
        {
            lock (_boxes)
            {
                return _boxes.TryGetValue(launchBoxId, out LaunchProgressUI box) ? box : null;
            }
        }

        public void Dispose()
        {
            lock (_boxes)
            {
                // Removes only this box's current id; for a box never shown, id 0 matches no
                // entry, because ids start at 1, and nothing happens.
                _boxes.Remove(launchBoxId);
            }
        }
    }
}
