// Stands in for the native public-folder scanners (IMAPT.IMAPScan over IMAP, IMAPT.MAPIScan over
// MAPI): the IMAP one logs in and reads each public folder; MAPI does not exist on this machine.
using System;
using System.Diagnostics;
using MailKit;
using MailKit.Net.Imap;
using MailKit.Security;

namespace IMAPT
{
    public class IMAPScan
    {
        /// <summary>Logs in and opens every folder of the server's shared namespaces; false on any failure.</summary>
        public bool ScanNow(string server, string user, string password, int port, bool useSsl)
        {
            try
            {
                using (var client = new ImapClient())
                {
                    client.ServerCertificateValidationCallback = (s, c, h, e) => true;
                    client.Connect(server, port, useSsl ? SecureSocketOptions.SslOnConnect : SecureSocketOptions.StartTlsWhenAvailable);
                    client.Authenticate(user, password);
                    foreach (var ns in client.SharedNamespaces)
                        foreach (var folder in client.GetFolder(ns).GetSubfolders(true))
                        {
                            folder.Open(FolderAccess.ReadOnly);
                            Trace.WriteLine($"Public folder {folder.FullName}: {folder.Count} items", "IMAPScan");
                            folder.Close();
                        }
                    client.Disconnect(true);
                    return true;
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine("Public folder scan failed: " + ex.Message, "IMAPScan");
                return false;
            }
        }
    }

    public class MAPIScan
    {
        /// <summary>There is no MAPI on this machine, so a MAPI scan cannot run.</summary>
        public bool ScanNow()
        {
            Trace.WriteLine("MAPI is not available on this machine", "MAPIScan");
            return false;
        }
    }
}
