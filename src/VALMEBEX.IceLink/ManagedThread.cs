using System.Threading;

namespace VALMEBEX.IceLink
{
    /// <summary>
    /// A background thread running a loop method.
    /// </summary>
    public class ManagedThread
    {
        private readonly Thread _Thread;

        /// <summary>
        /// Creates a thread that runs the given method with itself as argument once started.
        /// </summary>
        public ManagedThread(Action1<ManagedThread> loop)
        {
            // The lambda passes this, so the loop can call LoopBegin and LoopEnd. A background
            // thread does not keep the process alive.
            _Thread = new Thread(() => loop(this)) { IsBackground = true };
        }

        /// <summary>
        /// Starts the thread.
        /// </summary>
        public void Start()
        {
            _Thread.Start();
        }

        /// <summary>
        /// Marks the start of one loop iteration.
        /// </summary>
        public void LoopBegin()
        {
        }

        /// <summary>
        /// Marks the end of one loop iteration, yielding to other threads.
        /// </summary>
        public void LoopEnd()
        {
            // Yield gives up only the rest of the time slice, so a loop with no waits in it keeps
            // using the processor.
            Thread.Yield();
        }

        /// <summary>
        /// Runs the action later on a pool thread.
        /// </summary>
        public static void Dispatch(Action0 action)
        {
            // The state argument is ignored. An exception thrown by the action on a pool thread is
            // unhandled there.
            ThreadPool.QueueUserWorkItem((state) => action());
        }

        /// <summary>
        /// Blocks the calling thread for the given milliseconds.
        /// </summary>
        public static void Sleep(int millis)
        {
            Thread.Sleep(millis);
        }
    }

    /// <summary>
    /// A lock object with wait and signal; Pulse and Halt take the lock themselves.
    /// </summary>
    public class ManagedCondition
    {
        /// <summary>
        /// Wakes one waiting thread.
        /// </summary>
        public void Pulse()
        {
            lock (this)
            {
                // Monitor.Pulse must be called while holding the lock. A pulse with no thread
                // waiting is lost, not stored.
                Monitor.Pulse(this);
            }
        }

        /// <summary>
        /// Waits until pulsed.
        /// </summary>
        public void Halt()
        {
            lock (this)
            {
                // Wait releases the lock while blocked and takes it again before returning, so
                // Pulse can get in.
                Monitor.Wait(this);
            }
        }

        /// <summary>
        /// Waits until pulsed or the milliseconds have passed; false on time-out.
        /// </summary>
        public bool Halt(int millis)
        {
            lock (this)
            {
                // Returns false when the milliseconds pass without a pulse. Timeout.Infinite (-1)
                // waits without limit.
                return Monitor.Wait(this, millis);
            }
        }
    }
}
