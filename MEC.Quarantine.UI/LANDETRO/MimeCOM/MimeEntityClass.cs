namespace LANDETRO.MimeCOM
{
    using System;
    using System.IO;
    using MimeKit;
    using StreamHelper;

    /// <summary>
    /// One part of a message (or the message itself), read through MimeKit.
    /// </summary>
    public class MimeEntityClass : IMimeEntity
    {
        protected MimeEntity entity;
        protected HeaderList headers;

        protected MimeEntityClass()
        {
        }

        internal MimeEntityClass(MimeEntity entity)
        {
            this.entity = entity;
            headers = entity.Headers;
        }

        /// <summary>
        /// The charset parameter of the Content-Type, or null.
        /// </summary>
        public string Charset => entity.ContentType.Charset;

        /// <summary>
        /// The media type without parameters, e.g. "text/html".
        /// </summary>
        public string ContentType => entity.ContentType.MimeType;

        /// <summary>
        /// The attachment's file name (Content-Disposition filename or Content-Type name), or null.
        /// </summary>
        public string FileName => (entity as MimePart)?.FileName;

        public bool IsMultipart => entity is Multipart;

        /// <summary>
        /// The headers of that name (any case), decoded, in their order; empty if there are none.
        /// </summary>
        public HeaderCollectionClass GetHeader(string Name)
        {
            HeaderCollectionClass found = new HeaderCollectionClass();
            foreach (Header header in headers)
            {
                if (string.Equals(header.Field, Name, StringComparison.OrdinalIgnoreCase))
                    found.Add(new HeaderClass(header.Value));
            }
            return found;
        }

        /// <summary>
        /// The parts of a multipart; null for any other part.
        /// </summary>
        public MimeEntityCollectionClass Children
        {
            get
            {
                Multipart multipart = entity as Multipart;
                if (multipart == null)
                    return null;

                MimeEntityCollectionClass children = new MimeEntityCollectionClass();
                foreach (MimeEntity child in multipart)
                    children.Add(new MimeEntityClass(child));
                return children;
            }
        }

        /// <summary>
        /// The part's content with its transfer encoding undone (still in the part's charset), as an
        /// IStream held in memory, so it stays readable after the library's Uninit; an attached
        /// message as its text; null for a multipart.
        /// </summary>
        public object GetData()
        {
            MemoryStream data = new MemoryStream();
            if (entity is MimePart part)
            {
                part.Content?.DecodeTo(data);
            }
            else if (entity is MessagePart message)
            {
                message.Message.WriteTo(data);
            }
            else
            {
                return null;
            }
            data.Position = 0;
            return new ManagedIStream(data);
        }
    }

    /// <summary>
    /// A message: its headers are the message's own, the rest is its body's.
    /// </summary>
    public class MimeMessageClass : MimeEntityClass, IMimeMessage
    {
        private readonly LibraryContext context;

        internal MimeMessageClass(LibraryContext context)
        {
            this.context = context;
        }

        /// <summary>
        /// Reads the message from an IStream into a temporary file of the library context and parses
        /// it there; the parts' content is read from that file when asked for.
        /// </summary>
        public void Load(object pStream)
        {
            Stream file = context.CreateTempFile();
            new StreamOnIStream((System.Runtime.InteropServices.ComTypes.IStream)pStream).CopyTo(file);
            file.Position = 0;

            MimeMessage message = MimeMessage.Load(file, true);
            entity = message.Body;
            headers = message.Headers;
        }
    }
}
