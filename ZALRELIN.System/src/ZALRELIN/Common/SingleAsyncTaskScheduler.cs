using System.Collections.Generic;
using System.Threading;

namespace ZALRELIN.Common
{
	public interface IAsyncTaskScheduler
	{
		void Add(AsyncTask task);
	}

	/// <summary>
	/// Runs the added tasks one at a time, in the order they were added, on a background thread
	/// that lives while tasks are waiting.
	/// </summary>
	public class SingleAsyncTaskScheduler : IAsyncTaskScheduler
	{
		private readonly Queue<AsyncTask> tasks = new Queue<AsyncTask>();
		private bool running;

		public void Add(AsyncTask task)
		{
			lock (tasks)
			{
				tasks.Enqueue(task);
				if (running)
					return;
				running = true;
			}
			Thread worker = new Thread(RunAll);
			worker.IsBackground = true;
			worker.Start();
		}

		private void RunAll()
		{
			while (true)
			{
				AsyncTask task;
				lock (tasks)
				{
					if (tasks.Count == 0)
					{
						running = false;
						return;
					}
					task = tasks.Dequeue();
				}
				task.Run(null);
			}
		}
	}
}
