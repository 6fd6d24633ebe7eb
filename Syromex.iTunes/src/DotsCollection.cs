namespace Syromex.iTunes
{
    using System.Collections;
    using System.Collections.Generic;
    using System.IO;

    /// <summary>
    /// The children of a container chunk. A "hohm" chunk holds one raw value; other chunks hold
    /// child chunks, and bytes that don't form a valid chunk header are kept whole as raw content.
    /// </summary>
    public class DotsCollection : IEnumerable<IDot>
    {
        private readonly IDotContainer owner;
        private readonly List<IDot> dots = new List<IDot>();

        public DotsCollection(IDotContainer owner)
        {
            this.owner = owner;
        }

        public int Count
        {
            get { return dots.Count; }
        }

        public IDot this[int index]
        {
            get { return dots[index]; }
        }

        public void Add(IDot value)
        {
            dots.Add(value);
            owner.OnDotAdd(value);
        }

        public bool Remove(IDot value)
        {
            bool removed = dots.Remove(value);
            if (removed)
            {
                owner.OnDotRemoved(value);
            }
            return removed;
        }

        public bool Parse(BinaryReader reader, int length, Endian endian)
        {
            byte[] bytes = reader.ReadBytes(length);
            if (length < 0 || bytes.Length != length)
            {
                return false;
            }
            ContentDotBase container = owner as ContentDotBase;
            bool raw = container != null && container.Signature == "hohm";
            int offset = 0;
            while (offset < length)
            {
                int left = length - offset;
                int size = left >= ContentDotBase.MinHeaderLength ? EndianAwareBinaryReader.ReadInt32(bytes, offset + 8, endian) : 0;
                int headerLength = left >= ContentDotBase.MinHeaderLength ? EndianAwareBinaryReader.ReadInt32(bytes, offset + 4, endian) : 0;
                if (raw || headerLength < ContentDotBase.MinHeaderLength || size < headerLength || size > left)
                {
                    byte[] content = new byte[left];
                    System.Array.Copy(bytes, offset, content, 0, left);
                    Add(new UnknownNode(content));
                    break;
                }
                NodeContainer child = new NodeContainer(endian);
                if (!child.Parse(new BinaryReader(new MemoryStream(bytes, offset, size))))
                {
                    return false;
                }
                Add(child);
                offset += size;
            }
            return true;
        }

        public bool Write(BinaryWriter writer)
        {
            foreach (IDot dot in dots)
            {
                if (!dot.Write(writer))
                {
                    return false;
                }
            }
            return true;
        }

        public IEnumerator<IDot> GetEnumerator()
        {
            return dots.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
