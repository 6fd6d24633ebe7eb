/*
 * Reads numeric fields from a stream in a byte order chosen at construction, which can be changed
 * later through the Endian property. Each overridden read pulls exactly 2, 4 or 8 bytes from
 * BaseStream into a private scratch buffer via FillMyBuffer, then passes that buffer to the
 * matching public static decoder. The static decoders can also be called on any byte array at any
 * offset. Values are built by shifting bytes, and float and double bit patterns are reinterpreted
 * through unsafe pointers, so results depend only on the chosen Endian. Reads not overridden here
 * keep BinaryReader's own behaviour.
 */
using System.IO;
using System.Text;

namespace Syromex.iTunes
{
    public class EndianAwareBinaryReader : BinaryReader
    {
        /// <summary>
        /// Every instance read passes this value at call time, so a change through the Endian
        /// property applies from the next read on.
        /// </summary>
        private Endian endian;
        /// <summary>
        /// Eight bytes is the widest value read here; each read overwrites the buffer from index 0,
        /// so its contents are valid only until the next read.
        /// </summary>
        private byte[] buffer = new byte[8];
        
        /// <summary>
        /// The encoding goes to BinaryReader for its own character and string reads; the numeric
        /// reads below never use it.
        /// </summary>
        public EndianAwareBinaryReader(Stream input, Encoding encoding, Endian endian) : base(input, encoding)
        {
            this.endian = endian;
        }

        public EndianAwareBinaryReader(Stream input, Endian endian) : this(input, Encoding.UTF8, endian)
        {
        }

        /// <summary>
        /// The array must hold startIndex + 8 bytes. Example, big-endian bytes 3F F0 00 00 00 00 00
        /// 00: the first four give 0x3FF00000 and the rest give 0, and the combined bits
        /// 0x3FF0000000000000 read as 1.0.
        /// </summary>
        public static double ReadDouble(byte[] buffer, int startIndex, Endian endian)
        {
            if (endian == Endian.Little)
            {
                var low = (uint)(buffer[startIndex + 0] | buffer[startIndex + 1] << 8 | buffer[startIndex + 2] << 16 | buffer[startIndex + 3] << 24);
                var high = (uint)(buffer[startIndex + 4] | buffer[startIndex + 5] << 8 | buffer[startIndex + 6] << 16 | buffer[startIndex + 7] << 24);
                unsafe
                {
                    // The pointer cast reinterprets the 64 bits as a double rather than converting
                    // the integer numerically.
                    ulong val8 = ((ulong)high) << 32 | low;
                    return *(double*)&val8;
                }
            }
            else
            {
                // Here the variable named low holds bytes 0 to 3, most significant first, and it
                // becomes the upper half when the halves are combined below.
                var low = (uint)(buffer[startIndex + 3] | buffer[startIndex + 2] << 8 | buffer[startIndex + 1] << 16 | buffer[startIndex + 0] << 24);
                var high = (uint)(buffer[startIndex + 7] | buffer[startIndex + 6] << 8 | buffer[startIndex + 5] << 16 | buffer[startIndex + 4] << 24);
                unsafe
                {
                    ulong val8 = ((ulong)low) << 32 | high;
                    return *(double*)&val8;
                }
            }
        }

        /// <summary>
        /// Fills the scratch buffer with eight stream bytes, then decodes them in the current byte
        /// order; the other overrides follow the same pattern with their own widths.
        /// </summary>
        public override double ReadDouble()
        {
            FillMyBuffer(8);
            return ReadDouble(this.buffer, 0, this.endian);
        }

        /// <summary>
        /// The cast to short keeps the low 16 bits, so big-endian FF FE gives 0xFFFE, which is -2.
        /// </summary>
        public static short ReadInt16(byte[] buffer, int startIndex, Endian endian)
        {
            if (endian == Endian.Little)
            {
                return (short)(buffer[startIndex + 0] | buffer[startIndex + 1] << 8);
            }
            else
            {
                return (short)(buffer[startIndex + 1] | buffer[startIndex + 0] << 8);
            }
        }

        public override short ReadInt16()
        {
            FillMyBuffer(2);
            return ReadInt16(this.buffer, 0, this.endian);
        }

        /// <summary>
        /// For bytes 00 00 01 02, little-endian gives 0x02010000 (33619968) and big-endian gives
        /// 0x00000102 (258). A top byte of 0x80 or more lands in the sign bit and yields a negative
        /// int.
        /// </summary>
        public static int ReadInt32(byte[] buffer, int startIndex, Endian endian)
        {
            if (endian == Endian.Little)
            {
                return (buffer[startIndex + 0] | buffer[startIndex + 1] << 8 | buffer[startIndex + 2] << 16 | buffer[startIndex + 3] << 24);
            }
            else
            {
                return (buffer[startIndex + 3] | buffer[startIndex + 2] << 8 | buffer[startIndex + 1] << 16 | buffer[startIndex + 0] << 24);
            }
        }

        public override int ReadInt32()
        {
            FillMyBuffer(4);
            return ReadInt32(this.buffer, 0, this.endian);

        }

