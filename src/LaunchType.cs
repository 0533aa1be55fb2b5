namespace EvriVan
{
    /// <summary>
    /// Numeric values are set explicitly, so reordering the members does not change the value a
    /// launch mode maps to.
    /// </summary>
    internal enum LaunchType
    {
        /// <summary>
        /// This value specifies that launch using C2H ICA interface
        /// is desired.
        /// </summary>
        ICA = 0,

        /// <summary>
        /// This value specifies that launch using CCM interface
        /// is desired, with RADE acting as an Online desktop service.
        /// This is used to run desktops both in Online and Offline case.
        /// </summary>
        RadeOnline =1,
        
        /// <summary>
        /// This value specifies that launch using CCM interface
        /// is desired, with RADE acting as an Offline desktop service,
        /// which indicates that an Offline Container is going to run.
        /// </summary>
        RadeOffline = 2
    }
}
