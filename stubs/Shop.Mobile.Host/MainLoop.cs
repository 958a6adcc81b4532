// Part of the platform stand-in (the device's UI thread, not here): one thread that runs posted work in order, so
// the app's async continuations come back to it as they would to a device's main thread.
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;

namespace Shop.Mobile.Host
{
    public sealed class MainLoop : SynchronizationContext
    {
        readonly BlockingCollection<Action> queue = new BlockingCollection<Action>();
        Thread thread;

        /// <summary>An exception escaping posted work, such as a fault in an async void handler.</summary>
        public event Action<Exception> Error;

        /// <summary>Runs after each piece of posted work.</summary>
        public event Action Idle;

        public bool IsLoopThread => Thread.CurrentThread == thread;

        public override void Post(SendOrPostCallback d, object state)
        {
            try
            {
                queue.Add(() => d(state));
            }
            catch (InvalidOperationException)
            {
                // The loop has stopped: the program is ending, and work posted now has nowhere to run.
            }
        }

        public override void Send(SendOrPostCallback d, object state) => Invoke(() => { d(state); return true; });

        /// <summary>Runs on the calling thread until Stop.</summary>
        public void Run()
        {
            thread = Thread.CurrentThread;
            SetSynchronizationContext(this);
            foreach (var work in queue.GetConsumingEnumerable())
            {
                try
                {
                    work();
                }
                catch (Exception e)
                {
                    Error?.Invoke(e);
                }
                Idle?.Invoke();
            }
            SetSynchronizationContext(null);
        }

        /// <summary>Runs on a thread of its own.</summary>
        public void Start() => new Thread(Run) { IsBackground = true }.Start();

        public void Stop() => queue.CompleteAdding();

        /// <summary>Runs f on the loop and waits for its result.</summary>
        public T Invoke<T>(Func<T> f)
        {
            if (IsLoopThread)
                return f();
            var done = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
            queue.Add(() =>
            {
                try { done.SetResult(f()); }
                catch (Exception e) { done.SetException(e); }
            });
            return done.Task.GetAwaiter().GetResult();
        }

        public void Invoke(Action a) => Invoke(() => { a(); return true; });
    }
}