        /// <summary>
        /// Each half is cast to uint so that widening to long zero-extends instead of
        /// sign-extending; as in ReadDouble, big-endian order takes the first four bytes as the
        /// upper half.
        /// </summary>
        public static long ReadInt64(byte[] buffer, int startIndex, Endian endian)
        {
            if (endian == Endian.Little)
            {
                var low = (uint)(buffer[startIndex + 0] | buffer[startIndex + 1] << 8 | buffer[startIndex + 2] << 16 | buffer[startIndex + 3] << 24);
                var high = (uint)(buffer[startIndex + 4] | buffer[startIndex + 5] << 8 | buffer[startIndex + 6] << 16 | buffer[startIndex + 7] << 24);
                return ((long)high) << 32 | low;
            }
            else
            {
                var low = (uint)(buffer[startIndex + 3] | buffer[startIndex + 2] << 8 | buffer[startIndex + 1] << 16 | buffer[startIndex + 0] << 24);
                var high = (uint)(buffer[startIndex + 7] | buffer[startIndex + 6] << 8 | buffer[startIndex + 5] << 16 | buffer[startIndex + 4] << 24);
                return ((long)low) << 32 | high;
            }
        }

        public override long ReadInt64()
        {
            FillMyBuffer(8);
            return ReadInt64(this.buffer, 0, this.endian);
        }

        /// <summary>
        /// Builds the 32-bit pattern and reinterprets it, so big-endian 3F 80 00 00 gives 1.0f.
        /// </summary>
        public static float ReadSingle(byte[] buffer, int startIndex, Endian endian)
        {
            if (endian == Endian.Little)
            {
                var val = (uint)(buffer[startIndex + 0] | buffer[startIndex + 1] << 8 | buffer[startIndex + 2] << 16 | buffer[startIndex + 3] << 24);
                unsafe
                {
                    return *(float*)&val;
                }
            }
            else
            {
                var val = (uint)(buffer[startIndex + 3] | buffer[startIndex + 2] << 8 | buffer[startIndex + 1] << 16 | buffer[startIndex + 0] << 24);
                unsafe
                {
                    return *(float*)&val;
                }
            }
        }

        public override float ReadSingle()
        {
            FillMyBuffer(4);
            return ReadSingle(this.buffer, 0, this.endian);
        }

        /// <summary>
        /// Big-endian FF FE gives 65534 here, not -2.
        /// </summary>
        public static ushort ReadUInt16(byte[] buffer, int startIndex, Endian endian)
        {
            if (endian == Endian.Little)
            {
                return (ushort)(buffer[startIndex + 0] | buffer[startIndex + 1] << 8);
            }
            else
            {
                return (ushort)(buffer[startIndex + 1] | buffer[startIndex + 0] << 8);
            }
        }

        public override ushort ReadUInt16()
        {
            FillMyBuffer(2);
            return ReadUInt16(this.buffer, 0, this.endian);
        }

        /// <summary>
        /// The cast keeps the bit pattern, so big-endian 80 00 00 00 gives 2147483648.
        /// </summary>
        public static uint ReadUInt32(byte[] buffer, int startIndex, Endian endian)
        {
            if (endian == Endian.Little)
            {
                return (uint)(buffer[startIndex + 0] | buffer[startIndex + 1] << 8 | buffer[startIndex + 2] << 16 | buffer[startIndex + 3] << 24);
            }
            else
            {
                return (uint)(buffer[startIndex + 3] | buffer[startIndex + 2] << 8 | buffer[startIndex + 1] << 16 | buffer[startIndex + 0] << 24);
            }
        }

        public override uint ReadUInt32()
        {
            FillMyBuffer(4);
            return ReadUInt32(this.buffer, 0, this.endian);
        }

        public static ulong ReadUInt64(byte[] buffer, int startIndex, Endian endian)
        {
            if (endian == Endian.Little)
            {
                var low = (uint)(buffer[startIndex + 0] | buffer[startIndex + 1] << 8 | buffer[startIndex + 2] << 16 | buffer[startIndex + 3] << 24);
                var high = (uint)(buffer[startIndex + 4] | buffer[startIndex + 5] << 8 | buffer[startIndex + 6] << 16 | buffer[startIndex + 7] << 24);
                return ((ulong)high) << 32 | low;
            }
            else
            {
                var low = (uint)(buffer[startIndex + 3] | buffer[startIndex + 2] << 8 | buffer[startIndex + 1] << 16 | buffer[startIndex + 0] << 24);
                var high = (uint)(buffer[startIndex + 7] | buffer[startIndex + 6] << 8 | buffer[startIndex + 5] << 16 | buffer[startIndex + 4] << 24);
                return ((ulong)low) << 32 | high;
            }

        }

        public override ulong ReadUInt64()
        {
            FillMyBuffer(8);
            return ReadUInt64(this.buffer, 0, this.endian);
        }

        /// <summary>
        /// Stream.Read may return fewer bytes than requested, so this loops until numBytes have
        /// arrived. A return of 0 first raises EndOfStreamException, and bytes already consumed
        /// stay consumed. numBytes must be at most 8, the scratch buffer's length.
        /// </summary>
        private void FillMyBuffer(int numBytes)
        {
            int index = 0;
            int bytesRead;

            // ReadByte returns -1 at end of stream instead of 0.
            if (numBytes == 1)
            {
                bytesRead = this.BaseStream.ReadByte();
                if (bytesRead == -1)
                {
                    throw new EndOfStreamException("Attempted to read past the end of the stream.");
                }
                else
                {
                    this.buffer[0] = (byte)bytesRead;
                    return;
                }
            }

            do
            {
                // Each pass asks only for the bytes still missing and stores them after those
                // already read.
                bytesRead = this.BaseStream.Read(this.buffer, index, numBytes - index);
                if (bytesRead == 0)
                {
                    throw new EndOfStreamException("Attempted to read past the end of the stream.");
                }
                index += bytesRead;
            }
            while (index < numBytes);
        }

        /// <summary>
        /// Bytes already consumed are not reinterpreted when this changes.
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
