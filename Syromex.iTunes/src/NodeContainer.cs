/*
 * Views a chunk whose data is a run of child chunks: parsing reads the header through NodeBase and
 * then hands the remaining bytes to the NodeCollection, writing emits the header and then each
 * child, and the child-count callbacks keep Unknown2 equal to the number of children.
 */
namespace Syromex.iTunes
{
    using System.IO;
    public class NodeContainer : NodeBase, INodeContainer
    {
        private NodeCollection children;

        public NodeContainer(Endian endian):base(endian)
        {
            children = new NodeCollection(this);
        }
        public NodeContainer(string signature, int unknown1, int unknown3,Endian endian)
            : base(signature, unknown1, 0, unknown3, endian)
        {            
            children = new NodeCollection(this);            
        }
        protected override bool OnParse(BinaryReader reader)
        {
            bool flag = base.OnParse(reader);
            if (!flag)
            {
                return false;
            }
            // Size is still the value read from the header here, since NodeBase.Parse resets it
            // only afterwards; a size of 100 with a 24-byte header leaves 76 bytes for the
            // children.
            return children.Parse(reader, Size - HeaderLength, endian);
        }

        protected override bool OnWrite(BinaryWriter writer)
        {
            bool flag = base.OnWrite(writer);
            if (!flag)
            {
                return false;
            }
            return children.Write(writer);
        }
        public NodeCollection Children
        {
            get
            {
                return this.children;
            }
        }

        void INodeContainer.OnNodeRemoved(INode value)
        {
            // Unknown2 follows the child count, so a later Write puts the current count into the
            // header.
            Unknown2 = children.Count;
        }

        void INodeContainer.OnNodeAdd(INode value)
        {
            Unknown2 = children.Count;
        }
        public override int DataLength
        {
            get
            {
                // Each child adds its header and data lengths; with no children the result is 0.
                int dataLen=0;
                foreach (INode node in children)
                {
                    dataLen += node.HeaderLength + node.DataLength;                    
                }
                return dataLen;
            }
        }
    }
}
