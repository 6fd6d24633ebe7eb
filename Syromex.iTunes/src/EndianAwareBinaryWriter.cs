/*
 * Writes numeric values to a stream in a chosen byte order, mirroring EndianAwareBinaryReader.
 * Each overridden Write encodes its value into a private 8-byte scratch buffer through a public
 * static encoder, then sends the first 2, 4 or 8 bytes straight to OutStream. The static encoders
 * can also fill any caller-supplied array at an offset; each writes exactly its value's width.
 * Bytes are extracted by shifting, and float and double bits come from unsafe pointer casts, so
 * output depends only on the chosen Endian. Writes not overridden here keep BinaryWriter's own
 * behaviour.
 */
using System.IO;
using System.Text;

namespace Syromex.iTunes
{
    public class EndianAwareBinaryWriter : BinaryWriter
    {
        /// <summary>
        /// Both constructors replace this initial value with their argument, so a new instance
        /// never uses it.
        /// </summary>
        private Endian endian = Endian.Big;
        /// <summary>
        /// Every Write reuses and overwrites these bytes; after a call, only the first width bytes
        /// belong to that value.
        /// </summary>
        private byte[] buffer = new byte[8];
        
        /// <summary>
        /// The encoding only affects BinaryWriter's own character and string writes.
        /// </summary>
        public EndianAwareBinaryWriter(Stream output, Encoding encoding, Endian endian) : base(output, encoding)
        {
            this.endian = endian;
        }

        public EndianAwareBinaryWriter(Stream output, Endian endian) : this(output, Encoding.UTF8, endian)
        {
        }

        /// <summary>
        /// The value is encoded in full before one write call sends all eight bytes.
        /// </summary>
        public override void Write(double value)
        {
            Write(this.buffer, 0, value, this.endian);
            this.OutStream.Write(this.buffer, 0, 8);
        }

        /// <summary>
        /// The array must hold offset + 8 bytes. Example: 1.0 has bits 0x3FF0000000000000, which
        /// big-endian writes as 3F F0 00 00 00 00 00 00 and little-endian writes in reverse.
        /// </summary>
        public static void Write(byte[] buffer, int offset, double value, Endian endian)
        {
            unsafe
            {
                var val8 = *(ulong*)&value;

                if (endian == Endian.Little)
                {
                    buffer[0 + offset] = (byte)(val8 >> 0);
                    buffer[1 + offset] = (byte)(val8 >> 8);
                    buffer[2 + offset] = (byte)(val8 >> 16);
                    buffer[3 + offset] = (byte)(val8 >> 24);
                    buffer[4 + offset] = (byte)(val8 >> 32);
                    buffer[5 + offset] = (byte)(val8 >> 40);
                    buffer[6 + offset] = (byte)(val8 >> 48);
                    buffer[7 + offset] = (byte)(val8 >> 56);
                }
                else
                {
                    // Big-endian puts the least significant byte at the highest index, so
                    // buffer[offset] receives the top byte.
                    buffer[7 + offset] = (byte)(val8 >> 0);
                    buffer[6 + offset] = (byte)(val8 >> 8);
                    buffer[5 + offset] = (byte)(val8 >> 16);
                    buffer[4 + offset] = (byte)(val8 >> 24);
                    buffer[3 + offset] = (byte)(val8 >> 32);
                    buffer[2 + offset] = (byte)(val8 >> 40);
                    buffer[1 + offset] = (byte)(val8 >> 48);
                    buffer[0 + offset] = (byte)(val8 >> 56);
                }
            }
        }

        public override void Write(short value)
        {
            Write(this.buffer, 0, value, this.endian);
            this.OutStream.Write(this.buffer, 0, 2);
        }

        /// <summary>
        /// The short is promoted to int before shifting and each byte cast keeps only the low eight
        /// bits, so sign extension never leaks in: -2 writes FF FE big-endian.
        /// </summary>
        public static void Write(byte[] buffer, int offset, short value, Endian endian)
        {
            if (endian == Endian.Little)
            {
                buffer[0 + offset] = (byte)(value >> 0);
                buffer[1 + offset] = (byte)(value >> 8);
            }
            else
            {
                buffer[1 + offset] = (byte)(value >> 0);
                buffer[0 + offset] = (byte)(value >> 8);
            }
        }

        /// <summary>
        /// No static Write takes an int, so passing an int to the static Write would resolve to the
        /// long overload and fill eight bytes; WriteInt keeps it at four.
        /// </summary>
        public override void Write(int value)
        {
            WriteInt(this.buffer, 0, value, this.endian);
            this.OutStream.Write(this.buffer, 0, 4);
        }

        /// <summary>
        /// 258 (0x00000102) gives 00 00 01 02 big-endian and 02 01 00 00 little-endian.
        /// Util.WriteSignature uses this to place a signature in an array.
        /// </summary>
        public static void WriteInt(byte[] buffer, int offset, int value, Endian endian)
        {
            if (endian == Endian.Little)
            {
                buffer[0 + offset] = (byte)(value >> 0);
                buffer[1 + offset] = (byte)(value >> 8);
                buffer[2 + offset] = (byte)(value >> 16);
                buffer[3 + offset] = (byte)(value >> 24);
            }
            else
            {
                buffer[3 + offset] = (byte)(value >> 0);
                buffer[2 + offset] = (byte)(value >> 8);
                buffer[1 + offset] = (byte)(value >> 16);
                buffer[0 + offset] = (byte)(value >> 24);
            }
        }

        public override void Write(long value)
        {
            Write(this.buffer, 0, value, this.endian);
            this.OutStream.Write(this.buffer, 0, 8);
        }

