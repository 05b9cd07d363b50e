using System;

namespace MEC.Configuration.Base
{
    /// <summary>Hands out the remoting proxy the server serves for a type.</summary>
    public interface IRemotingActivator
    {
        object GetObject(Type type);
        T GetObject<T>();
    }
}
