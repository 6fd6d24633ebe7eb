/*
 * Keeps a clock that starts from a given time and advances by a Stopwatch, so Now is the start
 * time plus the elapsed time. For example, if it starts at 10:00:00, Now reads 10:01:30 ninety
 * seconds later. Before Start is called, it falls back to DateTime.Now.
 */
using System;
using System.Diagnostics;

namespace ZALRELIN.Common
{
	public static class OnlineDateTime
	{
		private static DateTime startTime;
		private static Stopwatch watch;

		public static void Start()
		{
			Start(DateTime.Now);
		}

		public static void Start(DateTime serverTime)
		{
			if (watch == null)
			{
				watch = Stopwatch.StartNew();
			}
			else
			{
				// Resetting sets the elapsed time back to zero, so the new base time is not
				// shifted by the earlier run.
				watch.Reset();
				watch.Start();
			}

			startTime = serverTime;
		}

		public static bool IsRunning
		{
			get
			{
				return watch != null && watch.IsRunning;
			}
		}
		
		public static DateTime Now
		{
			get
			{
				if (IsRunning)
				{
					return startTime.Add(watch.Elapsed);
				}

				return DateTime.Now;
			}
		}

		public static DateTime UtcNow
		{
			get { return Now.ToUniversalTime(); }
		}

		public static DateTime Today
		{
			get { return Now.Date; }
		}
	}
}
