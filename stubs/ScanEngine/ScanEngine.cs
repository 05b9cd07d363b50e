// Stands in for the scanning engine's quarantine step (a host that is not here): it puts a
// message into the server's quarantine store as the engine does when a filter blocks it.
//   mono ScanEngine.exe <root> <message.eml> spam|malware <filter index or plug-in id> <reason> [server name] [recipient...]
// Without recipients, the message's To and Cc are its recipients. It prints the item's id.
using System;
using System.IO;
using System.Linq;
using MEC.Server.Quarantine;

namespace ScanEngine
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 5 || (args[2] != QuarItem.Spam && args[2] != QuarItem.Malware))
            {
                Console.Error.WriteLine("usage: ScanEngine <root> <message.eml> spam|malware <filter index or plug-in id> <reason> [server name] [recipient...]");
                return 2;
            }
            var item = new QuarItem
            {
                Module = args[2],
                PlugInId = int.Parse(args[3]),
                ParentPlugInId = int.Parse(args[3]),
                Reason = args[4],
                ServerName = args.Length > 5 ? args[5] : Environment.MachineName,
                // a gateway (SMTP) scan of inbound mail
                SourceClassId = 10,
                ScanDirection = 0
            };
            Console.WriteLine(new QuarItemStore(args[0]).Add(File.ReadAllBytes(args[1]), item, args.Skip(6)));
            return 0;
        }
    }
}
