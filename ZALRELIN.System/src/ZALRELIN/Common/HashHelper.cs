/*
 * Computes MD5 and SHA-1 digests of byte arrays, streams, strings and files. Results come back as
 * raw bytes or as hex text from ByteArrayHelper.ToHexString, in upper or lower case. Each call
 * creates and disposes its own hash object, so calls share no state. Strings are hashed after
 * encoding with the given Encoding, so the same text gives different digests under different
 * encodings.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace ZALRELIN.Common
{
    public static class HashHelper
    {
        #region MD5

        public static byte[] ComputeMD5(byte[] buffer)
        {
            using (var csp = MD5.Create())
            {
                return csp.ComputeHash(buffer);
            }
        }

        public static byte[] ComputeMD5(Stream stream)
        {
            using (var csp = MD5.Create())
            {
                // Hashes from the stream's current position to its end.
                return csp.ComputeHash(stream);
            }
        }

        public static string ComputeUTF8StrMD5(string value)
        {
            // UTF-8 bytes with uppercase hex.
            return ComputeMD5(value, Encoding.UTF8, true);
        }

        public static string ComputeMD5(string value, Encoding encoding, bool upperCase)
        {
            using (var csp = MD5.Create())
            {
                byte[] src = encoding.GetBytes(value);
                return System.ByteArrayHelper.ToHexString(csp.ComputeHash(src), upperCase);
            }
        }

        public static string ComputeFileMD5(string fileName, bool upperCase)
        {
            // FileMode.Open requires the file to exist; FileShare.ReadWrite lets it be hashed
            // while other handles have it open for writing.
            using (var f = File.Open(fileName, FileMode.Open,FileAccess.Read, FileShare.ReadWrite))
            {
                using (var csp = MD5.Create())
                {
                    return System.ByteArrayHelper.ToHexString(csp.ComputeHash(f), upperCase);
                }
            }
        }

        #endregion

        #region SHA1

        public static string ComputeFileSHA1(string fileName, bool upperCase)
        {
            using (var f = File.Open(fileName, FileMode.Open,FileAccess.Read, FileShare.ReadWrite))
            {
                using (var csp = new SHA1Managed())
                {
                    byte[] src = csp.ComputeHash(f);
                    return System.ByteArrayHelper.ToHexString(src, upperCase);
                }
            }
        }

        public static string ComputeSHA1(string value, Encoding encoding, bool upperCase)
        {
            using (var csp = new SHA1Managed())
            {
                // Throws if value or encoding is null, since no check is made first.
                byte[] src = csp.ComputeHash(encoding.GetBytes(value));
                return System.ByteArrayHelper.ToHexString(src, upperCase);
            }
        }

        #endregion
    }
}
