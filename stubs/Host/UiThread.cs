using System.Collections.Concurrent;
using System.Diagnostics;

namespace HostStandIn
{
    /// <summary>
    /// The one UI thread: a message loop that is the app's dispatcher, its dispatcher provider and the
    /// thread's SynchronizationContext, so awaits in UI code resume on it. It counts running async void
    /// methods and HTTP requests, so a driver can wait until the app is idle.
    /// </summary>
    public sealed class UiThread : SynchronizationContext, IDispatcher, IDispatcherProvider
    {
        readonly BlockingCollection<Action> queue = new();
        readonly Thread thread;
        int pending, asyncOps;
        // Open HTTP requests by identity: the listener hears every host's requests in this process.
        readonly ConcurrentDictionary<object, bool> http = new();
        long lastWork = Environment.TickCount64;

        /// <summary>Exceptions that escaped UI work (on a device they would crash the app).</summary>
        public List<Exception> Errors { get; } = new();

        public UiThread()
        {
            DiagnosticListener.AllListeners.Subscribe(new Observer<DiagnosticListener>(l =>
            {
                if (l.Name == "HttpHandlerDiagnosticListener")
                    l.Subscribe(new Observer<KeyValuePair<string, object>>(e =>
                    {
                        object request = e.Value?.GetType().GetProperty("Request")?.GetValue(e.Value);
                        if (request == null) return;
                        if (e.Key.EndsWith("HttpRequestOut.Start")) http[request] = true;
                        else if (e.Key.EndsWith("HttpRequestOut.Stop") && http.TryRemove(request, out _)) Touch();
                    }));
            }));
            thread = new Thread(Loop) { IsBackground = true, Name = "UI" };
            thread.Start();
        }

        public bool IsUiThread => Thread.CurrentThread == thread;

        public int AsyncOperations => asyncOps;

        void Touch() => Interlocked.Exchange(ref lastWork, Environment.TickCount64);

        void Loop()
        {
            SetSynchronizationContext(this);
            foreach (var action in queue.GetConsumingEnumerable())
            {
                try { action(); }
                catch (Exception e) { lock (Errors) Errors.Add(e); Console.Error.WriteLine("UI error: " + e); }
                finally { Touch(); Interlocked.Decrement(ref pending); }
            }
        }

        void Enqueue(Action action)
        {
            Interlocked.Increment(ref pending);
            Touch();
            queue.Add(action);
        }

        /// <summary>Runs f on the UI thread and returns its result (exceptions are rethrown to the caller).</summary>
        public T Invoke<T>(Func<T> f)
        {
            if (IsUiThread) return f();
            var done = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
            Enqueue(() => { try { done.SetResult(f()); } catch (Exception e) { done.SetException(e); } });
            return done.Task.GetAwaiter().GetResult();
        }

        public void Invoke(Action a) => Invoke(() => { a(); return 0; });

        /// <summary>
        /// Waits until no UI work is queued, no HTTP request is open and the queue has been quiet for quietMs,
        /// while no async void method runs, a dialog waits for an answer (dialogPending), or the queue has
        /// been quiet for settleMs (an async method waiting for the user, e.g. on a popup page).
        /// </summary>
        public bool WaitIdle(Func<bool> dialogPending, int timeoutMs = 60000, int settleMs = 1000, int quietMs = 50)
        {
            var end = Environment.TickCount64 + timeoutMs;
            while (Environment.TickCount64 < end)
            {
                var quiet = Environment.TickCount64 - Interlocked.Read(ref lastWork);
                if (pending == 0 && http.IsEmpty && quiet >= quietMs && (asyncOps == 0 || quiet >= settleMs || dialogPending()))
                    return true;
                Thread.Sleep(10);
            }
            return false;
        }

        public override void Post(SendOrPostCallback d, object state) => Enqueue(() => d(state));

        public override void Send(SendOrPostCallback d, object state) => Invoke(() => d(state));

        public override void OperationStarted() => Interlocked.Increment(ref asyncOps);

        public override void OperationCompleted() { Interlocked.Decrement(ref asyncOps); Touch(); }

        public override SynchronizationContext CreateCopy() => this;

        public bool IsDispatchRequired => !IsUiThread;

        public bool Dispatch(Action action) { Enqueue(action); return true; }

        public bool DispatchDelayed(TimeSpan delay, Action action)
        {
            Task.Delay(delay).ContinueWith(_ => Enqueue(action));
            return true;
        }

        public IDispatcherTimer CreateTimer() => new UiTimer(this);

        public IDispatcher GetForCurrentThread() => this;

        sealed class Observer<T>(Action<T> next) : IObserver<T>
        {
            public void OnNext(T value) => next(value);
            public void OnError(Exception error) { }
            public void OnCompleted() { }
        }

        /// <summary>A dispatcher timer whose ticks run on the UI thread.</summary>
        sealed class UiTimer(UiThread ui) : IDispatcherTimer
        {
            Timer timer;
            public TimeSpan Interval { get; set; }
            public bool IsRepeating { get; set; } = true;
            public bool IsRunning => timer != null;
            public event EventHandler Tick;

            public void Start()
            {
                Stop();
                timer = new Timer(_ => ui.Dispatch(() =>
                {
                    if (timer == null) return;
                    if (!IsRepeating) Stop();
                    Tick?.Invoke(this, EventArgs.Empty);
                }), null, Interval, IsRepeating ? Interval : Timeout.InfiniteTimeSpan);
            }

            public void Stop()
            {
                timer?.Dispose();
                timer = null;
            }
        }
    }
}
