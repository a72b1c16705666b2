/*
 * Runs a subclass's OnExecute under a per-attempt timeout read from the context, retrying attempts
 * that throw. Execute stores the context, resets the attempt counter and blocks on a thread-pool
 * task running ExecuteTaskWithTimeout. That method runs the work in its own task, logs timeouts
 * and exceptions through the context, and calls itself after a pause when an attempt threw. The
 * receiver and counter are instance fields shared by all attempts of one Execute call.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Bralavia.SourceVersionControl.Dtos;
using Bralavia.SourceVersionControl.Interfaces;

namespace Bralavia.SourceVersionControl.Services
{
    public abstract class Command : ICommand
    {
        protected VersionControlContextDto _receiver;
        /// <summary>
        /// Total attempts including the first; with 5, an operation that keeps throwing runs five
        /// times with four 15-second pauses between them.
        /// </summary>
        protected int maxAttempt = 5;
        protected int attempt;

        protected Command() { }

        protected abstract bool OnExecute(params object[] parameters);
        
        public virtual bool Execute(VersionControlContextDto receiver, params object[] parameters)
        {
            _receiver = receiver;
            attempt = 0;
            Task<bool> suspendAll = Task.Run(() => ExecuteTaskWithTimeout(() => OnExecute(parameters)));
            suspendAll.Wait();

            return suspendAll.Result;
        }
        
        private bool ExecuteTaskWithTimeout(Func<bool> codeBlock)
        {
            Exception exception = null;
            var valBool = false;
            var isError = false;
            attempt++;
            var task = Task<bool>.Factory.StartNew(() =>
            {
                try
                {
                    return codeBlock.Invoke();
                }
                catch (Exception ex)
                {
                    // Captured through the closure so the outer method can tell a thrown exception
                    // from a plain false result.
                    exception = ex;
                    isError = true;
                    return false;
                }
            });
            // This only stops waiting; the task itself is not cancelled and may keep running after
            // a timeout, so a timed-out attempt is not retried.
            task.Wait(TimeSpan.FromSeconds(_receiver.TimeoutSeconds));

            if (!task.IsCompleted || task.IsCanceled)
            {
                _receiver.LogAction($"ERROR: Task canceled because it timed out after {_receiver.TimeoutSeconds}s.");
                isError = true;
            }
            else if (exception != null)
            {
                _receiver.LogAction("ERROR: " + exception);
                isError = true;
            }
            else
            {
                valBool = task.Result;
            }

            if (isError)
            {
                _receiver.LogAction($"Error detected! ... Attempt: [{attempt}/{maxAttempt}]");
                // Only attempts that finished by throwing are retried; the recursive result
                // replaces valBool, so a later success still returns true.
                if (attempt < maxAttempt && task.IsCompleted)
                {
                    _receiver.LogAction("...Wait 15 seconds...");
                    Thread.Sleep(15000);
                    _receiver.LogAction("...Retrying execution...");
                    valBool = ExecuteTaskWithTimeout(codeBlock);
                }
            }

            return valBool;
        }
    }
}
