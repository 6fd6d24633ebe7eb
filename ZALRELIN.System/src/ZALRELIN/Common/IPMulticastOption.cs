/*
 * Holds multicast join parameters. Two internal structs lay out IPv4 and IPv6 membership requests
 * for marshalling. IPv6MulticastOption carries a group address and an interface index, and checks
 * both in its constructors and again in its setters.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;

namespace ZALRELIN.Common
{
	internal struct IPMulticastRequest
	{
		internal int MulticastAddress;
		internal int InterfaceAddress;
		/// <summary>
		/// Two ints in sequential layout, so Size comes to 8 bytes.
		/// </summary>
		internal static readonly int Size = Marshal.SizeOf(typeof(IPMulticastRequest));
	}

	internal struct IPv6MulticastRequest
	{
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
		internal byte[] MulticastAddress;
		internal int InterfaceIndex;
		/// <summary>
		/// The 16-byte inline array plus one int gives a Size of 20 bytes.
		/// </summary>
		internal static readonly int Size = Marshal.SizeOf(typeof(IPv6MulticastRequest));
	}

	public class IPv6MulticastOption
	{
		private IPAddress m_Group;
		private long m_InterfaceIndex;

		public IPv6MulticastOption(IPAddress group)
		{
			if (group == null)
			{
				throw new ArgumentNullException("group");
			}
			Group = group;
			InterfaceIndex = 0;
		}

		public IPv6MulticastOption(IPAddress group, long ifindex)
		{
			if (group == null)
			{
				throw new ArgumentNullException("group");
			}
			// The index must fit an unsigned 32-bit value, 0 through 4294967295, even though it is
			// stored in a long.
			if (ifindex < 0 || ifindex > 0xFFFFFFFF)
			{
				throw new ArgumentOutOfRangeException("ifindex");
			}
			Group = group;
			InterfaceIndex = ifindex;
		}

		public IPAddress Group
		{
			get
			{
				return m_Group;
			}

			set
			{
				if (value == null)
				{
					throw new ArgumentNullException("value");
				}
				m_Group = value;
			}
		}

		public long InterfaceIndex
		{
			get
			{
				return m_InterfaceIndex;
			}

			set
			{
				if (value < 0 || value > 0xFFFFFFFF)
				{
					throw new ArgumentOutOfRangeException("value");
				}
				m_InterfaceIndex = value;
			}
		}
	}
}
