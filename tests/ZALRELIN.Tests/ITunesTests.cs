/*
 * Round-trip tests for the iTunes node model in both byte orders. They cover building a tree of
 * signed containers with "hohm" string children, writing it, parsing it back and getting identical
 * bytes. They also check how Property stores strings and bytes per encoding, the EndianAware
 * reader and writer on streams and on byte arrays, and the Util helpers for FourCCs, signatures,
 * hex and timestamp conversions.
 */
using System;
using System.IO;
using System.Text;
using Syromex.iTunes;
using Xunit;

namespace ZALRELIN.Tests
{
	public class ITunesTests
	{
		private static NodeContainer AddHohm(NodeContainer parent, int kind, string value, Endian endian)
		{
			// A "hohm" container of the given kind, added to the parent. The Property writes the
			// UTF-8 string into the container's first child, which PropertyStoresStringsAndBytes
			// reads as an UnknownNode.
			NodeContainer hohm = new NodeContainer("hohm", kind, 0, endian);
			parent.Children.Add(hohm);
			new Property(hohm, endian).SetStringValue(PropertyEncoding.UTF8, value);
			return hohm;
		}

		private static byte[] Write(INode node, Endian endian)
		{
			MemoryStream ms = new MemoryStream();
			// Write must report success. The bytes are returned so callers can compare the written
			// output.
			Assert.True(node.Write(new EndianAwareBinaryWriter(ms, endian)));
			return ms.ToArray();
		}

		[Theory]
		[InlineData(Endian.Little)]
		[InlineData(Endian.Big)]
		public void ContainerTreeRoundTrips(Endian endian)
		{
			NodeContainer root = new NodeContainer("hdfm", 7, 9, endian);
			NodeContainer track = new NodeContainer("htim", 1, 2, endian);
			root.Children.Add(track);
			AddHohm(track, 2, "Title", endian);
			NodeContainer removed = AddHohm(root, 3, "gone", endian);
			AddHohm(root, 4, "Artist", endian);
			root.Children.Remove(removed);
			// Three children were added and one removed, and Unknown2 reads 2, not the 9 passed to
			// the constructor, so it follows the child count.
			Assert.Equal(2, root.Unknown2);

			byte[] bytes = Write(root, endian);
			Assert.Equal(root.Size, bytes.Length);
			// The signature is stored in the chosen byte order: big-endian keeps "hdfm",
			// little-endian reverses it to "mfdh".
			Assert.Equal(endian == Endian.Big ? "hdfm" : "mfdh", Encoding.ASCII.GetString(bytes, 0, 4));

			NodeContainer parsed = new NodeContainer(endian);
			Assert.True(parsed.Parse(new EndianAwareBinaryReader(new MemoryStream(bytes), endian)));
			Assert.Equal("hdfm", parsed.Signature);
			Assert.Equal(2, parsed.Children.Count);
			// "Title" sits under the nested track container, while "Artist" is a direct child of
			// the root.
			Assert.Equal("Title", Property.GetHohmChildValue((NodeContainer)parsed.Children[0], (HohmKind)2, endian));
			Assert.Equal("Artist", Property.GetHohmChildValue(parsed, (HohmKind)4, endian));
			// Writing the parsed tree gives exactly the original bytes.
			Assert.Equal(bytes, Write(parsed, endian));

			byte[] truncated = new byte[bytes.Length - 1];
			Array.Copy(bytes, truncated, truncated.Length);
			// Dropping the final byte makes Parse return false rather than throw.
			Assert.False(new NodeContainer(endian).Parse(new BinaryReader(new MemoryStream(truncated))));
		}

		[Fact]
		public void PropertyStoresStringsAndBytes()
		{
			foreach (PropertyEncoding encoding in new[] { PropertyEncoding.ASCII, PropertyEncoding.Unicode, PropertyEncoding.UTF8 })
			{
				Assert.Equal("Song", new Property((HohmKind)2, encoding, "Song", Endian.Big).GetStringValue());
				NodeContainer hohm = new NodeContainer("hohm", 2, 0, Endian.Big);
				new Property(hohm, Endian.Big).SetStringValue(encoding, "Song");
				// The string is stored as data in the first child of the hohm container, which
				// starts with the encoding number as an Int32.
				byte[] data = ((UnknownNode)hohm.Children[0]).Data;
				Assert.Equal((int)encoding, EndianAwareBinaryReader.ReadInt32(data, 0, Endian.Big));
				// The data is 16 bytes plus the text: "Song" takes 4 bytes in ASCII and UTF-8 (20
				// in all) and 8 bytes in Unicode (24 in all).
				Assert.Equal(16 + 4 * (encoding == PropertyEncoding.Unicode ? 2 : 1), data.Length);
			}
			NodeContainer latinNode = new NodeContainer("hohm", 2, 0, Endian.Little);
			Property latin = new Property(latinNode, Endian.Little);
			latin.SetStringValue(PropertyEncoding.Windows1252, "Café");
			// Setting a Windows1252 value through a container stores the encoding number as
			// Unicode. A Property built directly with Windows1252 still returns "Café" unchanged.
			Assert.Equal(PropertyEncoding.Unicode, (PropertyEncoding)BitConverter.ToInt32(((UnknownNode)latinNode.Children[0]).Data, 0));
			Assert.Equal("Café", new Property((HohmKind)2, PropertyEncoding.Windows1252, "Café", Endian.Big).GetStringValue());
			// The overload without an encoding must round-trip non-ASCII text and keep the kind at
			// 2.
			latin.SetStringValue("Ünïcode");
			Assert.Equal("Ünïcode", latin.GetStringValue());
			Assert.Equal((HohmKind)2, latin.Kind);

			Property bytes = new Property((HohmKind)5, new byte[] { 1, 2 }, Endian.Little);
			bytes.SetBytesValue(new byte[] { 3 });
			// GetBytesValue returns a copy, so changing it leaves the stored { 3 }, which replaced
			// { 1, 2 }, intact.
			byte[] copy = bytes.GetBytesValue();
			copy[0] = 9;
			Assert.Equal(new byte[] { 3 }, bytes.GetBytesValue());

			NodeContainer empty = new NodeContainer("hohm", 2, 0, Endian.Little);
			// A hohm container with no data child throws when read. GetHohmChildValue returns an
			// empty string when no matching child exists.
			Assert.Throws<InvalidOperationException>(() => new Property(empty, Endian.Little).GetStringValue());
			Assert.Equal("", Property.GetHohmChildValue(new NodeContainer("htim", 0, 0, Endian.Little), (HohmKind)2, Endian.Little));
		}

