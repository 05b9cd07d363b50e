using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;

namespace MailEssentials.Configuration.Sections
{
    /// <summary>
    /// Checks SMTP relay settings before they are used: values by the kind their key names
    /// (ports, addresses, files), whether a port can be bound, whether a certificate and key
    /// can be read.
    /// </summary>
    public class SmtpConnectivityTester
    {
        [Serializable]
        public class TestResult
        {
            public string TestName { get; set; }
            public bool Success { get; set; }
            /// <summary>
            /// Mirrors Success; it holds no state of its own.
            /// </summary>
            public bool IsValid { get { return Success; } }
            public string Message { get; set; }
            public string Details { get; set; }
            /// <summary>
            /// Local time, set when the result is created rather than when the test finishes.
            /// </summary>
            public DateTime TestedAt { get; set; } = DateTime.Now;
        }

        /// <summary>
        /// Checks one value by its key: "...port..." a port number (1-65535), "...address",
        /// "...ip" or "...host" an IP address or host name, "logfile" a file in an existing
        /// folder, "...cert..." or "...keyfile..." an existing file; other keys pass.
        /// </summary>
        public TestResult ValidateConfigValue(string key, string value)
        {
            // Lowercased so "SmtpPort" and "smtpport" take the same rule; a null key matches no
            // rule and passes.
            string k = (key ?? string.Empty).ToLowerInvariant();
            // Whitespace is trimmed first and quotes second, so " \"25\" " becomes 25.
            string v = (value ?? string.Empty).Trim().Trim('"');
            var result = new TestResult { TestName = "Validate " + key, Success = true, Message = "Valid" };
            int port;
            IPAddress ip;
            // Order matters: a key holding "port" is always checked as a port, even one ending in
            // "host" or "ip".
            if (k.Contains("port"))
            {
                // Port 0 is rejected, as is anything that does not parse as an int.
                if (!int.TryParse(v, out port) || port < 1 || port > 65535)
                    Fail(result, "Not a port number (1-65535): " + value);
            }
            else if (k.EndsWith("address") || k.EndsWith("ip") || k.EndsWith("host"))
            {
                // Syntax only, with no DNS lookup here; an empty value is neither an IP nor a host
                // name, so it fails.
                if (!IPAddress.TryParse(v, out ip) && Uri.CheckHostName(v) == UriHostNameType.Unknown)
                    Fail(result, "Not an IP address or host name: " + value);
            }
            else if (k == "logfile")
            {
                // A relative path is resolved against the process's current directory; only the
                // folder has to exist, not the file.
                string folder = Path.GetDirectoryName(Path.GetFullPath(v));
                if (!Directory.Exists(folder))
                    Fail(result, "Folder not found: " + folder);
            }
            else if (k.Contains("cert") || k.Contains("keyfile"))
            {
                // Existence only; whether the file can be read is checked in TestCertificate.
                if (!File.Exists(v))
                    Fail(result, "File not found: " + v);
            }
            // Keys that match no rule come back as "Valid".
            return result;
        }

        /// <summary>
        /// Validates every value, then tests the log file can be written, each port (with
        /// the address of the same prefix, else any) can be bound, and the certificate with
        /// its key.
        /// </summary>
        public List<TestResult> TestAllConfiguration(Dictionary<string, string> config)
        {
            // Only failed validations are reported; valid values add no entry.
            var results = new List<TestResult>();
            foreach (KeyValuePair<string, string> entry in config)
            {
                TestResult validation = ValidateConfigValue(entry.Key, entry.Value);
                if (!validation.Success)
                    results.Add(validation);
            }

            string logfile;
            // Trimmed the same way as in ValidateConfigValue, so quoted paths work.
            if (config.TryGetValue("logfile", out logfile) && !string.IsNullOrWhiteSpace(logfile))
                results.Add(TestLogFile(logfile.Trim().Trim('"')));

            foreach (KeyValuePair<string, string> entry in config)
            {
                int port;
                // Values here are not trimmed, so a quoted or non-numeric port is skipped; its
                // validation failure is already in the list.
                if (!entry.Key.ToLowerInvariant().Contains("port") || !int.TryParse(entry.Value, out port))
                    continue;
                // Prefix is the key text before the first "port", in its own casing: "SmtpPort"
                // gives "Smtp", then "Smtpaddress" or "Smtpip" is looked up.
                string prefix = entry.Key.Substring(0, entry.Key.ToLowerInvariant().IndexOf("port", StringComparison.Ordinal));
                string address;
                if (!config.TryGetValue(prefix + "address", out address) && !config.TryGetValue(prefix + "ip", out address))
                    address = IPAddress.Any.ToString();
                results.Add(TestPortAvailability(address, port, null));
            }

            string cert = null, key = null;
            foreach (KeyValuePair<string, string> entry in config)
            {
                string k = entry.Key.ToLowerInvariant();
                // The first matching key in dictionary order wins; a key holding both "cert" and
                // "keyfile" counts as the certificate.
                if (k.Contains("cert") && cert == null)
                    cert = entry.Value;
                else if (k.Contains("keyfile") && key == null)
                    key = entry.Value;
            }
            // The key file is tested only together with a certificate.
            if (!string.IsNullOrWhiteSpace(cert))
                results.Add(TestCertificate(cert, key));
            return results;
        }

