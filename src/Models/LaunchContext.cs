/*
 * Plain settable launch values: AppCommandLine starts as an empty string, the other strings as
 * null and the flags as false; Program.Launch fills only TransactionId and ObrotroId.
 */
namespace EvriVan.Models
{
    /// <summary>
    /// The parameters of one launch.
    /// </summary>
    public class LaunchContext
    {
        public string TransactionId { get; set; }
        public string ObrotroId { get; set; }
        public string AppCommandLine { get; set; } = string.Empty;
        public string StrJasonLaunchParam { get; set; }
        public bool IsIcaFileTobeSaved { get; set; }
        public bool IsCallFromStorebrowse { get; set; }
        public bool TriggerFromPersistentICAHandler { get; set; }
        public bool Vprefer { get; set; }
    }
}