		[Theory]
		[InlineData(Endian.Little)]
		[InlineData(Endian.Big)]
		public void EndianAwareReaderAndWriterRoundTrip(Endian endian)
		{
			MemoryStream ms = new MemoryStream();
			EndianAwareBinaryWriter w = new EndianAwareBinaryWriter(ms, endian);
			w.Write((short)-2); w.Write(-3); w.Write(-4L); w.Write((ushort)5); w.Write(6u); w.Write(7ul); w.Write(1.5f); w.Write(2.25);
			w.Flush();
			byte[] bytes = ms.ToArray();
			// -2 as an Int16 is 0xFFFE, written FF FE in big-endian and FE FF in little-endian.
			Assert.Equal(endian == Endian.Big ? new byte[] { 0xFF, 0xFE } : new byte[] { 0xFE, 0xFF }, new[] { bytes[0], bytes[1] });
			EndianAwareBinaryReader r = new EndianAwareBinaryReader(new MemoryStream(bytes), endian);
			Assert.Equal(-2, r.ReadInt16()); Assert.Equal(-3, r.ReadInt32()); Assert.Equal(-4L, r.ReadInt64());
			Assert.Equal(5, r.ReadUInt16()); Assert.Equal(6u, r.ReadUInt32()); Assert.Equal(7ul, r.ReadUInt64());
			Assert.Equal(1.5f, r.ReadSingle()); Assert.Equal(2.25, r.ReadDouble());
			// Every value has been read, so one more Int32 runs past the end of the stream.
			Assert.Throws<EndOfStreamException>(() => r.ReadInt32());

			byte[] buffer = new byte[8];
			// The static helpers write and read at an offset in a byte array, and each pair reuses
			// offset 0 of the same buffer.
			EndianAwareBinaryWriter.WriteInt(buffer, 0, 0x01020304, endian);
			Assert.Equal(0x01020304, EndianAwareBinaryReader.ReadInt32(buffer, 0, endian));
			EndianAwareBinaryWriter.Write(buffer, 0, -9L, endian);
			Assert.Equal(-9L, EndianAwareBinaryReader.ReadInt64(buffer, 0, endian));
			EndianAwareBinaryWriter.Write(buffer, 0, 3.5, endian);
			Assert.Equal(3.5, EndianAwareBinaryReader.ReadDouble(buffer, 0, endian));
			EndianAwareBinaryWriter.Write(buffer, 0, 0.25f, endian);
			Assert.Equal(0.25f, EndianAwareBinaryReader.ReadSingle(buffer, 0, endian));
			EndianAwareBinaryWriter.Write(buffer, 0, (ushort)65000, endian);
			Assert.Equal(65000, EndianAwareBinaryReader.ReadUInt16(buffer, 0, endian));
		}

		[Fact]
		public void UtilConvertsFourCCsSignaturesHexAndDates()
		{
			// A three-character string is padded with a space to match the four-char form, and a
			// string longer than four characters gives 0.
			Assert.Equal(Util.MakeFourCC('m', 'p', '4', ' '), Util.MakeFourCC("mp4"));
			Assert.Equal(0u, Util.MakeFourCC("toolong"));
			byte[] buffer = new byte[4];
			Util.WriteSignature(buffer, 0, "hohm", Endian.Little);
			Assert.Equal("mhoh", Encoding.ASCII.GetString(buffer));
			Assert.Equal("hohm", Util.ReadSignature(buffer, 0, Endian.Little));
			// The hex output has no separator ("0AFF" before the inserted space). StringToHexBytes
			// accepts lower case with a space between bytes.
			Assert.Equal("0A FF", Util.BytesToHexString(new byte[] { 10, 255 }, 0, 2).Insert(2, " "));
			Assert.Equal(new byte[] { 10, 255 }, Util.StringToHexBytes("0a ff"));
			DateTime time = new DateTime(2020, 1, 2, 3, 4, 5);
			// Each To/From pair must round-trip, and SmartToDateTime must recognise the value from
			// DateTimeTo2001. DateTimeFrom1970(0) gives DateTime.MinValue rather than the epoch
			// itself.
			Assert.Equal(time, Util.DateTimeFrom1904(Util.DateTimeTo1904(time), DateTimeKind.Unspecified));
			Assert.Equal(time, Util.DateTimeFrom1970(Util.DateTimeTo1970(time)));
			Assert.Equal(time, Util.SmartToDateTime(Util.DateTimeTo2001(time)));
			Assert.Equal(DateTime.MinValue, Util.DateTimeFrom1970(0));
			// A UTC time is formatted as ISO 8601 with a trailing Z.
			Assert.Equal("2020-01-02T03:04:05Z", Util.GetUTCDateTimeStr(DateTime.SpecifyKind(time, DateTimeKind.Utc)));
		}
	}
}
