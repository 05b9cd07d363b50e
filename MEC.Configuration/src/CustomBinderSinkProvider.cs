/*
 * Adds a type check to a .NET remoting server channel. The provider wraps the sink made by the
 * next provider in a sink that deserializes the raw request bytes once with a BinaryFormatter
 * whose binder admits only type names that match allowed prefixes. A rejected type makes the
 * binder throw, so the request never reaches the next sink. The request is buffered so it can be
 * read twice: once for the check and once by the next sink. Next must be set before CreateSink is
 * called, or no sink is created.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Security.Authentication;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters;
using System.Runtime.Serialization.Formatters.Binary;


namespace MEC.Configuration
{
    /// <summary>
    /// Implements a .NET remoting channel sink provider to support TypeFilterLevel
    /// sliding in a service like UNITY
    /// </summary>
    public class CustomBinderSinkProvider : IServerFormatterSinkProvider
    {
        /// <summary>
        /// This is the filter level given to each sink's formatter. It is Full unless whoever
        /// configures the provider sets it.
        /// </summary>
        public System.Runtime.Serialization.Formatters.TypeFilterLevel TypeFilterLevel { get; set; } = TypeFilterLevel.Full;
        public CustomBinderSinkProvider(System.Collections.IDictionary properties, System.Collections.ICollection providerData)
        {
        }

        // next provider in the chain
        private IServerChannelSinkProvider _next;

        public IServerChannelSinkProvider Next
        {
            get { return _next; }
            set { _next = value; }
        }

        /// <summary>
        /// After tracing, this returns null when Next is unset or when the next provider makes no
        /// sink. Otherwise the created sink is wrapped, so the type check runs ahead of it.
        /// </summary>
        public IServerChannelSink CreateSink(IChannelReceiver channel)
        {
            if (_next == null)
            {
                Trace.WriteLine("error: CreateSink() Next provider is not set", "RemotingHelper");
                return null;
            }

            IServerChannelSink sink = _next.CreateSink(channel);
            if (sink == null)
            {
                Trace.WriteLine("error: CreateSink() _next.CreateSink(channel) returned null!", "RemotingHelper");
                return null;
            }

            return new CustomBinaryServerFormatterSink(sink, TypeFilterLevel);

        }
        public void GetChannelData(IChannelDataStore channelData)
        {
            // no 2 do
        }
    }

    /// <summary>
    /// Custom sink to enforce the Class passed is a defined LANDETRO list so that
    /// malicious objects do no enter
    /// </summary>
    public class CustomBinaryServerFormatterSink : IServerChannelSink, IChannelSinkBase
    {
        private readonly IServerChannelSink _next;
        /// <summary>
        /// Each sink has one formatter, used only for the check. Its binder decides which types may
        /// be loaded during deserialization.
        /// </summary>
        private readonly BinaryFormatter _formatter;

        public CustomBinaryServerFormatterSink(IServerChannelSink nextSink, TypeFilterLevel filterLevel)
        {
            _next = nextSink;
            _formatter = new BinaryFormatter
            {
                FilterLevel = filterLevel,
                Binder = new AllowListSerializationBinder()
            };
        }

        public ServerProcessing ProcessMessage(IServerChannelSinkStack sinkStack, IMessage requestMsg, ITransportHeaders requestHeaders,
                                               Stream requestStream, out IMessage responseMsg, out ITransportHeaders responseHeaders,
                                               out Stream responseStream)
        {
            // Read message stream
            if (requestStream != null)
            {
                // The incoming stream may be readable only once, so it is copied into a byte array
                // that feeds both the check and the next sink.
                byte[] requestBytes;
                using (MemoryStream originalStream = new MemoryStream())
                {
                    requestStream.CopyTo(originalStream);
                    requestBytes = originalStream.ToArray();
                }

                // Deserialize the message once through the allow list binder to ensure that it holds only allowed types
                using (var stream = new MemoryStream(requestBytes))
                {
                    // The result is discarded. What matters is that Deserialize throws when the
                    // binder rejects any type in the graph, which ends the call before the next
                    // sink sees the request.
                    var message = (IMessage)_formatter.Deserialize(stream);
                }

                // A fresh stream, positioned at the start, replaces the consumed one so that the
                // next sink reads the same bytes.
                requestStream = new MemoryStream(requestBytes);
            }

            // Pushing this sink onto the stack routes an asynchronous response back through
            // AsyncProcessResponse.
            sinkStack.Push(this, null);
            var result = _next.ProcessMessage(sinkStack, requestMsg, requestHeaders, requestStream, out responseMsg, out responseHeaders, out responseStream);
            
            return result;
        }


        public void AsyncProcessResponse(IServerResponseChannelSinkStack sinkStack,
                                         object state,
                                         IMessage msg,
                                         ITransportHeaders headers,
                                         Stream stream)
        {
            // Responses are handed on to the next sink unchanged, with no type check on the way
            // out.
            _next?.AsyncProcessResponse(sinkStack, state, msg, headers, stream);
        }

        public Stream GetResponseStream(IServerResponseChannelSinkStack sinkStack, object state, IMessage msg,
                                        ITransportHeaders headers)
        {
            return null;
        }

        public IServerChannelSink NextChannelSink
        {
            get { return _next; }
        }

        public IDictionary Properties
        {
            get
            {
                return _next?.Properties;
            }
        }
    }

    /// <summary>
    /// Binder to deserialize objects using a whitelisy approach
    /// </summary>
    public class AllowListSerializationBinder : SerializationBinder {
        private static readonly List<string> _allowedNamespaces = new List<string> {
            "MEC",
            "LANDETRO.Installer",
            "LANDETRO.Common",
            "MailEssentials.ControlLists",
            "ContentSecurity.ML",
            "MailEssentials.Configuration",
            "ContentSecurity.Exceptions",
            "MailEssentials.PatchChecker",
            "Security.WinTrust",
            "MEDigest",
            "MailEssentials.Reporting",
            "LANDETRO.Directory",
            "TroubleShooter",
            "SosHelper",
            "MailEssentials.Utilities",
            "LibSpamNET",
            "NPWLBL_DBHandler"
        };

        private static readonly List<string> _allowedSystemTypes = new List<string>
        {
            "System.String",
            "System.Int32",
            "System.Int64",
            "System.Boolean",
            "System.Double",
            "System.Decimal",
            "System.Byte",
            "System.Char",
            "System.Object",
            "System.DateTime",
            "System.Guid",
            "System.Type",
            "System.UnitySerializationHolder",
            "System.DayOfWeek",
            "System.Int16",
            "System.UInt16",
            "System.UInt32",
            "System.UInt64",
            "System.SByte",
            "System.Single",
            "System.TimeSpan",
            "System.Enum",
            "System.DBNull",
            "System.Uri",
            "System.Exception",
            "System.Net",
            "System.Text",
            "System.Collections",
            "System.Data",
            "System.IO",
            "System.Security",
            "System.Runtime",
            "System.DirectoryServices",
            "System.Version"
        };

        public override Type BindToType(string assemblyName, string typeName)
        {
            // A dot is appended to each namespace entry before matching, so "MEC" admits
            // "MEC.Configuration.Sections.SmtpServerSettings" but not a name starting "MECX.";
            // case is ignored.
            if (_allowedNamespaces.Any(ns => typeName.StartsWith(ns + ".", StringComparison.OrdinalIgnoreCase)))
            {
                return Type.GetType($"{typeName}, {assemblyName}");
            }

            // No dot is appended to system entries, so they act as plain prefixes.
            // "System.Collections" also admits "System.Collections.Generic.List`1", and
            // "System.Int32" admits "System.Int32[]".
            if (_allowedSystemTypes.Any(s => typeName.StartsWith(s, StringComparison.OrdinalIgnoreCase)))
            {
                return Type.GetType($"{typeName}, {assemblyName}");
            }
            // Any name that no list matches is traced and then rejected with a
            // SerializationException, which aborts the whole deserialization and so the request.
            Trace.WriteLine($"Type '{typeName}' (assembly '{assemblyName}') is not allowed for deserialization.", "RemotingHelper");
            throw new SerializationException($"Type '{typeName}' (assembly '{assemblyName}') is not allowed for deserialization.");
        }
    }
}
