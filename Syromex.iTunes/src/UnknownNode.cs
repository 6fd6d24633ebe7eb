namespace Syromex.iTunes
{
    using System.IO;

    /// <summary>
    /// Raw content without a header, kept whole.
    /// </summary>
    public class UnknownNode : INode
    {
        public UnknownNode(byte[] data)
        {
            Data = data;
        }

        public byte[] Data { get; set; }

        public int HeaderLength
        {
            get { return 0; }
        }

        public int DataLength
        {
            get { return Data.Length; }
        }

        /// <summary>
        /// Takes the rest of the reader's stream.
        /// </summary>
        public bool Parse(BinaryReader reader)
        {
            Data = reader.ReadBytes((int)(reader.BaseStream.Length - reader.BaseStream.Position));
            return true;
        }

        public bool Write(BinaryWriter writer)
        {
            writer.Write(Data);
            return true;
        }
    }
}
