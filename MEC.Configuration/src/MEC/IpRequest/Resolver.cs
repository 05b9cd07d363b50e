using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace MEC.IpRequest
{
    /// <summary>One DNS question: a name, a record type and a class.</summary>
    public class Question
    {
        public string Domain { get; }
        public DnsType Type { get; }
        public DnsClass Class { get; }

        public Question(string domain, DnsType type, DnsClass dnsClass)
        {
            // The 255 limit is checked before the trailing dot is removed.
            if (string.IsNullOrEmpty(domain) || domain.Length > 255)
                throw new ArgumentException("Invalid domain name", nameof(domain));
            // Without this, "example.com." would split into a trailing empty label, which Write
            // rejects.
            Domain = domain.TrimEnd('.');
            Type = type;
            Class = dnsClass;
        }

        internal Question(Pointer pointer)
        {
            Domain = pointer.ReadDomain();
            Type = (DnsType)pointer.ReadShort();
            Class = (DnsClass)pointer.ReadShort();
        }

        internal void Write(List<byte> message)
        {
            foreach (var label in Domain.Split('.'))
            {
                var bytes = Encoding.ASCII.GetBytes(label);
                // Each label must be 1 to 63 bytes; ".." yields an empty label and is rejected.
                if (bytes.Length == 0 || bytes.Length > 63)
                    throw new ArgumentException("Invalid domain name");
                message.Add((byte)bytes.Length);
                message.AddRange(bytes);
            }
            // The zero-length root label ends the name.
            message.Add(0);
            // Type and class are written big-endian, 16 bits each.
            message.Add((byte)((int)Type >> 8)); message.Add((byte)Type);
            message.Add((byte)((int)Class >> 8)); message.Add((byte)Class);
        }
    }

    /// <summary>A standard query holding one or more questions, recursion desired.</summary>
    public class Request
    {
        private readonly List<Question> _questions = new List<Question>();

        public void AddQuestion(Question question)
        {
            _questions.Add(question ?? throw new ArgumentNullException(nameof(question)));
        }

        internal byte[] GetMessage(ushort id)
        {
            // Twelve-byte header: id big-endian, flag byte 0x01 sets recursion desired, question
            // count big-endian (two questions give 0, 2), then zero answer, authority and
            // additional counts.
            var message = new List<byte> { (byte)(id >> 8), (byte)id, 1 /* recursion desired */, 0, (byte)(_questions.Count >> 8), (byte)_questions.Count, 0, 0, 0, 0, 0, 0 };
            foreach (var q in _questions)
                q.Write(message);
            return message.ToArray();
        }
    }

    /// <summary>A DNS reply: its return code and records.</summary>
    [Serializable]
    public class Response
    {
        public ReturnCode ReturnCode { get; }
        public Answer[] Answers { get; }
        public NameServer[] NameServers { get; }
        public AdditionalRecord[] AdditionalRecords { get; }

        internal Response(byte[] message)
        {
            // Starts after the 2-byte id, which Lookup has already matched.
            var pointer = new Pointer(message, 2);
            var flags = pointer.ReadShort();
            // The return code is the low 4 bits of the flags; values above Other are clamped to
            // Other.
            ReturnCode = (ReturnCode)Math.Min(flags & 0x000F, (int)ReturnCode.Other);
            int questions = pointer.ReadShort(), answers = pointer.ReadShort(), nameServers = pointer.ReadShort(), additional = pointer.ReadShort();
            for (var i = 0; i < questions; i++)
                new Question(pointer);
            Answers = Read(answers, () => new Answer(pointer));
            NameServers = Read(nameServers, () => new NameServer(pointer));
            AdditionalRecords = Read(additional, () => new AdditionalRecord(pointer));
        }

        private static T[] Read<T>(int count, Func<T> read)
        {
            var records = new T[count];
            for (var i = 0; i < count; i++)
                records[i] = read();
            return records;
        }
    }

    /// <summary>Sends a request to a DNS server over UDP (port 53) and reads its reply.</summary>
    public static class Resolver
    {
        private const int DnsPort = 53;
        private const int Timeout = 2000;
        private const int Attempts = 2;
        private static readonly Random Ids = new Random();

        public static Response Lookup(Request request, IPAddress dnsServer)
        {
            if (request == null) throw new ArgumentNullException(nameof(request));
            if (dnsServer == null) throw new ArgumentNullException(nameof(dnsServer));
            ushort id;
            // Random is not thread-safe, hence the lock; Next(ushort.MaxValue) gives ids 0 to
            // 65534.
            lock (Ids) id = (ushort)Ids.Next(ushort.MaxValue);
            var message = request.GetMessage(id);
            var server = new IPEndPoint(dnsServer, DnsPort);
            using (var socket = new Socket(server.AddressFamily, SocketType.Dgram, ProtocolType.Udp))
            {
                // Each receive waits 2000 ms, and a timeout throws SocketException; with two
                // attempts that is about 4 s, longer if stray datagrams restart the wait.
                socket.ReceiveTimeout = Timeout;
                SocketException last = null;
                for (var attempt = 0; attempt < Attempts; attempt++)
                {
                    try
                    {
                        // A retry resends the same id, so a late reply to the first send is still
                        // accepted.
                        socket.SendTo(message, server);
                        // 512 bytes is the size limit of a plain UDP DNS message.
                        var buffer = new byte[512];
                        while (true)
                        {
                            // The sender endpoint must be of the same address family as the
                            // server.
                            EndPoint from = new IPEndPoint(server.AddressFamily == AddressFamily.InterNetworkV6 ? IPAddress.IPv6Any : IPAddress.Any, 0);
                            var received = socket.ReceiveFrom(buffer, ref from);
                            // A reply to another query (or a stray datagram) is ignored.
                            if (received >= 12 && buffer[0] == (byte)(id >> 8) && buffer[1] == (byte)id)
                            {
                                // Copied so Response parses exactly the bytes received.
                                var reply = new byte[received];
                                Array.Copy(buffer, reply, received);
                                return new Response(reply);
                            }
                        }
                    }
                    catch (SocketException ex)
                    {
                        last = ex;
                    }
                }
                // Reached only after every attempt failed; the last socket error is kept as the
                // inner exception.
                throw new NoResponseException("No response from DNS server " + dnsServer, last);
            }
        }
    }
}
