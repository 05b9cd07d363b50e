using System;

namespace MEC.IpRequest
{
    /// <summary>
    /// An A record holding a four-byte IPv4 address.
    /// </summary>
    public class ANameRecord : RecordBase
    {
        /// <summary>
        /// The IP address that is associated with the name.
        /// </summary>
        internal System.Net.IPAddress _ipAddress;
        public System.Net.IPAddress IPAddress => this._ipAddress;
        /// <summary>
        /// Consumes exactly four bytes from the pointer in the order read. Since each value is a
        /// byte from 0 to 255, the dotted text always parses. For example, 192, 0, 2, 1 gives
        /// 192.0.2.1.
        /// </summary>
        internal ANameRecord(Pointer pointer)
        {
            byte b1 = pointer.ReadByte();
            byte b2 = pointer.ReadByte();
            byte b3 = pointer.ReadByte();
            byte b4 = pointer.ReadByte();

            this._ipAddress = System.Net.IPAddress.Parse($"{b1}.{b2}.{b3}.{b4}");
        }

        public override string ToString()
        {
            return this._ipAddress.ToString();
        }
    }
    /// <summary>
    /// The exception that is thrown when there is no response to a query.
    /// </summary>
    [Serializable]
    public class NoResponseException : System.SystemException
    {
        public NoResponseException()
            : base()
        { }
        /// <summary>
        /// A null message makes the base class supply its default message text.
        /// </summary>
        public NoResponseException(Exception innerException)
            : base(null, innerException)
        { }
        public NoResponseException(string message, Exception innerException)
            : base(message, innerException)
        { }
        /// <summary>
        /// Serialization constructor required so the [Serializable] exception can be rebuilt on
        /// deserialization.
        /// </summary>
        protected NoResponseException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context) : base(info, context) { }
    }
    public abstract class RecordBase
    {
        protected RecordBase() { }
    }

    /// <summary>
    /// Answer record returned for a query.
    /// </summary>
    [Serializable]
    public class Answer : ResourceRecord
    {
        /// <summary>
        /// Adds nothing to ResourceRecord; only the type marks the record as an answer. NameServer
        /// and AdditionalRecord follow the same pattern.
        /// </summary>
        internal Answer(Pointer pointer)
            : base(pointer)
        { }
    }
    
    /// <summary>
    /// NameServer with name server information to query.
    /// </summary>
    [Serializable]
    public class NameServer : ResourceRecord
    {
        internal NameServer(Pointer pointer)
            : base(pointer)
        { }
    }

    /// <summary>
    /// Additional record with extra information.
    /// </summary>
    [Serializable]
    public class AdditionalRecord : ResourceRecord
    {
        internal AdditionalRecord(Pointer pointer)
            : base(pointer)
        { }
    }
}
