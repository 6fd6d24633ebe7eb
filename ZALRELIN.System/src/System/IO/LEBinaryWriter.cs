/*
 * Counterpart of LEBinaryReader for output, wrapping a BinaryWriter. Bytes, booleans, chars,
 * strings and arrays are written unchanged. Every wider number goes through BitUtils.HostToLE
 * first, so the BinaryWriter overload that runs is the one matching HostToLE's return type. Close
 * and Dispose both close the inner writer and its stream.
 */
using System;
using System.Text;

using ZALRELIN.Common;

namespace System.IO
{
	public class LEBinaryWriter : IDisposable
	{
		private BinaryWriter writer;

		public LEBinaryWriter(Stream output)
		{
			this.writer = new BinaryWriter(output);
		}

		public LEBinaryWriter(Stream output, Encoding encoding)
		{
			this.writer = new BinaryWriter(output, encoding);
		}

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		public virtual void Close()
		{
			this.writer.Close();
		}

		/// <summary>
		/// Like the reader, this ignores the disposing flag and always closes the inner writer.
		/// </summary>
		protected virtual void Dispose(bool disposing)
		{
			this.writer.Close();
		}

		public virtual void Flush()
		{
			this.writer.Flush();
		}

		/// <summary>
		/// BinaryWriter.Seek flushes pending output before moving the stream and returns the new
		/// position; the offset is an int, so one call moves at most about 2 GB either way.
		/// </summary>
		public virtual long Seek(int offset, SeekOrigin origin)
		{
			return this.writer.Seek(offset, origin);
		}

		public virtual void Write(bool value)
		{
			this.writer.Write(value);
		}

		public virtual void Write(byte value)
		{
			this.writer.Write(value);
		}

		public virtual void Write(byte[] buffer)
		{
			this.writer.Write(buffer);
		}

		public virtual void Write(char[] chars)
		{
			this.writer.Write(chars);
		}

		public virtual void Write(sbyte value)
		{
			this.writer.Write(value);
		}

		public virtual void Write(char ch)
		{
			this.writer.Write(ch);
		}

		public virtual void Write(float value)
		{
			this.writer.Write(BitUtils.HostToLE(value));
		}

		public virtual void Write(double value)
		{
			this.writer.Write(BitUtils.HostToLE(value));
		}

		public virtual void Write(short value)
		{
			this.writer.Write(BitUtils.HostToLE(value));
		}

		public virtual void Write(int value)
		{
			this.writer.Write(BitUtils.HostToLE(value));
		}

		public virtual void Write(long value)
		{
			this.writer.Write(BitUtils.HostToLE(value));
		}

		/// <summary>
		/// Writes a 7-bit encoded length prefix and then the text in the constructor's encoding,
		/// the form LEBinaryReader.ReadString reads back.
		/// </summary>
		public virtual void Write(string value)
		{
			this.writer.Write(value);
		}

		public virtual void Write(ushort value)
		{
			this.writer.Write(BitUtils.HostToLE(value));
		}

		public virtual void Write(uint value)
		{
			this.writer.Write(BitUtils.HostToLE(value));
		}

		public virtual void Write(ulong value)
		{
			this.writer.Write(BitUtils.HostToLE(value));
		}

		public virtual void Write(byte[] buffer, int index, int count)
		{
			this.writer.Write(buffer, index, count);
		}

		public virtual void Write(char[] chars, int index, int count)
		{
			this.writer.Write(chars, index, count);
		}

		public virtual Stream BaseStream
		{
			get { return this.writer.BaseStream; }
		}
	}
}