        /// <summary>
        /// Byte placement matches the double overload; arithmetic shifts of negative values do no
        /// harm because each cast keeps only the low byte.
        /// </summary>
        public static void Write(byte[] buffer, int offset, long value, Endian endian)
        {
            if (endian == Endian.Little)
            {
                buffer[0 + offset] = (byte)(value >> 0);
                buffer[1 + offset] = (byte)(value >> 8);
                buffer[2 + offset] = (byte)(value >> 16);
                buffer[3 + offset] = (byte)(value >> 24);
                buffer[4 + offset] = (byte)(value >> 32);
                buffer[5 + offset] = (byte)(value >> 40);
                buffer[6 + offset] = (byte)(value >> 48);
                buffer[7 + offset] = (byte)(value >> 56);
            }
            else
            {
                buffer[7 + offset] = (byte)(value >> 0);
                buffer[6 + offset] = (byte)(value >> 8);
                buffer[5 + offset] = (byte)(value >> 16);
                buffer[4 + offset] = (byte)(value >> 24);
                buffer[3 + offset] = (byte)(value >> 32);
                buffer[2 + offset] = (byte)(value >> 40);
                buffer[1 + offset] = (byte)(value >> 48);
                buffer[0 + offset] = (byte)(value >> 56);
            }
        }

        public override void Write(float value)
        {
            Write(this.buffer, 0, value, this.endian);
            this.OutStream.Write(this.buffer, 0, 4);
        }

        /// <summary>
        /// The float's bits are read as a uint, so 1.0f becomes 0x3F800000 and is written 3F 80 00
        /// 00 big-endian.
        /// </summary>
        public static void Write(byte[] buffer, int offset, float value, Endian endian)
        {
            unsafe
            {
                var val = *(uint*)&value;

                if (endian == Endian.Little)
                {
                    buffer[0 + offset] = (byte)(val >> 0);
                    buffer[1 + offset] = (byte)(val >> 8);
                    buffer[2 + offset] = (byte)(val >> 16);
                    buffer[3 + offset] = (byte)(val >> 24);
                }
                else
                {
                    buffer[3 + offset] = (byte)(val >> 0);
                    buffer[2 + offset] = (byte)(val >> 8);
                    buffer[1 + offset] = (byte)(val >> 16);
                    buffer[0 + offset] = (byte)(val >> 24);
                }
            }
        }

        public override void Write(ushort value)
        {
            Write(this.buffer, 0, value, this.endian);
            this.OutStream.Write(this.buffer, 0, 2);
        }

        /// <summary>
        /// 65534 writes FF FE big-endian, the same bytes as short -2.
        /// </summary>
        public static void Write(byte[] buffer, int offset, ushort value, Endian endian)
        {
            if (endian == Endian.Little)
            {
                buffer[0 + offset] = (byte)(value >> 0);
                buffer[1 + offset] = (byte)(value >> 8);
            }
            else
            {
                buffer[1 + offset] = (byte)(value >> 0);
                buffer[0 + offset] = (byte)(value >> 8);
            }
        }

        public override void Write(uint value)
        {
            Write(this.buffer, 0, value, this.endian);
            this.OutStream.Write(this.buffer, 0, 4);
        }

        /// <summary>
        /// Byte placement is identical to WriteInt.
        /// </summary>
        public static void Write(byte[] buffer, int offset, uint value, Endian endian)
        {
            if (endian == Endian.Little)
            {
                buffer[0 + offset] = (byte)(value >> 0);
                buffer[1 + offset] = (byte)(value >> 8);
                buffer[2 + offset] = (byte)(value >> 16);
                buffer[3 + offset] = (byte)(value >> 24);
            }
            else
            {
                buffer[3 + offset] = (byte)(value >> 0);
                buffer[2 + offset] = (byte)(value >> 8);
                buffer[1 + offset] = (byte)(value >> 16);
                buffer[0 + offset] = (byte)(value >> 24);
            }
        }

        public override void Write(ulong value)
        {
            Write(this.buffer, 0, value, this.endian);
            this.OutStream.Write(this.buffer, 0, 8);
        }

        /// <summary>
        /// For the same bit pattern, the output matches the long overload byte for byte.
        /// </summary>
        public static void Write(byte[] buffer, int offset, ulong value, Endian endian)
        {
            if (endian == Endian.Little)
            {
                buffer[0 + offset] = (byte)(value >> 0);
                buffer[1 + offset] = (byte)(value >> 8);
                buffer[2 + offset] = (byte)(value >> 16);
                buffer[3 + offset] = (byte)(value >> 24);
                buffer[4 + offset] = (byte)(value >> 32);
                buffer[5 + offset] = (byte)(value >> 40);
                buffer[6 + offset] = (byte)(value >> 48);
                buffer[7 + offset] = (byte)(value >> 56);
            }
            else
            {
                buffer[7 + offset] = (byte)(value >> 0);
                buffer[6 + offset] = (byte)(value >> 8);
                buffer[5 + offset] = (byte)(value >> 16);
                buffer[4 + offset] = (byte)(value >> 24);
                buffer[3 + offset] = (byte)(value >> 32);
                buffer[2 + offset] = (byte)(value >> 40);
                buffer[1 + offset] = (byte)(value >> 48);
                buffer[0 + offset] = (byte)(value >> 56);
            }
        }

        /// <summary>
        /// Only later writes use a new value; bytes already sent keep their order.
        /// </summary>
        public Endian Endian
        {
            get
            {
                return this.endian;
            }
            set
            {
                this.endian = value;
            }
        }

    }
}
