/*
 * Implements the core's main-thread contract on a WPF Dispatcher. Post queues work without
 * waiting, Invoke blocks the caller until the work has run, and InvokeAsync returns a task that
 * completes once it has. Timers are DispatcherTimers bound to that same dispatcher, so their tick
 * callbacks run on its thread.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Threading;

namespace VideoPhonePeer.Services;

// The host's main thread: everything that must run on the UI thread
// goes through a WPF Dispatcher. Timers tick on that same Dispatcher.
public sealed class WpfMainThread(Dispatcher dispatcher) : IMainThread
{
    public bool CheckAccess() => dispatcher.CheckAccess();
    public void Post(Action action) => dispatcher.BeginInvoke(action);
    public void Invoke(Action action) => dispatcher.Invoke(action);
    public T Invoke<T>(Func<T> func) => dispatcher.Invoke(func);
    public Task InvokeAsync(Action action) => dispatcher.InvokeAsync(action).Task;
    public Task<T> InvokeAsync<T>(Func<T> func) => dispatcher.InvokeAsync(func).Task;

    public IMainTimer CreateTimer(TimeSpan interval, Action tick) => new Timer(dispatcher, interval, tick);

    private sealed class Timer : IMainTimer
    {
        private readonly DispatcherTimer timer;

        public Timer(Dispatcher dispatcher, TimeSpan interval, Action tick)
        {
            // Background priority lets ticks yield to input and rendering work queued ahead of
            // them on the dispatcher. The timer stays stopped until Start, and Interval can be
            // changed later through the wrapper.
            timer = new DispatcherTimer(DispatcherPriority.Background, dispatcher) { Interval = interval };
            timer.Tick += (_, _) => tick();
        }

        public TimeSpan Interval { get => timer.Interval; set => timer.Interval = value; }
        public bool IsEnabled => timer.IsEnabled;
        public void Start() => timer.Start();
        public void Stop() => timer.Stop();
    }
}
