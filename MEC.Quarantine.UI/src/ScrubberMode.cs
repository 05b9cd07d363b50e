namespace MEC.Quarantine.UI
{
    /// <summary>
    /// Scrubber displaying mode. 
    /// </summary>
    public enum ScrubberMode
    {
        /// <summary>
        /// Normal mode. 0
        /// </summary>
        Normal = 0,

        /// <summary>
        /// Print mode. 1
        /// </summary>
        Print = 1,
        
        /// <summary>
        /// NoImages mode. 2
        /// </summary>
        NoImages = 2
    }
}
