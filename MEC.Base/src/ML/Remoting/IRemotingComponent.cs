namespace ML.Remoting
{
    /// <summary>A component the configuration server creates, starts with its configuration folder and stops.</summary>
    public interface IRemotingComponent
    {
        bool Init(string ConfigDir);
        void UnInit();
    }
}
