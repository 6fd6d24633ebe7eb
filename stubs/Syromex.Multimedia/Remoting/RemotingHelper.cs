// Stand-in for the maker's remoting helpers, which can't be had.
using System;
using System.Runtime.Remoting;

namespace Syromex.Remoting
{
	public static class RemotingHelper
	{
		public static bool IsRemotingObject(object obj)
		{
			return obj != null && RemotingServices.IsTransparentProxy(obj);
		}

		/// <summary>
		/// Disposes the object, through its proxy when it is remote.
		/// </summary>
		public static void DisposeRemotingObject(this object obj)
		{
			IDisposable disposable = obj as IDisposable;
			if (disposable != null)
				disposable.Dispose();
		}
	}
}
