// Stands in for the engine update server (https://update.example/license/update.key), where the vendor checks the
// licence key: every form POST that the auto-update plug-ins, the core and the anti-spam engine updates send there is
// refused (403), whatever its key, as a licence server refuses a key it does not know. A GET is answered with the file
// at its path under the folder (the new-build check's me/release.xml, which sends no key; 404 if missing).
// Usage: mono updateserver.exe <folder> <certificate.pfx> [port]   (listens on 127.0.0.1, port 443 by default)
using System;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;

static class UpdateServer
{
    static string root;
    static X509Certificate2 cert;

    static void Main(string[] args)
    {
        root = Path.GetFullPath(args[0]);
        cert = new X509Certificate2(args[1], "");
        var listener = new TcpListener(IPAddress.Loopback, args.Length > 2 ? int.Parse(args[2]) : 443);
        listener.Start();
        Console.WriteLine("serving " + root + " on " + listener.LocalEndpoint);
        while (true)
        {
            TcpClient client = listener.AcceptTcpClient();
            new Thread(() => Serve(client)) { IsBackground = true }.Start();
        }
    }

    static void Serve(TcpClient client)
    {
        try
        {
            using (client)
            using (var ssl = new SslStream(client.GetStream()))
            {
                ssl.AuthenticateAsServer(cert, false, SslProtocols.Tls12, false);
                string[] request = ReadLine(ssl).Split(' ');
                if (request.Length < 2) return;
                int length = 0;
                bool expect = false;
                for (string h; (h = ReadLine(ssl)).Length > 0;)
                {
                    if (h.StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase)) length = int.Parse(h.Substring(15).Trim());
                    if (h.StartsWith("Expect:", StringComparison.OrdinalIgnoreCase) && h.Contains("100")) expect = true;
                }
                if (expect) Write(ssl, "HTTP/1.1 100 Continue\r\n\r\n");
                var body = new byte[length];
                for (int n = 0; n < length;) n += ssl.Read(body, n, length - n);

                if (request[0] == "POST" && request[1] == "/license/update.key")
                {
                    Write(ssl, "HTTP/1.1 403 Forbidden\r\nContent-Length: 0\r\nConnection: close\r\n\r\n");
                    Console.WriteLine("POST " + request[1] + " 403 (licence refused)");
                    return;
                }
                string file = Path.GetFullPath(Path.Combine(root, request[1].TrimStart('/')));
                if (request[0] != "GET" || !file.StartsWith(root + "/") || !File.Exists(file))
                {
                    Write(ssl, "HTTP/1.1 404 Not Found\r\nContent-Length: 0\r\nConnection: close\r\n\r\n");
                    Console.WriteLine(request[0] + " " + request[1] + " 404");
                    return;
                }
                byte[] data = File.ReadAllBytes(file);
                Write(ssl, "HTTP/1.1 200 OK\r\nContent-Type: " + (file.EndsWith(".txt") ? "text/plain" : file.EndsWith(".xml") ? "text/xml" : "application/zip")
                    + "\r\nContent-Length: " + data.Length + "\r\nLast-Modified: " + File.GetLastWriteTimeUtc(file).ToString("R")
                    + "\r\nConnection: close\r\n\r\n");
                ssl.Write(data, 0, data.Length);
                Console.WriteLine(request[0] + " " + request[1] + " 200 " + data.Length);
            }
        }
        catch (Exception e)
        {
            Console.WriteLine("error: " + e.Message);
        }
    }

    static string ReadLine(Stream s)
    {
        var line = new StringBuilder();
        for (int c; (c = s.ReadByte()) >= 0 && c != '\n';)
            if (c != '\r') line.Append((char)c);
        return line.ToString();
    }

    static void Write(Stream s, string text)
    {
        byte[] b = Encoding.ASCII.GetBytes(text);
        s.Write(b, 0, b.Length);
    }
}
