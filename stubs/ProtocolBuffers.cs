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
    }

    /// <summary>
    /// Base of a message's builder: it reads the fields it knows, the base feeds it the bytes.
    /// </summary>
    public abstract class GeneratedBuilder<TBuilder> where TBuilder : GeneratedBuilder<TBuilder>
    {
        public abstract TBuilder MergeFrom(CodedInputStream input);

        public TBuilder MergeFrom(byte[] data)
        {
            return MergeFrom(new CodedInputStream(data));
        }
    }
}
