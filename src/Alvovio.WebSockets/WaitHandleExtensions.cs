/*
 * Turns a WaitHandle into a Task<bool> through a one-shot thread-pool wait registration.
 */
using System;
using System.Runtime;
using System.Threading;
using System.Threading.Tasks;

namespace Alvovio.WebSockets
{
    public static class WaitHandleExtensions
    {
        public static Task<bool> AsTask(this WaitHandle handle)
        {
            return AsTask(handle, Timeout.InfiniteTimeSpan);
        }

        public static Task<bool> AsTask(this WaitHandle handle, TimeSpan timeout)
        {
            var tcs = new TaskCompletionSource<bool>();
            var registration = ThreadPool.RegisterWaitForSingleObject(handle,
                (state, timedOut) =>
                {
                    var localTcs = (TaskCompletionSource<bool>)state;
                    // A timeout cancels the task instead of returning false, so a completed result
                    // is only ever true.
                    if (timedOut)
                        localTcs.TrySetCanceled();
                    else
                        localTcs.TrySetResult(true);
                }, tcs, timeout, true);
            // Unregisters the wait once the task ends, whatever its outcome.
            tcs.Task.ContinueWith((_, state) => ((RegisteredWaitHandle)state).Unregister(null), registration, TaskScheduler.Default);
            return tcs.Task;
        }
    }
}
