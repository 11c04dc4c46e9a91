/*
 * Provides shared completed tasks and two helpers that split a collection into at most mdop
 * partitions. Each partition is processed in order on its own thread-pool task.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Alvovio.WebSockets
{
    public static class TaskExtensions<T>
    {
        #region Completed

        /// <summary>
        /// One task per T, shared by every caller and holding default(T).
        /// </summary>
        private static readonly Task<T> CompletedTask = Task.FromResult(default(T));

        public static Task<T> Completed()
        {
            return CompletedTask;
        }

        #endregion
    }

    public static class TaskExtensions
    {
        #region Completed

        /// <summary>
        /// Task.Delay(0) returns an already completed task.
        /// </summary>
        private static readonly Task CompletedTask = Task.Delay(0);

        public static Task Completed()
        {
            return CompletedTask;
        }

        #endregion

        #region Various Extensions

        public static Task ForEachAsync<T>(this IEnumerable<T> source, int mdop, Func<T, Task> action)
        {
            // StartNew with an async lambda yields a Task<Task>. Unwrap makes WhenAll wait for
            // each partition's awaited actions, not only up to their first await.
            return Task.WhenAll(
                from partition in Partitioner.Create(source).GetPartitions(mdop)
                select Task.Factory.StartNew(async p =>
                {
                    using (var part = (IEnumerator<T>)p)
                        while (part.MoveNext())
                            await action(part.Current).ConfigureAwait(false);
                }, partition, CancellationToken.None, TaskCreationOptions.DenyChildAttach, TaskScheduler.Default).Unwrap());
        }

        public static Task Execute<T>(this IEnumerable<Action<T>> actions, int mdop, T arg)
        {
            return Task.WhenAll(
                from partition in Partitioner.Create(actions).GetPartitions(mdop)
                select Task.Factory.StartNew(p =>
                {
                    // The actions are synchronous, so no Unwrap is needed, and null entries are
                    // skipped.
                    using (var part = (IEnumerator<Action<T>>)p)
                        while (part.MoveNext())
                            part.Current?.Invoke(arg);

                }, partition, CancellationToken.None, TaskCreationOptions.DenyChildAttach, TaskScheduler.Default));
        }

        #endregion
    }
}
