// Stand-in for the COM MIME component whose interfaces LANDETRO.MimeCOM declares: there is no
// COM here, so these classes implement IMimeEntity and IHeaderField over a message parsed by
// MimeKit. Not the component itself.
namespace LANDETRO.MimeCOM
{
    using System.IO;

    /// <summary>
    /// One entity of a parsed message: the whole message, or one of its sub-parts.
    /// </summary>
    public class MimeEntityClass : IMimeEntity
    {
        private readonly MimeKit.MimeEntity entity;

        /// <summary>
        /// Parses the message in the file; its top-level headers are this entity's headers.
        /// </summary>
        public MimeEntityClass(string fileName)
            : this(MimeKit.MimeEntity.Load(fileName))
        {
        }

        private MimeEntityClass(MimeKit.MimeEntity entity)
        {
            this.entity = entity;
        }

        public string Charset
        {
            get { return entity.ContentType.Charset ?? ""; }
        }

        public string ContentType
        {
            get { return entity.ContentType.MimeType; }
        }

        public string FileName
        {
            get { return (entity as MimeKit.MimePart)?.FileName ?? entity.ContentDisposition?.FileName ?? ""; }
        }

        public bool IsMultipart
        {
            get { return entity is MimeKit.Multipart; }
        }

        public HeaderCollectionClass GetHeaders()
        {
            var headers = new HeaderCollectionClass();
            foreach (MimeKit.Header header in entity.Headers)
            {
                headers.Add(new HeaderFieldClass(header));
            }
            return headers;
        }

        public MimeEntityCollectionClass Children
        {
            get
            {
                var children = new MimeEntityCollectionClass();
                if (entity is MimeKit.Multipart multipart)
                {
                    foreach (MimeKit.MimeEntity child in multipart)
                    {
                        children.Add(new MimeEntityClass(child));
                    }
                }
                return children;
            }
        }

        /// <summary>
        /// The part's content with its transfer encoding undone, as a byte array; a multipart
        /// entity has none of its own.
        /// </summary>
        public object GetData()
        {
            var data = new MemoryStream();
            if (entity is MimeKit.MimePart part && part.Content != null)
            {
                part.Content.DecodeTo(data);
            }
            else if (entity is MimeKit.MessagePart message)
            {
                message.Message.WriteTo(data);
            }
            return data.ToArray();
        }
    }

    /// <summary>
    /// One header field of an entity; setting Value changes the field in the parsed message.
    /// </summary>
    public class HeaderFieldClass : IHeaderField
    {
        private readonly MimeKit.Header header;

        public HeaderFieldClass(MimeKit.Header header)
        {
            this.header = header;
        }

        public string Name
        {
            get { return header.Field; }
        }

        public string Value
        {
            get { return header.Value; }
            set { header.Value = value; }
        }
    }
}
