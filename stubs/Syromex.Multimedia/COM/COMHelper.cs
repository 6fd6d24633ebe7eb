// Stand-in for the maker's COM helpers, which can't be had: result codes, the alive and
// registration interfaces that its out-of-process servers implement, and their release.
using System;
using System.Runtime.InteropServices;

namespace Syromex.COM
{
	public enum ComRegistrationConnectionType
	{
		Local = 1,
		Tcp = 2
	}

	public interface IComObjectAlive
	{
		/// <summary>
		/// S_OK while the object can be used.
		/// </summary>
		int IsAlive();
	}

	public interface IComObjectRegistration
	{
		ComRegistrationConnectionType ConnectionType { get; }
	}

	public static class COMHelper
	{
		public const int S_OK = 0;
		public const int E_FAIL = unchecked((int)0x80004005);

		/// <summary>
		/// Releases a COM object, or disposes a managed one.
		/// </summary>
		public static void DisposeComObject(this object obj)
		{
			if (obj != null && Marshal.IsComObject(obj))
				Marshal.ReleaseComObject(obj);
			else if (obj is IDisposable)
				((IDisposable)obj).Dispose();
		}
	}
}
