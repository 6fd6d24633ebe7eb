/*
 * Wraps an existing native Winsock socket handle and does its sending, receiving and option calls
 * directly through ws2_32.dll imports. The owned flag given at construction decides whether Close,
 * Dispose and the finalizer close that handle. FixSizeSend and FixSizeReceive loop over the public
 * Send/Receive(IntPtr, int), which go through private overloads that call native send/recv and
 * turn a SOCKET_ERROR result into a SocketException. Option access goes through GetSocketOption
 * and SetSocketOption, which NoDelay and Flush build on. A zero handle marks the object as closed,
 * and most operations then throw ObjectDisposedException.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Permissions;

namespace ZALRELIN.Common {
	public class RawSocket : IDisposable {
		/// <summary>
		/// Largest chunk handed to a single native send or recv call by FixSizeSend and
		/// FixSizeReceive.
		/// </summary>
		public const int SOCKET_SEND_RECV_SIZE = 65536; // 64KB
		/// <summary>
		/// Upper bound on count for FixSizeSend and FixSizeReceive; above it they return -1 without
		/// touching the socket.
		/// </summary>
		public const int SOCKET_SEND_RECV_MAX_SIZE = 268435456; // 64KB * 4096 = 256 MB

		/// <summary>
		/// Native handle; IntPtr.Zero means closed, which is what CleanedUp tests.
		/// </summary>
		private IntPtr socket;
		/// <summary>
		/// When false, Close leaves the handle open, so the caller keeps responsibility for closing
		/// it.
		/// </summary>
		private bool owned;

		/// <summary>
		/// Native IntPtr-based GetSockOpt
		/// </summary>
		[SuppressUnmanagedCodeSecurity]
		[DllImport("ws2_32.dll", SetLastError = true)]
		private static extern SocketError getsockopt(
			[In] IntPtr socketHandle,
			[In] SocketOptionLevel optionLevel,
			[In] SocketOptionName optionName,
			out int optionValue,
			[In, Out] ref int optionLength);

		/// <summary>
		/// Linger flavor of GetSockOpt
		/// </summary>
		[SuppressUnmanagedCodeSecurity]
		[DllImport("ws2_32.dll", SetLastError = true)]
		internal static extern SocketError getsockopt(
			[In]    IntPtr socketHandle,
			[In]    SocketOptionLevel optionLevel,
			[In]    SocketOptionName optionName,
			out Linger optionValue,
			[In, Out] ref int optionLength);

		/// <summary>
		/// IP Multicast flavor of GetSockOpt
		/// </summary>
		[SuppressUnmanagedCodeSecurity]
		[DllImport("ws2_32.dll", SetLastError = true)]
		internal static extern SocketError getsockopt(
			[In]    IntPtr socketHandle,
			[In]    SocketOptionLevel optionLevel,
			[In]    SocketOptionName optionName,
			out IPMulticastRequest optionValue,
			[In, Out] ref int optionLength);

		/// <summary>
		/// IPv6 Multicast flavor of GetSockOpt
		/// </summary>
		[SuppressUnmanagedCodeSecurity]
		[DllImport("ws2_32.dll", SetLastError = true)]
		internal static extern SocketError getsockopt(
			[In]    IntPtr socketHandle,
			[In]    SocketOptionLevel optionLevel,
			[In]    SocketOptionName optionName,
			out IPv6MulticastRequest optionValue,
			[In, Out] ref int optionLength);

		/// <summary>
		/// Native IntPtr-based SetSockOpt
		/// </summary>
		[SuppressUnmanagedCodeSecurity]
		[DllImport("ws2_32.dll", SetLastError = true)]
		private static extern int setsockopt(IntPtr socket, int level, int optname, IntPtr optval, int optlen);

		/// <summary>
		/// Int32-based SetSockOpt
		/// </summary>
		[SuppressUnmanagedCodeSecurity]
		[DllImport("ws2_32.dll", SetLastError = true)]
		internal static extern SocketError setsockopt(
			[In] IntPtr socketHandle,
			[In] SocketOptionLevel optionLevel,
			[In] SocketOptionName optionName,
			[In] ref int optionValue,
			[In] int optionLength);

		/// <summary>
		/// Native IntPtr-based CloseSocket
		/// </summary>
		[SuppressUnmanagedCodeSecurity]
		[DllImport("ws2_32.dll", CharSet = CharSet.Auto,
		CallingConvention = CallingConvention.StdCall, ExactSpelling = true, SetLastError = true)]
		private static extern SocketError closesocket([In] IntPtr socketHandle);

		/// <summary>
		/// Winsock recv returns the byte count, 0 when the peer has closed the connection, or
		/// SOCKET_ERROR (-1) on failure.
		/// </summary>
		[SuppressUnmanagedCodeSecurity]
		[DllImport("ws2_32.dll", SetLastError = true)]
		private static extern int recv(IntPtr socket, IntPtr buffer, int size, SocketFlags flags);

		[SuppressUnmanagedCodeSecurity]
		[DllImport("ws2_32.dll", SetLastError = true)]
		private static extern int send(IntPtr socket, IntPtr buffer, int size, SocketFlags flags);

		#region Socket Public Interface
		/// <summary>
		/// Takes ownership by default, so disposing this object closes the handle.
		/// </summary>
		public RawSocket(IntPtr socket) : this(socket, true) { }

		public RawSocket(IntPtr socket, bool owned) {
			this.socket = socket;
			this.owned = owned;
		}

		/// <summary>
		/// Closes an owned handle that was never disposed when the object is collected.
		/// </summary>
		~RawSocket() {
			Dispose(false);
		}

		public void Dispose() {
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// The disposing flag is not consulted: both the Dispose and finalizer paths close the
		/// handle, and clearing owned makes later Close calls no-ops.
		/// </summary>
		protected void Dispose(bool disposing) {
			Close();
			owned = false;
		}

		/// <summary>
		/// Zeroing the handle after closesocket keeps repeated calls from closing it twice; a
		/// non-owned handle stays set, so the object remains usable.
		/// </summary>
		public virtual void Close() {
			if (owned) {
				if (socket != IntPtr.Zero) {
					closesocket(socket);
					socket = IntPtr.Zero;
				}
			}
		}

		/// <summary>
		/// Sets TCP_NODELAY and then clears it, so NoDelay always ends up false whatever it was
		/// before.
		/// </summary>
		public void Flush() {
			NoDelay = true;
			NoDelay = false;
		}

		/// <summary>
		/// Sends exactly count bytes in chunks of at most 64KB and returns the total actually sent,
		/// so callers compare the result with count. E.g. count 150000 goes out as 65536, 65536 and
		/// 18928 when each call sends its full chunk. A native error surfaces as a SocketException
		/// from Send, and a 0 return ends the loop early with a partial total. With count 0 a
		/// single zero-length send is made and 0 is returned.
		/// </summary>
		public int FixSizeSend(IntPtr buffer, int count) {
			if(buffer == IntPtr.Zero) {
				throw new ArgumentNullException("buffer");
			}

			if(count < 0) {
				throw new ArgumentOutOfRangeException("count");
			}

			int socketSendSize = count;

			if(count > SOCKET_SEND_RECV_MAX_SIZE) {
				return -1;
			} else if(count > SOCKET_SEND_RECV_SIZE) {
				socketSendSize = SOCKET_SEND_RECV_SIZE;
			}

			unsafe {
				int totalBytesSent = 0;
				int bytesSent;

				byte* curBuffer = (byte*)buffer;

				// Each pass sends min(chunk, remaining) bytes, starting at the buffer address
				// advanced by what has already gone out.
				while((bytesSent = Send((IntPtr) (curBuffer + totalBytesSent), Math.Min(socketSendSize, count - totalBytesSent))) > 0) {
					totalBytesSent += bytesSent;

					if(totalBytesSent >= count) {
						break;
					}
				}

				return totalBytesSent;	
			}
		}

		/// <summary>
		/// Mirrors FixSizeSend for reading: it loops recv until count bytes have arrived, so a
		/// 4-byte read delivered as 1 and then 3 bytes takes two calls. A 0 from recv means the
		/// peer closed the connection, leaving a total below count that callers detect by
		/// comparison.
		/// </summary>
		public int FixSizeReceive(IntPtr buffer, int count) {
			if(buffer == IntPtr.Zero) {
				throw new ArgumentNullException("buffer");
			}

			if(count < 0) {
				throw new ArgumentOutOfRangeException("count");
			}

			if(count > SOCKET_SEND_RECV_MAX_SIZE) {
				return -1;
			}

			int socketReceiveSize = count;

			if(count > SOCKET_SEND_RECV_SIZE) {
				socketReceiveSize = SOCKET_SEND_RECV_SIZE;
			}

			unsafe {
				int totalBytesReceived = 0;
				int bytesReceived;

				byte* curBuffer = (byte*)buffer;

				while((bytesReceived = Receive((IntPtr) (curBuffer + totalBytesReceived), Math.Min(socketReceiveSize, count - totalBytesReceived))) > 0) {
					totalBytesReceived += bytesReceived;

					if(totalBytesReceived >= count) {
						break;
					}
				}

				return totalBytesReceived;	
			}
		}

		/// <summary>
		/// Converts the value with BitUtils.HostToNetworkOrder and sends its 4 bytes from the
		/// parameter's own stack copy. Returns true only if all 4 bytes were sent.
		/// </summary>
		public unsafe bool Send(UInt32 value) {
			value = BitUtils.HostToNetworkOrder(value);

			int count = Marshal.SizeOf(value);
			return FixSizeSend((IntPtr)(&value), count) == count;
		}

		/// <summary>
		/// The out parameter may live on the heap, so it is pinned while FixSizeReceive writes into
		/// it. On a short read the value is reset to 0; on a full read it is converted back with
		/// NetworkToHostOrder.
		/// </summary>
		public unsafe bool Receive(out UInt32 value) {
			bool retValue = false;
			value = 0;
			int count = Marshal.SizeOf(value);
			fixed(UInt32* v = &value) {
				retValue = (FixSizeReceive((IntPtr) v, count) == count);
			}

			if(retValue == false) {
				value = 0;
			} else {
				value = BitUtils.NetworkToHostOrder(value);
			}

			return retValue;
		}


		/// <summary>
		/// Sends a block of data of a specified byte length to a connected Socket. 
		/// </summary>
		/// <param name="buffer">An array of type Byte that contains the data to be sent</param>
		/// <param name="offset">The zero-based position in the buffer parameter at which to begin sending data.</param>
		/// <param name="count">The number of bytes to send.</param>
		public unsafe int Send(byte[] buffer, int offset, int count) {
			// Validation accepts offset == buffer.Length only together with count 0. A count of 0
			// returns 0 without any native call. Otherwise exactly one native send is made, which
			// may send fewer than count bytes.
			if(buffer == null) {
				throw new ArgumentNullException("buffer");
			}
			if(offset < 0 || offset > buffer.Length) {
				throw new ArgumentOutOfRangeException("offset");
			} else if((count < 0) || (count > buffer.Length - offset)) {
				throw new ArgumentOutOfRangeException("count");
			}

			int retValue = 0;
			if(count > 0) {
				SocketError errorCode;
				// Pins the array so its address stays valid for the duration of the native call.
				fixed(byte *sndBuffer = buffer) {
					retValue = Send((IntPtr) (sndBuffer + offset), count, SocketFlags.None, out errorCode);
				}
				if(errorCode != SocketError.Success) {
					throw new SocketException((int)errorCode);
				}
			}
			return retValue;
		}

		/// <summary>
		/// Receives a block of data into a specified buffer.
		/// </summary>
		/// <param name="buffer">An array of type Byte that receive data from a connected Socket.</param>
		/// <param name="offset">The zero-based position in the buffer parameter where received data should begin to be placed.</param>
		/// <param name="count">The number of bytes to receive.</param>
		/// <returns>The number of bytes received.</returns>
		public unsafe int Receive(byte[] buffer, int offset,
			int count) {

			// Same validation rules as the array Send. One recv call is made, which may return
			// fewer than count bytes, or 0 once the peer has closed the connection.
			if(buffer == null) {
				throw new ArgumentNullException("buffer");
			}
			if(offset < 0 || offset > buffer.Length) {
				throw new ArgumentOutOfRangeException("offset");
			} else if((count < 0) || (count > buffer.Length - offset)) {
				throw new ArgumentOutOfRangeException("count");
			}

			int retValue = 0;
			if(count > 0) {
				SocketError errorCode;
				fixed(byte* rcvBuffer = buffer) {
					retValue = Receive((IntPtr) (rcvBuffer + offset), count, SocketFlags.None, out errorCode);
				}
				if(errorCode != SocketError.Success) {
					throw new SocketException((int) errorCode);
				}
			}
			return retValue;

		}

		/// <summary>
		/// Turns SOCKET_ERROR into a SocketException, so callers, including the FixSize loops,
		/// never see -1 returned.
		/// </summary>
		public int Send(IntPtr buffer, int count) {
			SocketError errorCode;
			int returnValue = Send(buffer, count, SocketFlags.None, out errorCode);
			if(errorCode != SocketError.Success) {
				throw new SocketException((int)errorCode);
			}
			return returnValue;
		}

		public int Receive(IntPtr buffer, int count) {
			SocketError errorCode;
			int returnValue = Receive(buffer, count, SocketFlags.None, out errorCode);
			if(errorCode != SocketError.Success) {
				throw new SocketException((int)errorCode);
			}
			return returnValue;
		}

		/// <summary>
		/// The checks run in order: buffer, then count, then the closed handle. So a zero buffer on
		/// a closed socket raises ArgumentNullException rather than ObjectDisposedException.
		/// </summary>
		private  int Send(IntPtr buffer, int count, SocketFlags socketFlags, out SocketError errorCode) {
			if(buffer == IntPtr.Zero) {
				throw new ArgumentNullException("buffer");
			}

			if(count < 0) {
				throw new ArgumentOutOfRangeException("size");
			}

			if(socket == IntPtr.Zero) {
				throw new ObjectDisposedException(GetType().FullName);
			}

			errorCode = SocketError.Success;

			int bytesTransferred;
			if(count == 0) {
				bytesTransferred = send(socket, IntPtr.Zero, 0, socketFlags);
			} else {
				bytesTransferred = send(socket, buffer, count, socketFlags);
			}

			// SOCKET_ERROR equals -1. Because the import sets SetLastError, GetLastWin32Error
			// returns the code captured right after this call.
			if (bytesTransferred == (int)SocketError.SocketError) {
				errorCode = (SocketError)Marshal.GetLastWin32Error();
			}

			return bytesTransferred;
		}

		/// <summary>
		/// Same flow as the private Send, but calling native recv.
		/// </summary>
		private  int Receive(IntPtr buffer, int count, SocketFlags socketFlags, out SocketError errorCode) {
			if(buffer == IntPtr.Zero) {
				throw new ArgumentNullException("buffer");
			}

			if(count < 0) {
				throw new ArgumentOutOfRangeException("size");
			}

			if(socket == IntPtr.Zero) {
				throw new ObjectDisposedException(GetType().FullName);
			}

			errorCode = SocketError.Success;

			int bytesTransferred;
			if(count == 0) {
				bytesTransferred = recv(socket, IntPtr.Zero, 0, socketFlags);
			} else {
				bytesTransferred = recv(socket, buffer, count, socketFlags);
			}

			if(bytesTransferred == (int)SocketError.SocketError) {
				errorCode = (SocketError)Marshal.GetLastWin32Error();
			}

			return bytesTransferred;
		}

		#endregion

		#region Options methods

		/// <summary>
		/// Retrieve Linger socket option.
		/// </summary>
		private LingerOption getLingerOpt() {
			Linger lingerOption;
			int lingerOptionSize = 4;

			if(getsockopt(
				socket,
				SocketOptionLevel.Socket,
				SocketOptionName.Linger,
				out lingerOption,
				ref lingerOptionSize) == SocketError.SocketError) {
				// The parameterless SocketException picks up the last Win32 error left by
				// getsockopt.
				throw new SocketException();
			}

			// A non-zero OnOff becomes enabled, and Time is passed on as the linger time.
			return new LingerOption(lingerOption.OnOff != 0, (int)lingerOption.Time);
		}
	
		/// <summary>
		/// Retrieve Multicast socket option of IP option level.
		/// </summary>
		private MulticastOption getMulticastOpt(SocketOptionName optionName) {
			IPMulticastRequest ipmr;
			int size = IPMulticastRequest.Size;
			if(getsockopt(
				socket,
				SocketOptionLevel.IP,
				optionName,
				out ipmr,
				ref size) == SocketError.SocketError) {
				throw new SocketException();
			}

			// Rebuilds the option from the group and interface addresses held in the native
			// request.
			return new MulticastOption(new IPAddress(ipmr.MulticastAddress), new IPAddress(ipmr.InterfaceAddress));
		}

		/// <summary>
		/// Retrieve Multicast socket option of IPv6 option level.
		/// </summary>
		private IPv6MulticastOption getIPv6MulticastOpt(SocketOptionName optionName) {
			IPv6MulticastRequest ipmr;
			int size = IPv6MulticastRequest.Size;
			if(getsockopt(
				socket,
				SocketOptionLevel.IPv6,
				optionName,
				out ipmr,
				ref size) == SocketError.SocketError) {
				throw new SocketException();
			}

			// IPv6 membership identifies the interface by index instead of by address.
			return new IPv6MulticastOption(new IPAddress(ipmr.MulticastAddress), ipmr.InterfaceIndex);
		}

		/// <summary>
		/// Retrieve the socket option set for this socket.
		/// </summary>
		public object GetSocketOption(SocketOptionLevel optionLevel, SocketOptionName optionName) {
			// Linger and IP/IPv6 membership queries return their structured option objects. Every
			// other option is read as a 4-byte int and returned boxed, which is why the NoDelay
			// getter casts the result to int.
			if(socket == IntPtr.Zero) {
				throw new ObjectDisposedException(this.GetType().FullName);
			}

			if(optionLevel == SocketOptionLevel.Socket &&
				optionName == SocketOptionName.Linger) {
				return getLingerOpt();
			}
			if(optionLevel == SocketOptionLevel.IP &&
				(optionName == SocketOptionName.AddMembership ||
				optionName == SocketOptionName.DropMembership)) {
				return getMulticastOpt(optionName);
			}
			if(optionLevel == SocketOptionLevel.IPv6 &&
			   (optionName == SocketOptionName.AddMembership ||
				optionName == SocketOptionName.DropMembership)) {
				return getIPv6MulticastOpt(optionName);
			}
			int optionValue = 0;
			int optionLength = 4;
			if(getsockopt(
				socket,
				optionLevel,
				optionName,
				out optionValue,
				ref optionLength) != SocketError.SocketError) {
				return optionValue;
			}
			throw new SocketException();
		}

		/// <summary>
		/// With silent set, a closed socket returns at once, an exception from the native call is
		/// swallowed while the handle is non-zero, and a SOCKET_ERROR result is ignored. Without
		/// it, failures raise SocketException with the last Win32 error.
		/// </summary>
		public void SetSocketOption(
			SocketOptionLevel optionLevel,
			SocketOptionName optionName,
			int optionValue,
			bool silent) {

			if((silent) && (CleanedUp || (socket == IntPtr.Zero)))
				return;

			SocketError errorCode = SocketError.Success;
			try {
				errorCode = setsockopt(
					socket,
					optionLevel,
					optionName,
					ref optionValue,
					4);
			}
			catch {
				// Rethrows when not silent, or when the handle was cleared in the meantime.
				if(silent && (socket != IntPtr.Zero))
					return;
				else
					throw;
			}
			if((!silent) && (errorCode == SocketError.SocketError)) {
				throw new SocketException();
			}
		}

		/// <summary>
		/// Rejects a closed socket with ObjectDisposedException before delegating in non-silent
		/// mode.
		/// </summary>
		public void SetSocketOption(
			SocketOptionLevel optionLevel,
			SocketOptionName optionName,
			int optionValue) {

			if(CleanedUp) {
				throw new ObjectDisposedException(this.GetType().FullName);
			}

			SetSocketOption(
				optionLevel,
				optionName,
				optionValue,
				false);
		}

		#endregion

		/// <summary>
		/// Becomes true only when the handle is zero, which Close brings about only for owned
		/// sockets.
		/// </summary>
		private bool CleanedUp {
			get {
				return (socket == IntPtr.Zero);
			}
		}

		/// <summary>
		/// Returns the raw handle as stored, which is zero after an owned close.
		/// </summary>
		public IntPtr Handle {
			get {
				return socket;
			}
		}
		
		/// <summary>
		/// Always reports Stream; the socket itself is never queried.
		/// </summary>
		public SocketType SocketType {
			get {
				return SocketType.Stream;
			}
		}

		/// <summary>
		/// The getter reads TCP_NODELAY as an int and treats any non-zero value as true; the setter
		/// writes 1 or 0. On a closed socket both throw ObjectDisposedException.
		/// </summary>
		public bool NoDelay {
			get {
				return (int) GetSocketOption(SocketOptionLevel.Tcp, SocketOptionName.NoDelay) != 0;
			}
			set {
				SetSocketOption(
					SocketOptionLevel.Tcp,
					SocketOptionName.NoDelay,
					value ? 1 : 0);
			}
		}
	}
}
