using System;
using System.Text;

namespace MEC.IpRequest
{
    /// <summary>A read position in a DNS message; names may point back into the message.</summary>
    public class Pointer
    {
        private readonly byte[] _message;
        private int _position;

        internal Pointer(byte[] message, int position)
        {
            _message = message;
            _position = position;
        }

        public byte ReadByte()
        {
            if (_position >= _message.Length)
                throw new IndexOutOfRangeException("The DNS message ends early");
            return _message[_position++];
        }

        public ushort ReadShort() => (ushort)(ReadByte() << 8 | ReadByte());

        public int ReadInt() => ReadShort() << 16 | ReadShort();

        internal void Skip(int count) => _position += count;

        /// <summary>A domain name: labels, or a pointer to labels earlier in the message.</summary>
        public string ReadDomain()
        {
            var name = new StringBuilder();
            var position = _position;
            var jumped = false;
            for (var hops = 0; hops < 64; hops++)
            {
                var length = _message[position++];
                if (length == 0)
                {
                    if (!jumped) _position = position;
                    return name.ToString();
                }
                if ((length & 0xC0) == 0xC0)
                {
                    var target = (length & 0x3F) << 8 | _message[position++];
                    if (!jumped) _position = position;
                    jumped = true;
                    position = target;
                    continue;
                }
                if (name.Length > 0) name.Append('.');
                name.Append(Encoding.ASCII.GetString(_message, position, length));
                position += length;
            }
            throw new FormatException("Too many name pointers in the DNS message");
        }
    }

    /// <summary>A resource record: owner name, type, class, time to live and its data (only type and A data are kept).</summary>
    [Serializable]
    public abstract class ResourceRecord
    {
        public DnsType Type { get; }
        /// <summary>The parsed data for A records; null for types this library does not read.</summary>
        public RecordBase Record { get; }

        protected ResourceRecord(Pointer pointer)
        {
            pointer.ReadDomain();
            Type = (DnsType)pointer.ReadShort();
            pointer.ReadShort(); // class
            pointer.ReadInt(); // time to live
            int length = pointer.ReadShort();
            if (Type == DnsType.ANAME && length == 4)
                Record = new ANameRecord(pointer);
            else
                pointer.Skip(length);
        }
    }
}
