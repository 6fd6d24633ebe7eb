/*
 * Tells whether the platform ID is either of the two Windows values.
 */
using System;

namespace ZALRELIN.Common
{
	public static class OSUtils
	{
		public static bool IsWindows
		{
			get { return Environment.OSVersion.Platform == PlatformID.Win32NT || Environment.OSVersion.Platform == PlatformID.Win32Windows; }
		}
	}
}
