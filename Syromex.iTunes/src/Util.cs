/*
 * Static helpers for a binary format: four-character signatures held as 32-bit integers, hex
 * conversions, random 64-bit ids, and conversions between DateTime and second counts from several
 * epochs. Signature reads decode an int, either with EndianAwareBinaryReader's static decoder or
 * from any BinaryReader, then look it up in the shared signatureMap and add an ASCII rendering on
 * a miss. Signature writes go the other way, through ToInt32 and EndianAwareBinaryWriter. Each
 * From/To epoch pair maps a count of 0 and DateTime.MinValue onto each other. signatureMap is the
 * only state, and it grows as new signatures are read.
 */
using System;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Syromex.iTunes
{
    public static class Util
    {
        /// <summary>
        /// DateTime.MinValue yields an empty string instead of a timestamp. ToUniversalTime treats
        /// Unspecified kinds as local, so values from DateTimeFrom1970 or DateTimeFrom2001 are
        /// shifted by the local offset.
        /// </summary>
        public static string GetUTCDateTimeStr(DateTime datetime)
        {
            if (datetime != DateTime.MinValue)
            {
                return datetime.ToUniversalTime().ToString(@"yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);
            }
            return string.Empty;
        }

        /// <summary>
        /// Eight pseudo-random bytes in 0 to 255 are appended, each pass shifting the result left
        /// by 8, so the first byte drawn ends up most significant. Each call seeds its generator
        /// from a fresh Guid's hash.
        /// </summary>
        public static ulong GenerateRandomLongId()
        {
            Guid guid = Guid.NewGuid();

            Random r = new Random(guid.GetHashCode());
            ulong result = 0;
            for (int i = 0; i < 8; i++)
            {
                result <<= 8;
                result += (ulong)(r.Next(Int32.MaxValue) % 256);
            }

            return result;
        }

        /// <summary>
        /// ch0 goes into the lowest byte and ch3 into the highest: 'a','b','c','d' gives
        /// 0x64636261. IntToString reads highest byte first, so it renders that value as "dcba".
        /// </summary>
        public static uint MakeFourCC(char ch0, char ch1, char ch2, char ch3)
        {
            return Convert.ToUInt32(ch0) | Convert.ToUInt32(ch1) << 8 | Convert.ToUInt32(ch2) << 16 | Convert.ToUInt32(ch3) << 24;
        }

        /// <summary>
        /// Null or empty returns 0. Three characters get a space as the high byte, so "abc" gives
        /// 0x20636261. Any other length also returns 0.
        /// </summary>
        public static uint MakeFourCC(string fourCCStr)
        {
            if (string.IsNullOrEmpty(fourCCStr))
            {
                return 0;
            }
            if (fourCCStr.Length == 4)
            {
                return MakeFourCC(fourCCStr[0], fourCCStr[1], fourCCStr[2], fourCCStr[3]);
            }
            if (fourCCStr.Length == 3)
            {
                return MakeFourCC(fourCCStr[0], fourCCStr[1], fourCCStr[2], ' ');
            }
            return 0;
        }

        /// <summary>
        /// Returns false if either array is null, so two nulls never compare equal.
        /// </summary>
        public static bool BytesCompare(byte[] b1, byte[] b2)
        {
            if (b1 == null || b2 == null)
            {
                return false;
            }

            if (b1.Length != b2.Length)
            {
                return false;
            }

            for (int i = 0; i < b1.Length; i++)
            {
                if (b1[i] != b2[i])
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Only the text before the first dot is compared as an integer: "12.4" against 10 is true,
        /// and a string with no dot is parsed whole. Non-numeric text, or an empty leading part as
        /// in ".5", throws FormatException and gives false. OverflowException for too many digits
        /// is not caught. fullVersion must not be null.
        /// </summary>
        public static bool IsAtLeast(string fullVersion, int majorVersion)
        {
            int idx = fullVersion.IndexOf('.');
            if (idx < 0)
            {
                idx = fullVersion.Length;
            }

            try
            {
                return (int.Parse(fullVersion.Substring(0, idx)) >= majorVersion);
            }
            catch (FormatException)
            {
                return false;
            }
        }

        /// <summary>
        /// The highest byte becomes the first character, so 0x61626364 gives "abcd". Each character
        /// is the raw byte value, with no encoding applied.
        /// </summary>
        public static string IntToString(int tag)
        {
            Char[] tempBytes = new Char[4];

            for (int j = 0; j < 4; j++)
            {
                tempBytes[j] = (Char)((tag >> (3 - j) * 8) & 0xFF);
            }

            return new string(tempBytes);
        }

        /// <summary>
        /// Both ReadSignature overloads check this table before decoding, and a stored value is
        /// returned exactly as stored. A key that is not found is decoded and added, so the table
        /// grows with each new signature read, and later reads of that key skip decoding.
        /// </summary>
        public static Dictionary<int, string> signatureMap = new Dictionary<int, string>()
                                                           {
                                                               {1751410285, "hdfm"},
                                                               {-1719976027, "?{??"},
                                                               {1751413613, "hdsm"},
                                                               {1751607405, "hghm"},
                                                               {1752131693, "hohm"},
                                                               {1, "   \u0001"},
                                                               {65543, " \u0001 "},
                                                               {1140865536, "D : "},
                                                               {1010792557, "<?xm"},
                                                               {1751215213, "halm"},
                                                               {1751214445, "haim"},
                                                               {3, "   \u0003"},
                                                               {0, "    "},
                                                               {1751739501, "hilm"},
                                                               {1751738733, "hiim"},
                                                               {1752460397, "htlm"},
                                                               {1752459629, "htim"},
                                                               {825308723, "1163"},
                                                               {380, "  \u0001|"},
                                                               {2, "   \u0002"},
                                                               {1752462448, "http"},
                                                               {320, "  \u0001@"},
                                                               {842543672, "2828"},
                                                               {480, "  \u0001?"},
                                                               {378, "  \u0001z"},
                                                               {720, "  \u0002?"},
                                                               {352, "  \u0001`"},
                                                               {825506099, "1493"},
                                                               {842413110, "2646"},
                                                               {841958223, "2/CO"},
                                                               {230, "   ?"},
                                                               {842019888, "2040"},
                                                               {825181007, "1/CO"},
                                                               {875837748, "4494"},
                                                               {875837747, "4493"},
                                                               {176, "   ?"},
                                                               {272, "  \u0001\u0010"},
                                                               {270, "  \u0001\u000E"},
                                                               {842019889, "2041"},
                                                               {360, "  \u0001h"},
                                                               {478, "  \u0001?"},
                                                               {476, "  \u0001?"},
                                                               {460, "  \u0001?"},
                                                               {640, "  \u0002?"},
                                                               {540, "  \u0002\u001C"},
                                                               {464, "  \u0001?"},
                                                               {432, "  \u0001?"},
                                                               {1752263789, "hqlm"},
                                                               {1752198253, "hplm"},
                                                               {1752197485, "hpim"},
                                                               {1752200301, "hptm"},
                                                               {16842755, ""},
                                                               {1397519220, "SLst"},
                                                               {16843011, ""},
                                                               {16, "   \u0010"},
                                                               {259, "  \u0001\u0003"},
                                                               {1718185061, "file"},
                                                               {1752329325, "hrlm"},
                                                               {1752330349, "hrpm"}
                                                           };
        /// <summary>
        /// Example: big-endian bytes 61 62 63 64 read as 0x61626364. If that key is absent, ToBytes
        /// gives 61 62 63 64 on a little-endian host and ASCII decoding gives "abcd". Bytes above
        /// 0x7F decode as '?'.
        /// </summary>
        public static string ReadSignature(byte[] buffer, int offset, Endian endian)
        {
            int sig = EndianAwareBinaryReader.ReadInt32(buffer, offset, endian);
            if (signatureMap.ContainsKey(sig))
            {
                return signatureMap[sig];
            }
            else
            {
                string val = Encoding.ASCII.GetString(ToBytes(sig));
                signatureMap.Add(sig, val);
                return val;
            }
        }

        /// <summary>
        /// Only the first four ASCII bytes are used. A signature shorter than four characters makes
        /// ToInt32 return 0, so 0 is written. Encoding.ASCII turns non-ASCII characters into '?'.
        /// </summary>
        public static void WriteSignature(byte[] buffer, int offset, string signature, Endian endian)
        {
            byte[] bytes = Encoding.ASCII.GetBytes(signature);
            int sig = ToInt32(bytes, 0);
            EndianAwareBinaryWriter.WriteInt(buffer, offset, sig, endian);
        }


        public static string ReadSignature(BinaryReader reader)
        {
            // ReadInt32 is virtual, so an EndianAwareBinaryReader applies its Endian while a plain
            // BinaryReader reads little-endian.
            int sig = reader.ReadInt32();
            if (signatureMap.ContainsKey(sig))
            {
                return signatureMap[sig];
            }
            else
            {
                string val = Encoding.ASCII.GetString(ToBytes(sig));
                signatureMap.Add(sig, val);
                return val;
            }
        }

        public static void WriteSignature(BinaryWriter writer, string signature)
        {
            byte[] bytes = Encoding.ASCII.GetBytes(signature);
            // The byte order comes from the writer's Write(int). On a little-endian host, a
            // big-endian EndianAwareBinaryWriter writes "abcd" back as 61 62 63 64.
            int sig = ToInt32(bytes, 0);
            writer.Write(sig);
        }

        /// <summary>
        /// On a little-endian host, bytes 61 62 63 64 give 0x61626364. It returns 0 when fewer than
        /// four bytes remain after startIndex or startIndex is not a multiple of 4, so a 0 result
        /// cannot be told from four zero bytes.
        /// </summary>
        public static unsafe int ToInt32(byte[] value, int startIndex)
        {
            if (startIndex >= value.Length)
            {
                return 0;
            }
            if (startIndex > value.Length - 4)
            {
                return 0;
            }
            if ((startIndex % 4) != 0)
            {
                return 0;
            }

            // The four bytes are reversed in a copy, so the caller's array is left as it was.
            byte[] bytes = new byte[4];
            Array.Copy(value, startIndex, bytes, 0, 4);
            Array.Reverse(bytes);
            // Pinning the copy lets its first byte's address be read as an int, which follows the
            // host's byte order.
            fixed (byte* str_data_pointer = &bytes[0])
            {
                return *(int*)str_data_pointer;
            }
        }

        /// <summary>
        /// The int is stored in host order, then reversed, undoing ToInt32: on a little-endian host
        /// 0x61626364 becomes 61 62 63 64. Each call returns a new four-byte array.
        /// </summary>
        public static unsafe byte[] ToBytes(int value)
        {
            byte[] data = new byte[4];
            fixed (byte* pData = data)
                *((int*)pData) = value;
            Array.Reverse(data);
            return data;
        }


        /// <summary>
        /// Same highest-byte-first order as the int overload.
        /// </summary>
        public static string IntToString(uint tag)
        {
            Char[] tempBytes = new Char[4];

            for (int j = 0; j < 4; j++)
            {
                tempBytes[j] = (Char)((tag >> (3 - j) * 8) & 0xFF);
            }

            return new string(tempBytes);
        }

        ///<summary> 
        /// Converts a range of bytes to an upper-case hexadecimal string.
        ///</summary> 
        public static string BytesToHexString(byte[] value, int startIndex, int length)
        {
            if (value == null)
            {
                throw new ArgumentNullException("byteArray");
            }

            int valLen = value.Length;
            // A startIndex equal to the array length is accepted only when it is 0, so an empty
            // array with length 0 returns an empty string.
            if ((startIndex < 0) || ((startIndex >= valLen) && (startIndex > 0)))
            {
                throw new ArgumentOutOfRangeException("startIndex", "ArgumentOutOfRange_StartIndex");
            }

            int bytesCount = length;

            if (bytesCount < 0)
            {
                throw new ArgumentOutOfRangeException("length", "ArgumentOutOfRange_GenericPositive");
            }
            // startIndex + length must stay within the array; {0x0A, 0xFF} from 0 with length 2
            // gives "0AFF".
            if (startIndex > (valLen - bytesCount))
            {
                throw new ArgumentException("Arg_ArrayPlusOffTooSmall");
            }
            if (bytesCount == 0)
            {
                return string.Empty;
            }
            if (bytesCount > 715827882)
            {
                throw new ArgumentOutOfRangeException("length", "ArgumentOutOfRange_LengthTooLarge");
            }

            int chArrayLen = bytesCount * 2;
            char[] output = new char[chArrayLen];

            int index = 0;
            int offset = startIndex;
            // Each byte yields two characters, high nibble first, so index advances by 2 for each
            // step of offset.
            for (index = 0; index < chArrayLen;)
            {
                byte chD = value[offset++];
                output[index++] = GetHexValue(chD / 0x10);
                output[index++] = GetHexValue(chD % 0x10);
            }
            return new string(output);
        }

        /// <summary>
        /// Adds ASCII offsets, mapping 0 to 9 onto '0' to '9' and 10 to 15 onto 'A' to 'F'; callers
        /// pass only values below 16.
        /// </summary>
        private static char GetHexValue(int i)
        {
            if (i < 10)
            {
                return (char)(i + 0x30);
            }
            return (char)((i - 10) + 0x41);
        }

        /// <summary>
        /// Spaces are removed first. An odd count of remaining digits gets a trailing '0', so "ABC"
        /// becomes bytes AB C0. Either letter case is accepted; any other character makes
        /// Convert.ToByte throw FormatException.
        /// </summary>
        public static byte[] StringToHexBytes(string hexString)
        {
            hexString = hexString.Replace(" ", "");
            if ((hexString.Length % 2) != 0)
                hexString += "0";

            byte[] returnBytes = new byte[hexString.Length / 2];
            for (int i = 0; i < returnBytes.Length; i++)
                returnBytes[i] = Convert.ToByte(hexString.Substring(i * 2, 2), 16);
            return returnBytes;
        }

        public static string ByteToHexStr(byte value)
        {
            // Always two upper-case digits, so 10 gives "0A".
            return value.ToString("X2");
        }

        /// <summary>
        /// Smart DateTime
        /// </summary>
        /// <param name="seconds">Seconds since 1970 or since 2001</param>
        public static DateTime SmartToDateTime(long seconds)
        {
            // Counts above 1000000000 go to the 1970 epoch. Everything else goes to
            // DateTimeFrom2001, including exactly that value, 0 (which becomes DateTime.MinValue)
            // and negatives.
            if (seconds > 1000000000)
            {
                return DateTimeFrom1970(seconds);
            }

            //the other is 2001
            return DateTimeFrom2001(seconds);
        }

        #region DateTime Util
        /// <summary>
        /// 1904 + seconds
        /// </summary>
        public static DateTime DateTimeFrom1904(long seconds, DateTimeKind dateKind)
        {
            // 0 means no date and maps to DateTime.MinValue, not the epoch. The result carries
            // dateKind; AddSeconds throws ArgumentOutOfRangeException if the sum leaves DateTime's
            // range.
            if (seconds == 0)
            {
                return DateTime.MinValue;
            }

            DateTime epoch = new DateTime(1904, 1, 1, 0, 0, 0, 0, CultureInfo.InvariantCulture.Calendar, dateKind);
            return epoch.AddSeconds(seconds);
        }

        /// <summary>
        /// Seconds since 1904
        /// </summary>
        public static long DateTimeTo1904(DateTime time)
        {
            if (time == DateTime.MinValue)
            {
                return 0;
            }

            DateTime epoch = new DateTime(1904, 1, 1, 0, 0, 0, CultureInfo.InvariantCulture.Calendar);
            // DateTime subtraction ignores Kind, and the cast truncates fractional seconds toward
            // zero.
            return (long)time.Subtract(epoch).TotalSeconds;
        }

        /// <summary>
        /// 1970 + seconds
        /// </summary>
        public static DateTime DateTimeFrom1970(long seconds)
        {
            if (seconds == 0)
            {
                return DateTime.MinValue;
            }

            // The result has Unspecified kind, so 86400 gives midnight one day past the epoch with
            // no time zone attached.
            DateTime epoch = new DateTime(1970, 1, 1, 0, 0, 0, CultureInfo.InvariantCulture.Calendar);
            return epoch.AddSeconds(seconds);
        }

        /// <summary>
        /// Seconds since 1970
        /// </summary>
        public static long DateTimeTo1970(DateTime time)
        {
            if (time == DateTime.MinValue)
            {
                return 0;
            }

            DateTime epoch = new DateTime(1970, 1, 1, 0, 0, 0, CultureInfo.InvariantCulture.Calendar);
            // For nonzero counts this undoes DateTimeFrom1970, except for truncated fractions.
            return (long)time.Subtract(epoch).TotalSeconds;
        }

        /// <summary>
        /// 2001 + seconds
        /// </summary>
        public static DateTime DateTimeFrom2001(long seconds)
        {
            if (seconds == 0)
            {
                return DateTime.MinValue;
            }

            // This epoch starts at 08:00, not midnight. DateTimeTo2001 uses the same instant, so
            // the pair round-trips for counts up to 1000000000.
            DateTime epoch = new DateTime(2001, 1, 1, 8, 0, 0, CultureInfo.InvariantCulture.Calendar);
            // Larger counts are first reduced by 1000000000: 1000000005 gives the epoch plus 5
            // seconds, and DateTimeTo2001 of that result returns 5.
            if (seconds > 1000000000)
            {
                seconds = seconds - 1000000000;
            }
            return epoch.AddSeconds(seconds);
        }

        /// <summary>
        /// Seconds since 2001
        /// </summary>
        public static long DateTimeTo2001(DateTime time)
        {
            if (time == DateTime.MinValue)
            {
                return 0;
            }

            DateTime epoch = new DateTime(2001, 1, 1, 8, 0, 0, CultureInfo.InvariantCulture.Calendar);
            // Measured from the same 08:00 epoch and truncated to whole seconds.
            return (long)time.Subtract(epoch).TotalSeconds;
        }
        #endregion
    }
}
