/*
 * Runs queued async jobs one at a time. Enqueue adds a job and starts the loop if none is active,
 * and the loop awaits each job and ignores its exceptions.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Calrator.Services
{
    public class BackgroundJobRunner
    {
        private readonly Queue<Func<Task>> _jobs = new Queue<Func<Task>>();
        private bool _isRunning = false;

        public void Enqueue(Func<Task> job)
        {
            _jobs.Enqueue(job);
            if (!_isRunning)
            {
                ProcessJobs();
            }
        }

        private async void ProcessJobs()
        {
            // This is set before the first await, so jobs enqueued during a running job just join
            // the queue.
            _isRunning = true;
            while (_jobs.Count > 0)
            {
                var job = _jobs.Dequeue();
                try
                {
                    await job();
                }
                catch (Exception)
                {
                }
            }
            _isRunning = false;
        }
    }
}
