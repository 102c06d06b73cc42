// Stand-in for the MAUI platform's main (UI) thread dispatcher: a queue run on the host's main thread, set
// through DispatcherProvider before the app is built so MainThread and Dispatcher reach it.
using System.Collections.Concurrent;
using Microsoft.Maui.Dispatching;

namespace MauiHost;

public sealed class MainThreadDispatcher : IDispatcher, IDispatcherProvider
{
    private readonly BlockingCollection<Action> _queue = new();
    private readonly Thread _thread = Thread.CurrentThread;

    public bool IsDispatchRequired => Thread.CurrentThread != _thread;

    /// <summary>Only the main thread has a dispatcher, as on the platforms.</summary>
    public IDispatcher GetForCurrentThread() => IsDispatchRequired ? null : this;

    public bool Dispatch(Action action)
    {
        _queue.Add(action);
        return true;
    }

    public bool DispatchDelayed(TimeSpan delay, Action action)
    {
        Task.Delay(delay).ContinueWith(_ => Dispatch(action));
        return true;
    }

    public IDispatcherTimer CreateTimer() => new Timer(this);

    /// <summary>Runs the queued work on the calling (main) thread until stopped.</summary>
    public void Run(CancellationToken stop)
    {
        try
        {
            foreach (var action in _queue.GetConsumingEnumerable(stop))
            {
                action();
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    private sealed class Timer(MainThreadDispatcher dispatcher) : IDispatcherTimer
    {
        private System.Threading.Timer _timer;

        public TimeSpan Interval { get; set; }
        public bool IsRepeating { get; set; } = true;
        public bool IsRunning => _timer != null;
        public event EventHandler Tick;

        public void Start()
        {
            Stop();
            _timer = new System.Threading.Timer(_ => dispatcher.Dispatch(OnTick), null, Interval, IsRepeating ? Interval : Timeout.InfiniteTimeSpan);
        }

        public void Stop()
        {
            _timer?.Dispose();
            _timer = null;
        }

        private void OnTick()
        {
            if (!IsRepeating)
            {
                Stop();
            }
            Tick?.Invoke(this, EventArgs.Empty);
        }
    }
}
