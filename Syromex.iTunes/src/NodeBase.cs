namespace Syromex.iTunes
{
    using System.IO;

    /// <summary>
    /// A chunk of the library file, parsed from and written to a reader or writer positioned at
    /// its first byte.
    /// </summary>
    public interface INode
    {
        int HeaderLength { get; }
        int DataLength { get; }
        bool Parse(BinaryReader reader);
        bool Write(BinaryWriter writer);
    }

    /// <summary>
    /// Told when its NodeCollection gains or loses a chunk.
    /// </summary>
    public interface INodeContainer
    {
        void OnNodeAdd(INode value);
        void OnNodeRemoved(INode value);
    }

    /// <summary>
    /// A chunk with a header: signature, header length, size (header and data), then three
    /// values, 4 bytes each in the chunk's endian, and any further header bytes kept as read.
    /// </summary>
    public class NodeBase : INode
    {
        public const int MinHeaderLength = 24;

        protected Endian endian;
        private string signature;
        private int size = -1;
        private int unknown1;
        private int unknown3;
        private byte[] extraHeader = new byte[0];

        public NodeBase(Endian endian)
        {
            this.endian = endian;
        }

        public NodeBase(string signature, int unknown1, int unknown2, int unknown3, Endian endian)
        {
            this.signature = signature;
            this.unknown1 = unknown1;
            this.Unknown2 = unknown2;
            this.unknown3 = unknown3;
            this.endian = endian;
        }

        public string Signature
        {
            get { return signature; }
        }

        public int Unknown1
        {
            get { return unknown1; }
        }

        public int Unknown2 { get; set; }

        public int Unknown3
        {
            get { return unknown3; }
        }

        public int HeaderLength
        {
            get { return MinHeaderLength + extraHeader.Length; }
        }

        public virtual int DataLength
        {
            get { return 0; }
        }

        /// <summary>
        /// While parsing, the size read from the header; otherwise header plus data.
        /// </summary>
        public int Size
        {
            get { return size >= 0 ? size : HeaderLength + DataLength; }
        }

        public bool Parse(BinaryReader reader)
        {
            try
            {
                return OnParse(reader);
            }
            finally
            {
                size = -1;
            }
        }

        public bool Write(BinaryWriter writer)
        {
            return OnWrite(writer);
        }

        protected virtual bool OnParse(BinaryReader reader)
        {
            byte[] header = reader.ReadBytes(MinHeaderLength);
            if (header.Length < MinHeaderLength)
            {
                return false;
            }
            signature = Util.ReadSignature(header, 0, endian);
            int headerLength = EndianAwareBinaryReader.ReadInt32(header, 4, endian);
            size = EndianAwareBinaryReader.ReadInt32(header, 8, endian);
            unknown1 = EndianAwareBinaryReader.ReadInt32(header, 12, endian);
            Unknown2 = EndianAwareBinaryReader.ReadInt32(header, 16, endian);
            unknown3 = EndianAwareBinaryReader.ReadInt32(header, 20, endian);
            if (headerLength < MinHeaderLength || size < headerLength)
            {
                return false;
            }
            extraHeader = reader.ReadBytes(headerLength - MinHeaderLength);
            return extraHeader.Length == headerLength - MinHeaderLength;
        }

        protected virtual bool OnWrite(BinaryWriter writer)
        {
            byte[] header = new byte[MinHeaderLength];
            Util.WriteSignature(header, 0, signature, endian);
            EndianAwareBinaryWriter.WriteInt(header, 4, HeaderLength, endian);
            EndianAwareBinaryWriter.WriteInt(header, 8, Size, endian);
            EndianAwareBinaryWriter.WriteInt(header, 12, unknown1, endian);
            EndianAwareBinaryWriter.WriteInt(header, 16, Unknown2, endian);
            EndianAwareBinaryWriter.WriteInt(header, 20, unknown3, endian);
            writer.Write(header);
            writer.Write(extraHeader);
            return true;
        }
    }
}
