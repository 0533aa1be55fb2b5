namespace EvriVan.Models
{
    /// <summary>
    /// How the store prefers a resource to be launched. The first member is what an unparsable
    /// preference turns into.
    /// </summary>
    public enum LaunchPreference
    {
        ICAFile,
        ConnectionLease
    }
}
