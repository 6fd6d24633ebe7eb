/*
 * Tests the ZALRELIN.Common helpers: collection copying, date parsing and epoch conversion, and
 * little-endian binary I/O. It also covers XML child access, file backup, leveled file logging,
 * hashing, a clock that runs from a given server time, and a socket wrapper over a real loopback
 * TCP pair. TempDir also serves the other test classes, and each call makes a new folder named by
 * a GUID, so tests never share files.
 */
using System;
using System.Collections;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Xml;
using Xunit;
using ZALRELIN.Common;

namespace ZALRELIN.Tests
{
	public class SystemTests
	{
		internal static string TempDir()
		{
			// Format N gives 32 hex digits with no hyphens, so each call gets its own folder name.
			string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(dir);
			return dir;
		}

		[Fact]
		public void CollectionHelperCopiesElements()
		{
			Assert.Equal(new[] { 1, 2 }, new ArrayList { 1, 2 }.ToArray<int>());
			// The argument 1 leaves one leading default slot before the copied items, giving 0, 1,
			// 2.
			Assert.Equal(new[] { 0, 1, 2 }, new System.Collections.Generic.List<int> { 1, 2 }.ToArray(1));
			// Values are turned into strings, so 2 becomes "2", while null stays null.
			Assert.Equal(new[] { "a", "2", null }, new System.Collections.Generic.Dictionary<string, object> { { "x", "a" }, { "y", 2 }, { "z", null } }.Values.ToArray());
		}

		[Fact]
		public void DateTimeUtilsParsesAndConvertsEpochs()
		{
			DateTime t = DateTimeUtils.DateTimeFromString("2016-09-21T05:31:56Z", DateTime.MinValue).ToUniversalTime();
			Assert.Equal(new DateTime(2016, 9, 21, 5, 31, 56), t);
			Assert.Equal(1474435916L, t.ToEpoch());
			// A plain number string is read as Unix seconds.
			Assert.Equal(t, DateTimeUtils.DateTimeFromString("1474435916", DateTime.MinValue).ToUniversalTime());
			Assert.Equal(DateTime.MinValue, DateTimeUtils.DateTimeFromString("no date", DateTime.MinValue));
			// The same time written in milliseconds is not accepted and gives the default.
			Assert.Equal(DateTime.MinValue, DateTimeUtils.DateTimeFromString("1474435916000", DateTime.MinValue));
			Assert.Equal(t, DateTimeUtils.DateTimeFrom1904(t.ToEpoch1904()).ToUniversalTime());
			Assert.Equal(t, DateTimeUtils.DateTimeFrom1970(t.ToEpoch1970()).ToUniversalTime());
			Assert.Equal(t, DateTimeUtils.DateTimeFrom1970M(t.ToEpoch1970M()).ToUniversalTime());
			Assert.Equal(t, DateTimeUtils.DateTimeFrom2001(t.ToEpoch2001()).ToUniversalTime());
			// SmartToDateTime tells a 1970-based value from a 2001-based value without being told
			// which it is.
			Assert.Equal(t, DateTimeUtils.SmartToDateTime(t.ToEpoch1970()).ToUniversalTime());
			Assert.Equal(t, DateTimeUtils.SmartToDateTime(t.ToEpoch2001()).ToUniversalTime());
			// Zero counts as no date, and a value far outside the DateTime range gives MinValue
			// instead of throwing.
			Assert.Equal(DateTime.MinValue, DateTimeUtils.DateTimeFrom1970(0));
			Assert.Equal(DateTime.MinValue, DateTimeUtils.DateTimeFrom1904(1e300));
		}

		[Fact]
		public void LEBinaryWriterAndReaderRoundTripEveryNumber()
		{
			MemoryStream ms = new MemoryStream();
			LEBinaryWriter w = new LEBinaryWriter(ms);
			w.Write((short)-2); w.Write(-3); w.Write(-4L); w.Write((ushort)5); w.Write(6u); w.Write(7ul);
			w.Write(1.5f); w.Write(2.25); w.Flush();
			byte[] bytes = ms.ToArray();
			// -2 as Int16 is FE FF and -3 as Int32 is FD FF FF FF, with the low byte first.
			Assert.Equal(new byte[] { 0xFE, 0xFF, 0xFD, 0xFF, 0xFF, 0xFF }, new[] { bytes[0], bytes[1], bytes[2], bytes[3], bytes[4], bytes[5] });
			LEBinaryReader r = new LEBinaryReader(new MemoryStream(bytes));
			Assert.Equal(-2, r.ReadInt16()); Assert.Equal(-3, r.ReadInt32()); Assert.Equal(-4L, r.ReadInt64());
			Assert.Equal(5, r.ReadUInt16()); Assert.Equal(6u, r.ReadUInt32()); Assert.Equal(7ul, r.ReadUInt64());
			Assert.Equal(1.5f, r.ReadSingle()); Assert.Equal(2.25, r.ReadDouble());
			// Reading past the end throws an ArgumentException or a subclass of it.
			Assert.ThrowsAny<ArgumentException>(() => r.ReadDouble());
		}

