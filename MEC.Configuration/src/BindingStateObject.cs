namespace MEC.Configuration
{
    /// <summary>
    /// Holds whether a binding is in progress.
    /// </summary>
    public class BindingStateObject
    {
        /// <summary>
        /// Internal, so only this assembly can change it. It starts false.
        /// </summary>
        internal bool bindinginprogress;

        public BindingStateObject()
        {
            bindinginprogress = false;
        }
    }
}