        /// <summary>
        /// Whether the relay could listen on address:port (the port is free there).
        /// </summary>
        public TestResult TestPortAvailability(string address, int port, int? timeoutMilliseconds)
        {
            var result = new TestResult { TestName = string.Format("Port {0}:{1}", address, port) };
            IPAddress ip;
            // A literal IP address is used as is, with no DNS lookup.
            if (!IPAddress.TryParse(address, out ip))
            {
                try
                {
                    // Takes the first address DNS returns, IPv4 or IPv6; an empty list throws
                    // IndexOutOfRangeException, caught below.
                    ip = Dns.GetHostAddresses(address)[0];
                }
                catch (Exception e) when (e is SocketException || e is ArgumentException || e is IndexOutOfRangeException)
                {
                    return Fail(result, "Address cannot be resolved: " + address, e.Message);
                }
            }
            var listener = new TcpListener(ip, port);
            try
            {
                // Success only means the port was free at this moment.
                listener.Start();
                result.Success = true;
                result.Message = "Port is available";
            }
            catch (SocketException e)
            {
                // Raised when the port is already bound or the address is not local to this
                // machine.
                Fail(result, "Port is not available", e.Message);
            }
            finally
            {
                // Always released so the relay itself can bind the port afterwards.
                listener.Stop();
            }
            return result;
        }

        /// <summary>
        /// Whether the certificate file holds a certificate in its validity period and the
        /// key file (when given) can be read.
        /// </summary>
        public TestResult TestCertificate(string certPath, string keyPath)
        {
            var result = new TestResult { TestName = "Certificate" };
            // Missing files are reported before anything is read, with a clearer message.
            if (!File.Exists(certPath))
                return Fail(result, "Certificate file not found: " + certPath);
            if (!string.IsNullOrWhiteSpace(keyPath) && !File.Exists(keyPath))
                return Fail(result, "Key file not found: " + keyPath);
            try
            {
                if (!string.IsNullOrWhiteSpace(keyPath))
                    File.ReadAllBytes(keyPath);
                var cert = new X509Certificate2(File.ReadAllBytes(certPath));
                DateTime now = DateTime.Now;
                // NotBefore and NotAfter are local times, so they are compared against local now.
                if (now < cert.NotBefore || now > cert.NotAfter)
                    return Fail(result, "Certificate is not valid now", string.Format("{0}, valid {1} to {2}", cert.Subject, cert.NotBefore, cert.NotAfter));
                result.Success = true;
                result.Message = "Certificate is valid";
                result.Details = string.Format("{0}, valid until {1}", cert.Subject, cert.NotAfter);
            }
            catch (Exception e) when (e is System.Security.Cryptography.CryptographicException || e is IOException || e is UnauthorizedAccessException)
            {
                Fail(result, "Certificate cannot be read", e.Message);
            }
            return result;
        }

        private static TestResult TestLogFile(string path)
        {
            var result = new TestResult { TestName = "Log file" };
            try
            {
                // Append creates a missing file, so a passing test can leave an empty log behind;
                // ReadWrite sharing lets it pass while the relay holds the log open.
                using (new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite))
                {
                }
                result.Success = true;
                result.Message = "Log file can be written";
                result.Details = path;
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is ArgumentException || e is NotSupportedException)
            {
                Fail(result, "Log file cannot be written", path + ": " + e.Message);
            }
            return result;
        }

        /// <summary>
        /// Details is overwritten, with null when none is given; the same instance is returned so
        /// callers can return Fail(...) directly.
        /// </summary>
        private static TestResult Fail(TestResult result, string message, string details = null)
        {
            result.Success = false;
            result.Message = message;
            result.Details = details;
            return result;
        }
    }
}
