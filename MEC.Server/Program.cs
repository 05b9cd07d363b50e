using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;
using System.Runtime.Serialization.Formatters;
using System.Threading;
using MEC.Configuration;
using MEC.Configuration.Base;
using MEC.ConfigurationServices;
using MEC.NotificationServices;
using Mono.Unix;
using Mono.Unix.Native;

namespace MEC.Server
{
    /// <summary>
    /// The configuration server: runs the setup step (root: the first argument, else the
    /// ServerRoot setting), serves the remoting components on 127.0.0.1 under the URLs of
    /// remoting.settings through the allow-list sink, and stops at the end of its input or on
    /// Ctrl+C.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            string root = Setup.Run(args.Length > 0 ? args[0] : Setup.Root);

            var quarantine = new Quarantine.QuarItemStore(root);
            var helper = new RemotingHelper();
            var auCore = new LANDETRO.Common.AutoUpdate.AuCore();
            ConfigurationService rules = ConfigurationService.CreateInstance();
            var components = new Dictionary<string, MarshalByRefObject>
            {
                { typeof(ContentSecurity.ML.QSS.IQuarantineStore).FullName, new Quarantine.QuarantineStore(quarantine) },
                { typeof(ContentSecurity.ML.Quar.IQuar).FullName, new Quarantine.Quar(quarantine, root) },
                { typeof(RemotingHelper).FullName, helper },
                { typeof(IRemotingHelper).FullName, helper },
                { typeof(ConfigurationService).FullName, rules },
                { typeof(IRuleDb).FullName, rules },
                { typeof(INotificationServices).FullName, new NotificationServices.NotificationServices() },
                { typeof(LANDETRO.Common.AutoUpdate.AuCore).FullName, auCore },
                { typeof(LANDETRO.Common.AutoUpdate.Base.IAUCore).FullName, auCore },
            };

            int port = 0;
            var served = new Dictionary<string, MarshalByRefObject>();
            foreach (KeyValuePair<string, string> entry in RemotingActivator.ReadSettings())
            {
                MarshalByRefObject component;
                if (!components.TryGetValue(entry.Key, out component))
                    continue;
                // AuCoreHelper's new core is the served one: the updates run and their status stay with it.
                if (entry.Key == typeof(LANDETRO.Common.AutoUpdate.AuCore).FullName)
                    RemotingConfiguration.RegisterWellKnownClientType(auCore.GetType(), entry.Value);
                var url = new Uri(entry.Value);
                port = url.Port;
                served[url.AbsolutePath.TrimStart('/')] = component;
            }

            var formatter = new CustomBinderSinkProvider(null, null)
            {
                Next = new BinaryServerFormatterSinkProvider { TypeFilterLevel = TypeFilterLevel.Full }
            };
            // Client and server: the components also call each other through their URLs.
            var properties = new Hashtable { { "port", port }, { "bindTo", "127.0.0.1" }, { "machineName", "127.0.0.1" } };
            var channel = new TcpChannel(properties, null, formatter);
            ChannelServices.RegisterChannel(channel, false);

            rules.Init(null);
            helper.Init(root);
            foreach (KeyValuePair<string, MarshalByRefObject> entry in served)
                RemotingServices.Marshal(entry.Value, entry.Key);
            Console.WriteLine("listening on tcp://127.0.0.1:" + port + " (" + string.Join(", ", served.Keys) + ")");

            var stop = new ManualResetEvent(false);
            // Ctrl+C: SIGINT, whether or not the console is a terminal.
            var interrupt = new UnixSignal(Signum.SIGINT);
            new Thread(() => { interrupt.WaitOne(); stop.Set(); }) { IsBackground = true }.Start();
            new Thread(() => { while (Console.In.ReadLine() != null) { } stop.Set(); }) { IsBackground = true }.Start();
            stop.WaitOne();

            helper.UnInit();
            channel.StopListening(null);
            Console.WriteLine("stopped");
            // Init leaves timers and worker threads running; they end with the process.
            Environment.Exit(0);
            return 0;
        }
    }
}
