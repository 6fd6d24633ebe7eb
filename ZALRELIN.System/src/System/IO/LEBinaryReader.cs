/*
 * Wraps a BinaryReader over a caller-supplied stream and mirrors its read calls. Bytes, booleans,
 * chars and strings pass straight through. Multi-byte integers are read by BinaryReader and then
 * handed to BitUtils.LEToHost. Floats and doubles are read as raw bytes and decoded by
 * LEBitConverter. Closing or disposing closes the inner reader and, with it, the stream.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;

using ZALRELIN.Common;

namespace System.IO
{
	public class LEBinaryReader : IDisposable
	{
		private BinaryReader reader;

		public LEBinaryReader(Stream input)
		{
			this.reader = new BinaryReader(input);
		}  

		public LEBinaryReader(Stream input, Encoding encoding)
		{
			this.reader = new BinaryReader(input, encoding);
		}

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		public virtual void Close()
		{
			this.reader.Close();
		}

		/// <summary>
		/// The disposing flag is ignored, so this closes the inner reader, and so the underlying
		/// stream, whether it is reached from Dispose or from an override.
		/// </summary>
		protected virtual void Dispose(bool disposing)
		{
			this.reader.Close();
		}

		public virtual int PeekChar()
		{
			return this.reader.PeekChar();
		}

		public virtual int Read()
		{
			return this.reader.Read();
		}

		public virtual int Read(byte[] buffer, int index, int count)
		{
			return this.reader.Read(buffer, index, count);
		}

		public virtual int Read(char[] buffer, int index, int count)
		{
			return this.reader.Read(buffer, index, count);
		}

		public virtual bool ReadBoolean()
		{
			return this.reader.ReadBoolean();
		}

		public virtual byte ReadByte()
		{
			return this.reader.ReadByte();
		}

		public virtual byte[] ReadBytes(int count)
		{
			return this.reader.ReadBytes(count);
		}

		public virtual char ReadChar()
		{
			return this.reader.ReadChar();
		}

		public virtual char[] ReadChars(int count)
		{
			return this.reader.ReadChars(count);
		}

		public virtual float ReadSingle()
		{
			// Marshal.SizeOf gives 4 for float and 8 for double, so exactly that many raw bytes
			// are read, and decoding from offset 0 is left to LEBitConverter instead of
			// BinaryReader.ReadSingle or ReadDouble.
			byte[] buffer = this.reader.ReadBytes(Marshal.SizeOf(typeof(float)));
			return LEBitConverter.ToSingle(buffer, 0);
		}

		public virtual double ReadDouble()
		{
			byte[] buffer = this.reader.ReadBytes(Marshal.SizeOf(typeof(double)));
			return LEBitConverter.ToDouble(buffer, 0);
		}

		public virtual short ReadInt16()
		{
			return BitUtils.LEToHost(this.reader.ReadInt16());
		}

		public virtual int ReadInt32()
		{
			return BitUtils.LEToHost(this.reader.ReadInt32());
		}

		public virtual long ReadInt64()
		{
			return BitUtils.LEToHost(this.reader.ReadInt64());
		}

		public virtual sbyte ReadSByte()
		{
			return this.reader.ReadSByte();
		}

		/// <summary>
		/// Reads BinaryReader's length-prefixed string in the constructor's encoding, which is
		/// UTF-8 when none is given; no byte-order step applies.
		/// </summary>
		public virtual string ReadString()
		{
			return this.reader.ReadString();
		}

		public virtual ushort ReadUInt16()
		{
			return BitUtils.LEToHost(this.reader.ReadUInt16());
		}

		public virtual uint ReadUInt32()
		{
			return BitUtils.LEToHost(this.reader.ReadUInt32());
		}

		public virtual ulong ReadUInt64()
		{
			return BitUtils.LEToHost(this.reader.ReadUInt64());
		}

		public virtual Stream BaseStream
		{
			get { return this.reader.BaseStream; }
		}
	}
}
