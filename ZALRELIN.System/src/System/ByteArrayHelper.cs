using System.Text;

namespace System
{
	public static class ByteArrayHelper
	{
		/// <summary>
		/// Two hex digits a byte, in order, without separators.
		/// </summary>
		public static string ToHexString(byte[] bytes, bool upperCase)
		{
			StringBuilder sb = new StringBuilder(bytes.Length * 2);
			foreach (byte b in bytes)
			{
				sb.Append(b.ToString(upperCase ? "X2" : "x2"));
			}
			return sb.ToString();
		}
	}
}
