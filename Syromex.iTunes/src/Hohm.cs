namespace Syromex.iTunes
{
    /// <summary>
    /// What a "hohm" chunk's value is; kept in the chunk's Unknown1.
    /// </summary>
    public enum HohmKind
    {
    }

    /// <summary>
    /// The text encoding flag Property writes as the first int of a value.
    /// </summary>
    public enum PropertyEncoding
    {
        ASCII = 0,
        Unicode = 1,
        UTF8 = 2,
        Windows1252 = 3
    }

    /// <summary>
    /// An item of the library, such as a property.
    /// </summary>
    public interface IItem
    {
    }

    /// <summary>
    /// A view of a "hohm" chunk, which carries one property value as its raw content.
    /// </summary>
    public class Hohm
    {
        protected NodeContainer data;
        protected Endian endian;

        public Hohm(INode node, Endian endian)
        {
            this.data = (NodeContainer)node;
            this.endian = endian;
        }

        /// <summary>
        /// A new "hohm" chunk, with unknown2 as its Unknown2 until a value is added.
        /// </summary>
        public Hohm(HohmKind kind, int unknown2, int unknown3, Endian endian)
        {
            this.data = new NodeContainer("hohm", (int)kind, unknown3, endian);
            this.data.Unknown2 = unknown2;
            this.endian = endian;
        }

        public HohmKind Kind
        {
            get { return (HohmKind)data.Unknown1; }
        }
    }
}
