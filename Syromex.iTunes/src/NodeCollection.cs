/*
 * Holds a container chunk's children in order and tells the owning container of each add or
 * remove, so it can keep its header count in step. Parse cuts a byte range into child chunks, each
 * parsed from its own slice of the buffer, and Write sends them back in the same order.
 */
namespace Syromex.iTunes
{
    using System.Collections;
    using System.Collections.Generic;
    using System.IO;

    /// <summary>
    /// The children of a container chunk. A "hohm" chunk holds one raw value; other chunks hold
    /// child chunks, and bytes that don't form a valid chunk header are kept whole as raw content.
    /// </summary>
    public class NodeCollection : IEnumerable<INode>
    {
        private readonly INodeContainer owner;
        private readonly List<INode> nodes = new List<INode>();

        public NodeCollection(INodeContainer owner)
        {
            this.owner = owner;
        }

        public int Count
        {
            get { return nodes.Count; }
        }

        public INode this[int index]
        {
            get { return nodes[index]; }
        }

        public void Add(INode value)
        {
            // The node is stored before the owner is told, so the owner sees the new Count, which
            // NodeContainer copies into Unknown2.
            nodes.Add(value);
            owner.OnNodeAdd(value);
        }

        public bool Remove(INode value)
        {
            bool removed = nodes.Remove(value);
            if (removed)
            {
                owner.OnNodeRemoved(value);
            }
            return removed;
        }

        public bool Parse(BinaryReader reader, int length, Endian endian)
        {
            // The whole range is read up front, so each child parses from its own slice and cannot
            // read past its declared size.
            byte[] bytes = reader.ReadBytes(length);
            if (length < 0 || bytes.Length != length)
            {
                return false;
            }
            NodeBase container = owner as NodeBase;
            bool raw = container != null && container.Signature == "hohm";
            int offset = 0;
            while (offset < length)
            {
                int left = length - offset;
                // With fewer than 24 bytes left, size and header length stay 0, which fails the
                // check below and keeps the tail as raw content.
                int size = left >= NodeBase.MinHeaderLength ? EndianAwareBinaryReader.ReadInt32(bytes, offset + 8, endian) : 0;
                int headerLength = left >= NodeBase.MinHeaderLength ? EndianAwareBinaryReader.ReadInt32(bytes, offset + 4, endian) : 0;
                // E.g. 30 bytes left with a header of 24 and a size of 40: 40 > 30, so the 30
                // bytes become one UnknownNode.
                if (raw || headerLength < NodeBase.MinHeaderLength || size < headerLength || size > left)
                {
                    byte[] content = new byte[left];
                    System.Array.Copy(bytes, offset, content, 0, left);
                    Add(new UnknownNode(content));
                    // Raw content takes all remaining bytes, so nothing after it is read as a
                    // chunk.
                    break;
                }
                NodeContainer child = new NodeContainer(endian);
                if (!child.Parse(new BinaryReader(new MemoryStream(bytes, offset, size))))
                {
                    return false;
                }
                Add(child);
                // The next child starts right after this one, e.g. sizes 40 and 32 put it at 0,
                // then 40, then 72.
                offset += size;
            }
            return true;
        }

        public bool Write(BinaryWriter writer)
        {
            foreach (INode node in nodes)
            {
                // Writing stops at the first failing child; the children written before it are
                // already in the output.
                if (!node.Write(writer))
                {
                    return false;
                }
            }
            return true;
        }

        public IEnumerator<INode> GetEnumerator()
        {
            return nodes.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
