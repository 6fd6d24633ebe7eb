using System;
using System.ComponentModel;
using System.Threading;

namespace ZALRELIN.Common
{
	public enum TaskCompletedStatus
	{
		Successful,
		Failed,
		Cancelled
	}

	public class SyncCompletedEventArgs : EventArgs
	{
		public SyncCompletedEventArgs(TaskCompletedStatus status, Exception error)
		{
			Status = status;
			Error = error;
		}

		public TaskCompletedStatus Status { get; private set; }

		/// <summary>
		/// The exception OnWork threw, or null.
		/// </summary>
		public Exception Error { get; private set; }
	}

	/// <summary>
	/// Progress of a task; a listener sets Cancel to cancel the task.
	/// </summary>
	public class CancelableProgressChangedEventArgs : ProgressChangedEventArgs
	{
		public CancelableProgressChangedEventArgs(int progressPercentage, object userState)
			: base(progressPercentage, userState)
		{
		}

		public bool Cancel { get; set; }
	}

	public interface IAsyncTaskExecution
	{
		bool IsCancelled { get; }
	}

	/// <summary>
	/// A unit of work: Run calls OnWork on the calling thread, takes its result as IsSuccess and
	/// raises Completed; an IAsyncTaskScheduler calls Run on its own thread.
	/// </summary>
	public abstract class AsyncTask : IAsyncTaskExecution, IDisposable
	{
		private readonly ManualResetEvent cancelEvent = new ManualResetEvent(false);
		private readonly ManualResetEvent completedEvent = new ManualResetEvent(false);

		public event EventHandler<CancelableProgressChangedEventArgs> ProgressChanged;
		public event EventHandler<SyncCompletedEventArgs> Completed;

		public bool IsSuccess { get; protected set; }

		public bool IsCancelled { get; private set; }

		public int LastPercent { get; private set; }

		/// <summary>
		/// The outcome of the last run; null until a run ends.
		/// </summary>
		public TaskCompletedStatus? Status { get; private set; }

		protected abstract bool OnWork(object workUserState);

		public TaskCompletedStatus Run(object workUserState)
		{
			Exception error = null;
			bool succeeded = false;
			if (!IsCancelled)
			{
				try
				{
					succeeded = OnWork(workUserState);
				}
				catch (Exception ex)
				{
					error = ex;
					Loger.Write(ex);
				}
			}
			IsSuccess = succeeded;
			TaskCompletedStatus status = IsCancelled ? TaskCompletedStatus.Cancelled
				: succeeded ? TaskCompletedStatus.Successful : TaskCompletedStatus.Failed;
			Status = status;
			OnCompleted(new SyncCompletedEventArgs(status, error));
			completedEvent.Set();
			return status;
		}

		/// <summary>
		/// Waits until a run has ended; false when the timeout passed first.
		/// </summary>
		public bool Wait(int millisecondsTimeout)
		{
			return completedEvent.WaitOne(millisecondsTimeout, false);
		}

		public virtual void Cancel()
		{
			IsCancelled = true;
			cancelEvent.Set();
		}

		protected virtual void OnCompleted(SyncCompletedEventArgs e)
		{
			EventHandler<SyncCompletedEventArgs> handler = Completed;
			if (handler != null)
				handler(this, e);
		}

		protected virtual void OnStepChanging(string step, int percent)
		{
			Loger.WriteLine(string.Format("{0} step {1} {2}%", GetType().Name, step, percent), LogLevel.Debug);
		}

		/// <summary>
		/// Records the percent and tells the listeners; a listener's Cancel cancels the task.
		/// </summary>
		protected virtual void OnProgress(CancelableProgressChangedEventArgs e)
		{
			LastPercent = e.ProgressPercentage;
			EventHandler<CancelableProgressChangedEventArgs> handler = ProgressChanged;
			if (handler != null)
				handler(this, e);
			if (e.Cancel)
				Cancel();
		}

		/// <summary>
		/// Waits the given time, or less when the task is cancelled meanwhile.
		/// </summary>
		protected void Sleep(int millisecondsTimeout)
		{
			cancelEvent.WaitOne(millisecondsTimeout, false);
		}

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		protected virtual void Dispose(bool disposing)
		{
		}
	}
}
