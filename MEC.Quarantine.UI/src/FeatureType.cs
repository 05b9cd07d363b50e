namespace MEC.Quarantine.UI
{
    /// <summary>
    /// Feature type. 
    /// </summary>
    public enum FeatureType
    {
        /// <summary>
        /// Null value. 0
        /// </summary>
        Null = 0,

        /// <summary>
        /// AntiSpamOnly. 1 
        /// </summary>
        AntiSpamOnly = 0x1,
        
        /// <summary>
        /// EmailSecurityOnly. 2
        /// </summary>
        EmailSecurityOnly = 0x2,
        
        /// <summary>
        /// FullEmailSecurityStrictly. 3
        /// </summary>
        FullEmailSecurityStrictly = 0x3,
        
        /// <summary>
        /// Any. 4
        /// </summary>
        Any = 0x4
    }
}
