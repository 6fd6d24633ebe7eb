using System;

namespace ZALRELIN.Common
{
	/// <summary>
	/// Levels of FileLoger and Loger; a logger passes a line when its mask shares a bit with the
	/// line's level.
	/// </summary>
	[Flags]
	public enum LogLevel
	{
		None = 0,
		Debug = 1,
		Error = 2,
		All = Debug | Error
	}
}
