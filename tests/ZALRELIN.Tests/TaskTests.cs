/*
 * Tests AsyncTask through WorkTask, a subclass whose work is a delegate and which records its
 * start and end times. It checks the status that Run returns, serial order in
 * SingleAsyncTaskScheduler, an early end on cancel, cancelling through a progress handler, and the
 * application data folder.
 */
using System;
using System.IO;
using System.Threading;
using Xunit;
using ZALRELIN.Common;
using ZALRELIN.Configuration;

namespace ZALRELIN.Tests
{
	public class TaskTests
	{
		private class WorkTask : AsyncTask
		{
			/// <summary>
			/// Runs inside OnWork, and its bool becomes the Successful or Failed status.
			/// </summary>
			public Func<WorkTask, bool> Work;
			public DateTime Started, Ended;

			protected override bool OnWork(object workUserState)
			{
				Started = DateTime.Now;
				bool result = Work(this);
				Ended = DateTime.Now;
				return result;
			}

			public void Report(int percent, bool cancel)
			{
				CancelableProgressChangedEventArgs e = new CancelableProgressChangedEventArgs(percent, null);
				// Handlers pile up across calls and run in the order they were added, so the one
				// added last decides Cancel.
				ProgressChanged += (s, a) => a.Cancel = cancel;
				OnProgress(e);
			}

			public void Pause(int ms)
			{
				Sleep(ms);
			}
		}

		[Fact]
		public void RunGivesTheWorkResultAsStatus()
		{
			TaskCompletedStatus? seen = null;
			WorkTask ok = new WorkTask { Work = t => true };
			ok.Completed += (s, e) => seen = e.Status;
			Assert.Equal(TaskCompletedStatus.Successful, ok.Run(null));
			Assert.Equal(TaskCompletedStatus.Successful, seen);
			Assert.True(ok.IsSuccess);
			Assert.Equal(TaskCompletedStatus.Failed, new WorkTask { Work = t => false }.Run(null));
			// An exception thrown by the work ends as Failed instead of reaching the caller.
			Assert.Equal(TaskCompletedStatus.Failed, new WorkTask { Work = t => { throw new IOException(); } }.Run(null));
		}

		[Fact]
		public void SchedulerRunsTasksOneAfterAnother()
		{
			SingleAsyncTaskScheduler scheduler = new SingleAsyncTaskScheduler();
			WorkTask first = new WorkTask { Work = t => { Thread.Sleep(300); return true; } };
			WorkTask second = new WorkTask { Work = t => true };
			scheduler.Add(first);
			scheduler.Add(second);
			Assert.True(second.Wait(5000));
			Assert.Equal(TaskCompletedStatus.Successful, first.Status);
			// The second task starts only after the first one has ended.
			Assert.True(second.Started >= first.Ended);
		}

		[Fact]
		public void CancelledTaskEndsAsCancelled()
		{
			WorkTask task = new WorkTask { Work = t => { t.Cancel(); t.Pause(10000); return true; } };
			DateTime start = DateTime.Now;
			Assert.Equal(TaskCompletedStatus.Cancelled, task.Run(null));
			// Sleep wakes when the task is cancelled, so the 10 second pause ends well under 5
			// seconds.
			Assert.True(DateTime.Now - start < TimeSpan.FromSeconds(5));
		}

		[Fact]
		public void ProgressCancelReachesTheTask()
		{
			WorkTask task = new WorkTask();
			task.Report(40, false);
			Assert.Equal(40, task.LastPercent);
			Assert.False(task.IsCancelled);
			task.Report(50, true);
			// A Cancel set by a progress handler marks the task itself as cancelled.
			Assert.True(task.IsCancelled);
		}

		[Fact]
		public void MyAppDataPathIsCreatedUnderApplicationData()
		{
			string path = BaseConfig.MyAppDataPath;
			Assert.True(Directory.Exists(path));
			Assert.StartsWith(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), path);
		}
	}
}
