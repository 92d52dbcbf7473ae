using System.Collections.Concurrent;
using VideoPhonePeer.Services;

namespace VideoPhonePeer.Tests;

/// <summary>
/// One peer's main thread, as the desktop's Dispatcher is: one thread working through a queue,
/// with a synchronisation context so that awaits inside the core come back to it, and timers
/// that tick on it.
/// </summary>
sealed class TestMainThread : IMainThread, IDisposable
{
    readonly BlockingCollection<Action> _queue = new();
    readonly Thread _thread;

    public TestMainThread()
    {
        _thread = new Thread(() =>
        {
            // Set on the thread itself, so awaits inside the core resume on this thread.
            SynchronizationContext.SetSynchronizationContext(new Context(this));
            // An action that throws is logged and the loop goes on, so one failure does not stop
            // the thread.
            foreach (var action in _queue.GetConsumingEnumerable())
                try { action(); } catch (Exception ex) { Console.WriteLine("Main thread: " + ex); }
        }) { IsBackground = true };
        _thread.Start();
    }

    public bool CheckAccess() => Thread.CurrentThread == _thread;

    public void Post(Action action)
    {
        if (!_queue.IsAddingCompleted) _queue.Add(action);
    }

    public void Invoke(Action action) => Invoke(() => { action(); return 0; });

    /// <summary>
    /// On the main thread the work runs inline. Blocking there would wait on the thread's own queue
    /// forever.
    /// </summary>
    public T Invoke<T>(Func<T> func) => CheckAccess() ? func() : InvokeAsync(func).GetAwaiter().GetResult();

    public Task InvokeAsync(Action action) => InvokeAsync(() => { action(); return 0; });

    public Task<T> InvokeAsync<T>(Func<T> func)
    {
        // Continuations run off the main thread, not inline inside the queued action.
        var done = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        Post(() =>
        {
            try { done.SetResult(func()); }
            catch (Exception ex) { done.SetException(ex); }
        });
        return done.Task;
    }

    /// <summary>Runs async work on this thread, as a click handler does, and waits for all of it.</summary>
    public Task RunAsync(Func<Task> work) => InvokeAsync(work).Unwrap();

    public IMainTimer CreateTimer(TimeSpan interval, Action tick) => new Timer(this, interval, tick);

    /// <summary>
    /// Work already queued still runs, then the loop ends. Later posts are dropped.
    /// </summary>
    public void Dispose() => _queue.CompleteAdding();

    sealed class Context(TestMainThread main) : SynchronizationContext
    {
        public override void Post(SendOrPostCallback d, object? state) => main.Post(() => d(state));
        public override void Send(SendOrPostCallback d, object? state) => main.Invoke(() => d(state));
    }

    sealed class Timer : IMainTimer
    {
        readonly System.Threading.Timer _timer;
        TimeSpan _interval;

        public Timer(TestMainThread main, TimeSpan interval, Action tick)
        {
            _interval = interval;
            // Ticks are posted to the main thread. IsEnabled is checked there again, so a tick
            // queued before Stop does not run.
            _timer = new System.Threading.Timer(_ => main.Post(() => { if (IsEnabled) tick(); }));
        }

        /// <summary>
        /// A new interval takes effect at once if the timer is running.
        /// </summary>
        public TimeSpan Interval { get => _interval; set { _interval = value; if (IsEnabled) Start(); } }
        public bool IsEnabled { get; private set; }
        /// <summary>
        /// The first tick comes one interval after Start, then one every interval.
        /// </summary>
        public void Start() { IsEnabled = true; _timer.Change(_interval, _interval); }
        public void Stop() { IsEnabled = false; _timer.Change(Timeout.Infinite, Timeout.Infinite); }
    }
}
