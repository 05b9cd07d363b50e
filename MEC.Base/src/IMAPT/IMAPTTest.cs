using System;
using System.IO;
using System.Threading;
using MailKit;
using MailKit.Net.Imap;
using MailKit.Security;

namespace IMAPT
{
    /// <summary>
    /// Tests the IMAP account the public-folder scanning uses: connect, log in, open the inbox.
    /// Results are codes (0 = success); GetLastError gives the text of the last failure.
    /// </summary>
    public class IMAPTTest
    {
        private const uint Success = 0;
        private const uint ConnectFailed = 1;
        private const uint LoginFailed = 2;
        private const uint FolderFailed = 3;
        private const uint Cancelled = 4;
        private const uint PathNotFound = 5;

        private CancellationTokenSource _cancel = new CancellationTokenSource();
        private string _lastError = string.Empty;

        /// <summary>The product's folder; 0 when it exists.</summary>
        public uint SetProductFolder(string folder)
        {
            if (Directory.Exists(folder))
                return Success;
            _lastError = "Folder not found: " + folder;
            return PathNotFound;
        }

        public uint StartTest(string server, string user, string password, int port, bool useSsl)
        {
            // A fresh source for each test, so a CancelTest aimed at an earlier run does not
            // cancel this one at once.
            _cancel = new CancellationTokenSource();
            using (var client = new ImapClient())
            {
                // MailKit's Timeout is in milliseconds, so this gives each network operation 15
                // seconds.
                client.Timeout = 15000;
                // Moved forward after each step, so a failure reports where it stopped: 1 at
                // connect, 2 at login, 3 at the inbox. A failing Disconnect also reports 3.
                uint stage = ConnectFailed;
                try
                {
                    client.ServerCertificateValidationCallback = (s, c, h, e) => true;
                    client.Connect(server, port, useSsl ? SecureSocketOptions.SslOnConnect : SecureSocketOptions.StartTlsWhenAvailable, _cancel.Token);
                    stage = LoginFailed;
                    client.Authenticate(user, password, _cancel.Token);
                    stage = FolderFailed;
                    client.Inbox.Open(FolderAccess.ReadOnly, _cancel.Token);
                    client.Disconnect(true, _cancel.Token);
                    _lastError = string.Empty;
                    return Success;
                }
                catch (OperationCanceledException)
                {
                    _lastError = "The test was cancelled";
                    return Cancelled;
                }
                catch (Exception ex)
                {
                    _lastError = ex.Message;
                    return stage;
                }
            }
        }

        public string GetLastError() => _lastError;

        public uint CancelTest()
        {
            _cancel.Cancel();
            return Success;
        }
    }
}
