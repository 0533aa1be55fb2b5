// Stand-in for the product's logging library (Lanrora.Logger and its older name Lanrora.DB):
// every trace line goes to standard error, tagged with its area.
using System;

namespace Lanrora.Logger
{
    [Flags]
    public enum TraceKind
    {
        Debug = 1,
        Info = 2,
        Error = 4,
        Verbose = 8
    }

    public class TraceArea
    {
        private readonly string _area;

        public TraceArea(string area)
        {
            _area = area;
        }

        private void Write(string kind, string format, object[] args)
        {
            string text = args != null && args.Length > 0 ? string.Format(format, args) : format;
            Console.Error.WriteLine($"[{_area}] {kind}: {text}");
        }

        public void Trace(string format, params object[] args) => Write("Trace", format, args);

        public void Trace(TraceKind kind, string format, params object[] args) => Write(kind.ToString(), format, args);

        public void Error(string format, params object[] args) => Write("Error", format, args);

        public void Error(Exception ex, string format, params object[] args) => Write("Error", format + " - " + ex.Message, args);

        public void CallCompletedWithError(string message) => Write("Error", message, null);

        public void CallCompletedWithError(Exception ex, string message) => Write("Error", message + " - " + ex.Message, null);

        public void AOLogImportantInfo(string message) => Write("Info", message, null);

        public void AOLogUserActivityInfo(string message) => Write("Activity", message, null);

        public void AOLogUserActivityWarning(string message) => Write("Activity warning", message, null);

        public void AOLogUserActivityError(string message) => Write("Activity error", message, null);

        public void AOLogUserActivityFatal(string message) => Write("Activity fatal", message, null);
    }

    public static class Tracer
    {
        public static readonly TraceArea Launch = new TraceArea("Launch");
        public static readonly TraceArea ConnectionLeasing = new TraceArea("ConnectionLeasing");
        public static readonly TraceArea PersistentICA = new TraceArea("PersistentICA");
        public static readonly TraceArea Misc = new TraceArea("Misc");
    }
}

namespace Lanrora.DB
{
    /// <summary>
    /// The older name of the logger: hands on to Lanrora.Logger.Tracer.
    /// </summary>
    public static class Tracer
    {
        public static Lanrora.Logger.TraceArea Launch => Lanrora.Logger.Tracer.Launch;
    }
}
