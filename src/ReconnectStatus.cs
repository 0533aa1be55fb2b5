namespace EvriVan
{
    /// <summary>
    /// The outcome of a reconnect action run before or after a launch.
    /// </summary>
    public enum ReconnectStatus
    {
        Undefined,
        Abort,
        AbortClic,
        AbortButTreatedAsSuccess,
        Error
    }
}
