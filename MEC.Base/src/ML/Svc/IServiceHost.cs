using System;

namespace ML.Svc
{
    /// <summary>The service that hosts a plug-in: records the plug-in's failures.</summary>
    public interface IServiceHost
    {
        void LogException(string pluginName, Exception exception);
    }
}
