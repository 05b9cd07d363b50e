using System;

namespace LANDETRO.Common.AutoUpdate.Base
{
    /// <summary>State of one engine's update, as the values of IAUCore.GetStatus() give it.</summary>
    public enum UPDATESTATE
    {
        NotStarted,
        InitialUpdate,
        Updating,
        Success,
        Failed,
        ServerNotResponding,
        Disabled,
        Stopped
    }

    /// <summary>One entry of IAUCore.GetStatus(), keyed by engine.</summary>
    [Serializable]
    public struct ENGINESTATE
    {
        public UPDATESTATE updatestate;
    }
}
