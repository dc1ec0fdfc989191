using System;
using System.Threading;
using System.Threading.Tasks;

namespace BRASATEC.Application
{
    /// <summary>
    /// Runs queued tasks one after another, in the order they were queued.
    /// </summary>
    public class TaskQueue
    {
        private readonly object _lock = new object();
        private Task _last = Task.CompletedTask;

        /// <summary>
        /// Starts the task once every earlier task has finished, at once on the calling thread
        /// when the queue is idle. A failed task does not stop the ones after it.
        /// </summary>
        public void Enqueue(Func<Task> task)
        {
            lock (_lock)
            {
                _last = _last.ContinueWith(previous => task(), CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default).Unwrap();
            }
        }
    }
}
