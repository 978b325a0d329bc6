using System;
using System.Collections.Generic;

namespace VALMEBEX.IceLink
{
    /// <summary>
    /// The state of a future.
    /// </summary>
    public enum FutureState
    {
        /// <summary>
        /// Not settled yet.
        /// </summary>
        Pending,
        /// <summary>
        /// Resolved with a result.
        /// </summary>
        Resolved,
        /// <summary>
        /// Rejected with an exception.
        /// </summary>
        Rejected
    }

    /// <summary>
    /// A result that becomes available later. Continuations run on the thread that settles it,
    /// or at once when it is already settled.
    /// </summary>
    public abstract class Future<T>
    {
        private readonly object _Lock = new object();
        /// <summary>
        /// Continuations added while pending. Settle empties the list once it has copied them.
        /// </summary>
        private readonly List<Action0> _Continuations = new List<Action0>();

        /// <summary>
        /// Gets the state.
        /// </summary>
        public FutureState State { get; private set; }

        /// <summary>
        /// Gets the result once resolved.
        /// </summary>
        public T Result { get; private set; }

        /// <summary>
        /// Gets the exception once rejected.
        /// </summary>
        public Exception Exception { get; private set; }

        /// <summary>
        /// Settles the future once; later calls return false.
        /// </summary>
        protected bool Settle(FutureState state, T result, Exception exception)
        {
            Action0[] continuations;
            lock (_Lock)
            {
                // Only the first settle counts. Later Resolve or Reject calls return false and
                // change nothing.
                if (State != FutureState.Pending)
                {
                    return false;
                }
                Result = result;
                Exception = exception;
                State = state;
                // Copied under the lock and run after it is released. A continuation can then add
                // continuations or settle other futures without this lock held.
                continuations = _Continuations.ToArray();
                _Continuations.Clear();
            }
            foreach (var continuation in continuations)
            {
                continuation();
            }
            return true;
        }

        private void OnSettled(Action0 continuation)
        {
            lock (_Lock)
            {
                // The check and the add share Settle's lock, so no continuation is lost. When
                // already settled, it runs at once on the caller's thread.
                if (State == FutureState.Pending)
                {
                    _Continuations.Add(continuation);
                    return;
                }
            }
            continuation();
        }

        /// <summary>
        /// Runs resolve with the result, then resolves the returned future with the same result.
        /// </summary>
        public Future<T> Then(Action1<T> resolve)
        {
            return Then(resolve, null);
        }

        /// <summary>
        /// Runs resolve or reject when settled; the returned future settles the same way afterwards,
        /// or rejects with what resolve or reject threw.
        /// </summary>
        public Future<T> Then(Action1<T> resolve, Action1<Exception> reject)
        {
            var promise = new Promise<T>();
            OnSettled(() =>
            {
                if (State == FutureState.Resolved)
                {
                    try
                    {
                        // If resolve throws, the returned future rejects with that exception
                        // instead of resolving.
                        resolve?.Invoke(Result);
                        promise.Resolve(Result);
                    }
                    catch (Exception ex)
                    {
                        promise.Reject(ex);
                    }
                }
                else
                {
                    try
                    {
                        reject?.Invoke(Exception);
                        // After reject runs, the original exception passes on, so the returned
                        // future stays rejected.
                        promise.Reject(Exception);
                    }
                    catch (Exception ex)
                    {
                        promise.Reject(ex);
                    }
                }
            });
            return promise;
        }

        /// <summary>
        /// Chains a future-returning continuation; the returned future settles as the continuation's future does.
        /// A rejection runs reject and passes on to the returned future, or what reject threw does.
        /// </summary>
        public Future<R> Then<R>(Function1<T, Future<R>> resolve, Action1<Exception> reject)
        {
            var promise = new Promise<R>();
            OnSettled(() =>
            {
                if (State == FutureState.Resolved)
                {
                    try
                    {
                        var next = resolve(Result);
                        if (next == null)
                        {
                            // A null future from resolve resolves the returned future with
                            // default(R).
                            promise.Resolve(default(R));
                        }
                        else
                        {
                            // The returned future takes the inner future's outcome, on whichever
                            // thread settles the inner one.
                            next.Then((r) => { promise.Resolve(r); }, (ex) => { promise.Reject(ex); });
                        }
                    }
                    catch (Exception ex)
                    {
                        promise.Reject(ex);
                    }
                }
                else
                {
                    try
                    {
                        reject?.Invoke(Exception);
                        promise.Reject(Exception);
                    }
                    catch (Exception ex)
                    {
                        promise.Reject(ex);
                    }
                }
            });
            return promise;
        }

        /// <summary>
        /// Runs reject if the future is rejected.
        /// </summary>
        public Future<T> Fail(Action1<Exception> reject)
        {
            // Resolve is null, so a result passes through unchanged.
            return Then(null, reject);
        }
    }

    /// <summary>
    /// A future that its owner settles.
    /// </summary>
    public class PromiseBase<T> : Future<T>
    {
        /// <summary>
        /// Resolves the promise; false if it was already settled.
        /// </summary>
        public bool Resolve(T result)
        {
            return Settle(FutureState.Resolved, result, null);
        }

        /// <summary>
        /// Rejects the promise; false if it was already settled.
        /// </summary>
        public bool Reject(Exception exception)
        {
            return Settle(FutureState.Rejected, default(T), exception);
        }

        /// <summary>
        /// A future that resolves when all of the given futures have resolved (at once for none),
        /// and rejects as soon as one of them rejects.
        /// </summary>
        public static Future<T> All(Future<T>[] futures)
        {
            var promise = new Promise<T>();
            // Counts futures not yet resolved. The lambdas share it, so it is lowered atomically.
            var remaining = futures.Length;
            if (remaining == 0)
            {
                // With no futures this resolves at once with default(T), and the loop below does
                // nothing.
                promise.Resolve(default(T));
            }
            foreach (var future in futures)
            {
                future.Then((r) =>
                {
                    if (System.Threading.Interlocked.Decrement(ref remaining) == 0)
                    {
                        // Resolves with the result of the future that resolved last, not with all
                        // results. After a rejection, Resolve here returns false.
                        promise.Resolve(r);
                    }
                }, (ex) => { promise.Reject(ex); });
            }
            return promise;
        }
    }

    /// <summary>
    /// A promise of a result.
    /// </summary>
    public class Promise<T> : PromiseBase<T>
    {
    }
}
