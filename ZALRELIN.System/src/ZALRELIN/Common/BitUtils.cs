using System;

namespace ZALRELIN.Common
{
	/// <summary>
	/// Byte order conversions between this host and little-endian or network (big-endian) data.
	/// On a little-endian host the LE conversions return the value unchanged.
	/// </summary>
	public static class BitUtils
	{
		public static short LEToHost(short value) { return BitConverter.IsLittleEndian ? value : Swap(value); }
		public static int LEToHost(int value) { return BitConverter.IsLittleEndian ? value : Swap(value); }
		public static long LEToHost(long value) { return BitConverter.IsLittleEndian ? value : Swap(value); }
		public static ushort LEToHost(ushort value) { return (ushort)LEToHost((short)value); }
		public static uint LEToHost(uint value) { return (uint)LEToHost((int)value); }
		public static ulong LEToHost(ulong value) { return (ulong)LEToHost((long)value); }

		public static short HostToLE(short value) { return LEToHost(value); }
		public static int HostToLE(int value) { return LEToHost(value); }
		public static long HostToLE(long value) { return LEToHost(value); }
		public static ushort HostToLE(ushort value) { return LEToHost(value); }
		public static uint HostToLE(uint value) { return LEToHost(value); }
		public static ulong HostToLE(ulong value) { return LEToHost(value); }

		/// <summary>
		/// Gives the float whose in-memory bytes are the little-endian form of value.
		/// </summary>
		public static float HostToLE(float value)
		{
			return BitConverter.ToSingle(BitConverter.GetBytes(HostToLE(BitConverter.ToInt32(BitConverter.GetBytes(value), 0))), 0);
		}

		public static double HostToLE(double value)
		{
			return BitConverter.Int64BitsToDouble(HostToLE(BitConverter.DoubleToInt64Bits(value)));
		}

		public static uint HostToNetworkOrder(uint value)
		{
			return BitConverter.IsLittleEndian ? (uint)Swap((int)value) : value;
		}

		public static uint NetworkToHostOrder(uint value)
		{
			return HostToNetworkOrder(value);
		}

		private static short Swap(short value)
		{
			return (short)(((value & 0xFF) << 8) | ((value >> 8) & 0xFF));
		}

		private static int Swap(int value)
		{
			return (Swap((short)value) << 16) | (Swap((short)(value >> 16)) & 0xFFFF);
		}

		private static long Swap(long value)
		{
			return ((long)Swap((int)value) << 32) | ((long)Swap((int)(value >> 32)) & 0xFFFFFFFFL);
		}
	}

	/// <summary>
	/// Reads floating point values from little-endian bytes, whatever the host's byte order.
	/// </summary>
	public static class LEBitConverter
	{
		public static float ToSingle(byte[] value, int startIndex)
		{
			return BitConverter.ToSingle(BitConverter.GetBytes(BitUtils.LEToHost(BitConverter.ToInt32(value, startIndex))), 0);
		}

		public static double ToDouble(byte[] value, int startIndex)
		{
			return BitConverter.Int64BitsToDouble(BitUtils.LEToHost(BitConverter.ToInt64(value, startIndex)));
		}
	}

	/// <summary>
	/// The Winsock LINGER layout: two 16-bit fields, 4 bytes in all.
	/// </summary>
	internal struct Linger
	{
		internal ushort OnOff;
		internal ushort Time;
	}
}
