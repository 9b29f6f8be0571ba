/*
 * Runs tasks started through a shared TaskFactory on four dedicated background threads, which all
 * take work from one blocking queue.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace SQLite
{
    internal static class SQLiteTaskScheduler
    {
        /// <summary>
        /// HideScheduler makes tasks created inside these tasks see TaskScheduler.Default as
        /// current, not this scheduler.
        /// </summary>
        public static readonly TaskFactory Factory = new TaskFactory(
       CancellationToken.None,
       TaskCreationOptions.HideScheduler,
       TaskContinuationOptions.None,
       new DedicatedThreadScheduler(ThreadCount));

        /// <summary>
        /// Being const, this value is inlined, so the Factory initializer above gets 4 even though
        /// it is declared first.
        /// </summary>
        private const int ThreadCount = 4;

        private sealed class DedicatedThreadScheduler : TaskScheduler
        {
            private readonly BlockingCollection<Task> _queue = new BlockingCollection<Task>();

            public DedicatedThreadScheduler(int threadCount)
            {
                for (var i = 0; i < threadCount; i++)
                {
                    // Background threads do not keep the process alive.
                    new Thread(Run) { IsBackground = true, Name = $"SQLite worker {i + 1}" }.Start();
                }
            }

            public override int MaximumConcurrencyLevel => ThreadCount;

            private void Run()
            {
                // The loop blocks while the queue is empty and removes each task as it yields it,
                // so only one thread runs a given task.
                foreach (var task in _queue.GetConsumingEnumerable())
                {
                    TryExecuteTask(task);
                }
            }

            protected override void QueueTask(Task task)
            {
                _queue.Add(task);
            }

            protected override bool TryExecuteTaskInline(Task task, bool taskWasPreviouslyQueued)
            {
                // This runs the task on the calling thread, even one this scheduler does not own.
                return TryExecuteTask(task);
            }

            protected override IEnumerable<Task> GetScheduledTasks()
            {
                return _queue.ToArray();
            }
        }
    }
}
