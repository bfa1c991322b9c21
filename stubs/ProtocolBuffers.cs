// Stand-in for the runtime of protobuf-csharp-port (namespace Google.ProtocolBuffers), which no package
// registry serves: only what the message classes of this library call. The encoding itself is handed on to
// the served package Google.Protobuf (CodedOutputStream / CodedInputStream), so the wire format is real.
using System.IO;
using Google.Protobuf;

namespace Google.ProtocolBuffers
{
    /// <summary>
    /// Immutable bytes of a bytes field.
    /// </summary>
    public sealed class ByteString
    {
        private readonly byte[] bytes;

        private ByteString(byte[] bytes)
        {
            this.bytes = bytes;
        }

        public static ByteString Empty { get; } = new ByteString(new byte[0]);

        public int Length
        {
            get { return bytes.Length; }
        }

        public static ByteString CopyFrom(byte[] bytes)
        {
            return new ByteString((byte[])bytes.Clone());
        }

        public byte[] ToByteArray()
        {
            return (byte[])bytes.Clone();
        }
    }

    /// <summary>
    /// Base of a message: it writes its fields, the base turns them into bytes.
    /// </summary>
    public abstract class GeneratedMessage
    {
        public abstract void WriteTo(CodedOutputStream output);

        public byte[] ToByteArray()
        {
            using (var stream = new MemoryStream())
            {
                var output = new CodedOutputStream(stream);
                WriteTo(output);
                output.Flush();
                return stream.ToArray();
            }
        }

        protected static void WriteString(CodedOutputStream output, int fieldNumber, string value)
        {
            if (!string.IsNullOrEmpty(value))
            {
                output.WriteTag(fieldNumber, WireFormat.WireType.LengthDelimited);
                output.WriteString(value);
            }
        }

        protected static void WriteMessage(CodedOutputStream output, int fieldNumber, GeneratedMessage message)
        {
            output.WriteTag(fieldNumber, WireFormat.WireType.LengthDelimited);
            output.WriteBytes(Google.Protobuf.ByteString.CopyFrom(message.ToByteArray()));
        }
    }

    /// <summary>
    /// Base of a message's builder: it reads the fields it knows, the base feeds it the bytes and skips the
    /// fields it does not know.
    /// </summary>
    public abstract class GeneratedBuilder<TMessage, TBuilder>
        where TMessage : new()
        where TBuilder : GeneratedBuilder<TMessage, TBuilder>
    {
        protected TMessage result = new TMessage();

        /// <summary>
        /// Reads the field of the tag into result; false for a field it does not know.
        /// </summary>
        protected abstract bool MergeField(uint tag, CodedInputStream input);

        /// <summary>
        /// Only a byte array is read; protobuf-csharp-port's builders also merge from a ByteString
        /// or a stream.
        /// </summary>
        public TBuilder MergeFrom(byte[] data)
        {
            var input = new CodedInputStream(data);
            uint tag;
            while ((tag = input.ReadTag()) != 0)
            {
                if (!MergeField(tag, input))
                {
                    input.SkipLastField();
                }
            }

            return (TBuilder)this;
        }

        /// <summary>
        /// Required fields are not checked, unlike protobuf-csharp-port, whose Build throws
        /// UninitializedMessageException.
        /// </summary>
        public TMessage Build()
        {
            TMessage built = result;
            result = new TMessage();
            return built;
        }
    }
}
