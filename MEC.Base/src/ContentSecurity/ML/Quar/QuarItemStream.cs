using System;
using System.IO;
using System.Runtime.Remoting;
using System.Runtime.Serialization;

namespace ContentSecurity.ML.Quar
{
    /// <summary>
    /// A quarantined message's raw data, as IQuar.GetItemData hands it out. A stream is
    /// marshalled by reference, and a remote Read does not bring its buffer back; so this one
    /// travels by value: the caller gets a MemoryStream over a copy of the bytes.
    /// </summary>
    public class QuarItemStream : MemoryStream
    {
        public QuarItemStream(byte[] data) : base(data, false)
        {
        }

        public override ObjRef CreateObjRef(Type requestedType)
        {
            return new ByValue(ToArray());
        }

        [Serializable]
        private class ByValue : ObjRef
        {
            private readonly byte[] data;

            public ByValue(byte[] data)
            {
                this.data = data;
            }

            // The base constructor refuses entries of its own; the bytes are all this one needs.
            protected ByValue(SerializationInfo info, StreamingContext context)
            {
                data = (byte[])info.GetValue("data", typeof(byte[]));
            }

            public override void GetObjectData(SerializationInfo info, StreamingContext context)
            {
                base.GetObjectData(info, context);
                info.AddValue("data", data);
            }

            public override object GetRealObject(StreamingContext context)
            {
                return new MemoryStream(data, false);
            }
        }
    }
}
