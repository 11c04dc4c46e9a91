/*
 * Provides a cancellation token that fires once no activity has been recorded for a set number of
 * seconds. GetToken and Kick store the current UTC ticks as the last activity. A background loop
 * started by GetToken sleeps for the remaining time and cancels when that time reaches zero. A
 * cancelled source is replaced by the next GetToken, which starts a new loop.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Alvovio.WebSockets
{
    public class TimeoutChecker
    {
        private CancellationTokenSource _canceled;
        /// <summary>
        /// In seconds.
        /// </summary>
        private readonly int _timeout;
        /// <summary>
        /// UTC ticks of the last Kick; 0 until the first one.
        /// </summary>
        private long _lastActivity;

        private readonly object _sync = new object();

        public TimeoutChecker(int timeout)
        {
            _timeout = timeout;
        }
        
        public void Stop()
        {
            lock (_sync)
            {
                SafeCancel();
                _canceled?.Dispose();
            }
        }

        private void SafeCancel()
        {
            try
            {
                _canceled.Cancel();
            }
            catch { }
        }

        public CancellationToken GetToken()
        {
            lock (_sync)
            {
                if (_canceled == null || _canceled.IsCancellationRequested)
                {
                    _canceled?.Dispose();

                    _canceled = new CancellationTokenSource();
                    Task.Run(Start);
                }

                Kick();

                return _canceled.Token;
            }
        }

        private int GetToSleep()
        {
            var last = Interlocked.Read(ref _lastActivity);
            // Example: with a timeout of 30 and the last kick 12.7 s ago, TotalSeconds truncates
            // to 12, so the loop sleeps 18 s.
            return last == 0 ? _timeout :  _timeout - (int)new TimeSpan(DateTime.UtcNow.Ticks - last).TotalSeconds;
        }

        private async void Start()
        {
            var canceled = _canceled; // we cache value b/c _canceled can be replaced by another thread

            try
            {
                while (!canceled.IsCancellationRequested)
                {
                    var toSleep = GetToSleep();
                    if (toSleep <= 0)
                    {
                        lock (_sync)
                        {
                            // Re-reads under the lock because GetToken may have kicked in between,
                            // and cancelling would then be premature.
                            toSleep = GetToSleep();
                            if (toSleep <= 0)
                            {
                                SafeCancel();
                                canceled.Dispose();
                                break;
                            }
                        }
                    }
                    try
                    {
                        // Stop cancels this delay, and the loop condition then ends the loop.
                        await Task.Delay(toSleep * 1000, canceled.Token).ConfigureAwait(false);
                    }
                    catch (TaskCanceledException)
                    {
                    }
                }
            }
            catch
            {
            }
            finally
            {
                lock (_sync)
                {
                    // Covers exits not caused by cancellation, such as an exception, so that the
                    // token is still cancelled.
                    if (!canceled.IsCancellationRequested)
                    {
                        SafeCancel();
                        canceled.Dispose();
                    }
                }
            }
        }
        protected void Kick()
        {
            Interlocked.Exchange(ref _lastActivity, DateTime.UtcNow.Ticks);
        }
    }
}