		[Fact]
		public void XmlElementHelperGetsSetsAddsAndRemovesChildren()
		{
			XmlDocument doc = new XmlDocument();
			XmlElement root = doc.CreateElement("root");
			root.SetValue("Count", 3);
			root.SetValue("name", (object)null);
			// Names match without regard to case, so Count is found as count and as COUNT.
			Assert.Equal("3", root.GetValue("count"));
			// A null value is stored as empty text, so the default x is returned only when the
			// child is missing.
			Assert.Equal("", root.GetValue("name", "x"));
			Assert.Equal("x", root.GetValue("missing", "x"));
			Assert.Same(root.FindChild("count"), root.CheckAddChild("COUNT"));
			root.AddChild("count");
			root.RemoveChild("count");
			// Three children (Count, name and the added count) minus the one removed leaves two.
			Assert.Equal(2, root.ChildNodes.Count);
		}

		[Fact]
		public void FileBackupHelperRestoresTheBackedUpFile()
		{
			string file = Path.Combine(TempDir(), "a.xml");
			File.WriteAllText(file, "old");
			using (FileBackupHelper helper = new FileBackupHelper(file))
			{
				Assert.True(helper.Backup());
				File.WriteAllText(file, "new");
				Assert.True(helper.Restore());
				Assert.Equal("old", File.ReadAllText(file));
				// The first restore uses up the backup, so a second restore fails.
				Assert.False(helper.Restore());
			}
		}

		[Fact]
		public void FileLogerWritesOnlyLevelsInItsMask()
		{
			string dir = TempDir();
			FileLoger loger = new FileLoger(LogLevel.Error, Path.Combine(dir, "app.txt"));
			loger.WriteLine(LogLevel.Debug, "hidden");
			loger.WriteLine(LogLevel.Error, "shown {0}", 1);
			// The log file name gets a suffix after app_, so the real path has to be read from
			// LogPath.
			Assert.StartsWith(Path.Combine(dir, "app_"), loger.LogPath);
			string text = File.ReadAllText(loger.LogPath);
			Assert.Contains("shown 1", text);
			Assert.DoesNotContain("hidden", text);
			// An empty path turns logging off whatever mask is asked for.
			Assert.Equal(LogLevel.None, new FileLoger(LogLevel.All, "").Level);
		}

		[Fact]
		public void HashHelperHashesStringsAndFiles()
		{
			string file = Path.Combine(TempDir(), "h.txt");
			File.WriteAllText(file, "abc");
			Assert.Equal("900150983CD24FB0D6963F7D28E17F72", HashHelper.ComputeUTF8StrMD5("abc"));
			Assert.Equal("900150983CD24FB0D6963F7D28E17F72", HashHelper.ComputeFileMD5(file, true));
			Assert.Equal("a9993e364706816aba3e25717850c26c9cd0d89d", HashHelper.ComputeSHA1("abc", Encoding.UTF8, false));
			Assert.Equal("a9993e364706816aba3e25717850c26c9cd0d89d", HashHelper.ComputeFileSHA1(file, false));
		}

		[Fact]
		public void OnlineDateTimeRunsFromTheServerTime()
		{
			DateTime server = new DateTime(2020, 1, 1, 10, 0, 0);
			OnlineDateTime.Start(server);
			Assert.True(OnlineDateTime.IsRunning);
			// Now runs on from the given server time, not from the local clock.
			Assert.InRange(OnlineDateTime.Now, server, server.AddMinutes(1));
			Assert.Equal(server.Date, OnlineDateTime.Today);
		}

		[Fact]
		public void RawSocketTransfersOverLoopback()
		{
			TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			Socket client = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
			client.Connect((IPEndPoint)listener.LocalEndpoint);
			Socket server = listener.AcceptSocket();
			listener.Stop();
			// Both wrappers take the raw handles of sockets that the test still holds and closes
			// at the end.
			using (RawSocket a = new RawSocket(client.Handle, false))
			using (RawSocket b = new RawSocket(server.Handle, false))
			{
				Assert.True(a.Send(0x01020304u));
				uint value;
				Assert.True(b.Receive(out value));
				Assert.Equal(0x01020304u, value);

				byte[] data = new byte[200000];
				new Random(1).NextBytes(data);
				IntPtr src = Marshal.AllocHGlobal(data.Length), dst = Marshal.AllocHGlobal(data.Length);
				Marshal.Copy(data, 0, src, data.Length);
				// A size one above SOCKET_SEND_RECV_MAX_SIZE is refused with -1.
				Assert.Equal(-1, a.FixSizeSend(src, RawSocket.SOCKET_SEND_RECV_MAX_SIZE + 1));
				// The 200000-byte send runs on another thread because it may not finish until the
				// peer reads; receiving here at the same time keeps both sides moving.
				IAsyncResult sent = new Func<IntPtr, int, int>(a.FixSizeSend).BeginInvoke(src, data.Length, null, null);
				Assert.Equal(data.Length, b.FixSizeReceive(dst, data.Length));
				byte[] copy = new byte[data.Length];
				Marshal.Copy(dst, copy, 0, copy.Length);
				Assert.Equal(data, copy);

				a.NoDelay = true;
				Assert.True(a.NoDelay);
				a.Flush();
				// Flush turns NoDelay back off.
				Assert.False(a.NoDelay);
				a.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.Linger, 1);
				// 1 is the SocketType.Stream value, matching the TCP stream socket.
				Assert.Equal(1, (int)a.GetSocketOption(SocketOptionLevel.Socket, SocketOptionName.Type));
				Assert.True(((LingerOption)a.GetSocketOption(SocketOptionLevel.Socket, SocketOptionName.Linger)).Enabled);
				// The TTL matches the Socket object, which shows that both act on the same handle.
				Assert.Equal((int)client.Ttl, (int)a.GetSocketOption(SocketOptionLevel.IP, SocketOptionName.IpTimeToLive));
			}
			client.Close();
			server.Close();
		}
	}
}
