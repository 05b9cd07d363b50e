// Stands in for the SMTP server that receives the notifications and released mail: it
// listens on 127.0.0.1 and writes each message it accepts as an .eml file into a folder.
//   mono SmtpSink.exe <port> <folder>
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace SmtpSink
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 2)
            {
                Console.Error.WriteLine("usage: SmtpSink <port> <folder>");
                return 2;
            }
            Directory.CreateDirectory(args[1]);
            var listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
            listener.Start();
            Console.WriteLine("SMTP sink on 127.0.0.1:{0}, writing to {1}", args[0], args[1]);
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                // A client that drops its connection ends its own session only.
                new Thread(() => { try { Serve(client, args[1]); } catch (IOException) { } }) { IsBackground = true }.Start();
            }
        }

        private static void Serve(TcpClient client, string folder)
        {
            using (client)
            using (NetworkStream stream = client.GetStream())
            {
                var reader = new StreamReader(stream, Encoding.ASCII);
                var writer = new StreamWriter(stream, Encoding.ASCII) { NewLine = "\r\n", AutoFlush = true };
                writer.WriteLine("220 localhost SMTP sink ready");
                string from = null;
                var recipients = new StringBuilder();
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    string verb = line.Length >= 4 ? line.Substring(0, 4).ToUpperInvariant() : line.ToUpperInvariant();
                    switch (verb)
                    {
                        case "HELO":
                        case "EHLO":
                            // A bare 250 to EHLO lists no extensions. Unlike a full SMTP server,
                            // this sink offers no STARTTLS, AUTH or SIZE, so clients send in plain
                            // text.
                            writer.WriteLine("250 localhost");
                            break;
                        case "MAIL":
                            from = line.Substring(line.IndexOf(':') + 1).Trim();
                            recipients.Clear();
                            writer.WriteLine("250 OK");
                            break;
                        case "RCPT":
                            recipients.Append(recipients.Length > 0 ? ", " : "").Append(line.Substring(line.IndexOf(':') + 1).Trim());
                            writer.WriteLine("250 OK");
                            break;
                        case "DATA":
                            if (from == null || recipients.Length == 0)
                            {
                                writer.WriteLine("503 MAIL and RCPT first");
                                break;
                            }
                            writer.WriteLine("354 End data with <CR><LF>.<CR><LF>");
                            var message = new StringBuilder();
                            message.Append("X-Sink-From: ").Append(from).Append("\r\n");
                            message.Append("X-Sink-To: ").Append(recipients).Append("\r\n");
                            while ((line = reader.ReadLine()) != null && line != ".")
                                message.Append(line.StartsWith("..") ? line.Substring(1) : line).Append("\r\n");
                            string file = Path.Combine(folder, DateTime.UtcNow.ToString("yyyyMMddHHmmssfff") + "-" + Guid.NewGuid().ToString("N") + ".eml");
                            File.WriteAllText(file, message.ToString(), Encoding.ASCII);
                            from = null;
                            writer.WriteLine("250 OK queued as " + Path.GetFileName(file));
                            break;
                        case "RSET":
                            from = null;
                            recipients.Clear();
                            writer.WriteLine("250 OK");
                            break;
                        case "NOOP":
                            writer.WriteLine("250 OK");
                            break;
                        case "QUIT":
                            writer.WriteLine("221 Bye");
                            return;
                        default:
                            writer.WriteLine("502 Command not implemented");
                            break;
                    }
                }
            }
        }
    }
}
