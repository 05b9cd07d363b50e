// Stands in for the mail engine's service host that loads the monitoring plug-in: what the
// plug-in reports through IServiceHost.LogException goes to the Windows event log there; here
// each report is one line on the console.
using System;
using ML.Svc;

namespace ServiceHost
{
    public class EventLogHost : IServiceHost
    {
        public void LogException(string pluginName, Exception exception)
        {
            Console.WriteLine("event log: {0}: {1}", pluginName, exception.Message);
        }
    }
}
