// Part of the host (the platform layer's UI thread): one thread runs the app's UI work, in order. Work
// posted from elsewhere waits in a queue; timers post their ticks. The host pumps the queue after each
// user action until the app has settled.
using System.Collections.Concurrent;
using Microsoft.Maui.Dispatching;

namespace RenreRo.Host
{
    public sealed class BucleUi : SynchronizationContext
    {
        private readonly BlockingCollection<(SendOrPostCallback Trabajo, object? Estado, bool EsTimer)> _cola = new();
        private int _operaciones;

        public BucleUi() => Hilo = Thread.CurrentThread;

        public Thread Hilo { get; private set; }

        /// <summary>Errors the app did not catch (on a device they would close it).</summary>
        public List<Exception> Errores { get; } = new();

        public bool EnHiloUi => Thread.CurrentThread == Hilo;

        /// <summary>Set when the app is closed: its timers stop.</summary>
        public bool Detenido { get; set; }

        public override void Post(SendOrPostCallback d, object? state) => _cola.Add((d, state, false));

        public void PostTimer(Action tick) => _cola.Add((_ => tick(), null, true));

        public override void Send(SendOrPostCallback d, object? state)
        {
            if (EnHiloUi) d(state);
            else
            {
                using var hecho = new ManualResetEventSlim();
                Post(_ => { try { d(state); } finally { hecho.Set(); } }, null);
                hecho.Wait();
            }
        }

        // Async void handlers announce themselves here; they count as work in progress.
        public override void OperationStarted() => Interlocked.Increment(ref _operaciones);

        public override void OperationCompleted() => Interlocked.Decrement(ref _operaciones);

        public override SynchronizationContext CreateCopy() => this;

        /// <summary>
        /// Runs queued work on this thread until the app has settled: nothing but timer ticks for a short
        /// while, and no handler still running unless it waits on the user.
        /// </summary>
        public void Bombear(Func<bool> esperaAlUsuario, int calmaMs = 100, int maximoMs = 30000)
        {
            Hilo = Thread.CurrentThread;
            SetSynchronizationContext(this);
            var total = System.Diagnostics.Stopwatch.StartNew();
            var calma = System.Diagnostics.Stopwatch.StartNew();
            while (total.ElapsedMilliseconds < maximoMs)
            {
                if (_cola.TryTake(out var item, 10))
                {
                    if (!item.EsTimer) calma.Restart();
                    try
                    {
                        item.Trabajo(item.Estado);
                    }
                    catch (Exception ex)
                    {
                        Errores.Add(ex);
                        Console.WriteLine("EXCEPCIÓN NO CONTROLADA: " + ex);
                    }
                }
                else if (calma.ElapsedMilliseconds >= calmaMs && (Volatile.Read(ref _operaciones) <= 0 || esperaAlUsuario()))
                    return;
            }
        }
    }

    /// <summary>MAUI's dispatcher on the host's UI thread, with timers that tick on it.</summary>
    public sealed class DespachadorUi : IDispatcher, IDispatcherProvider
    {
        private readonly BucleUi _bucle;

        public DespachadorUi(BucleUi bucle) => _bucle = bucle;

        public bool IsDispatchRequired => !_bucle.EnHiloUi;

        public bool Dispatch(Action action)
        {
            _bucle.Post(_ => action(), null);
            return true;
        }

        public bool DispatchDelayed(TimeSpan delay, Action action)
        {
            Task.Delay(delay).ContinueWith(_ => Dispatch(action));
            return true;
        }

        public IDispatcherTimer CreateTimer() => new TemporizadorUi(_bucle);

        public IDispatcher? GetForCurrentThread() => this;

        private sealed class TemporizadorUi : IDispatcherTimer
        {
            private readonly BucleUi _bucle;
            private Timer? _timer;

            public TemporizadorUi(BucleUi bucle) => _bucle = bucle;

            public TimeSpan Interval { get; set; }

            public bool IsRepeating { get; set; } = true;

            public bool IsRunning => _timer != null;

            public event EventHandler? Tick;

            public void Start()
            {
                Stop();
                _timer = new Timer(_ => Sonar(), null, Interval, IsRepeating ? Interval : Timeout.InfiniteTimeSpan);
            }

            /// <summary>Each tick runs on the UI thread; a closed app's timers stop.</summary>
            private void Sonar()
            {
                if (_bucle.Detenido)
                {
                    Stop();
                    return;
                }
                _bucle.PostTimer(() =>
                {
                    if (!IsRunning) return;
                    if (!IsRepeating) Stop();
                    Tick?.Invoke(this, EventArgs.Empty);
                });
            }

            public void Stop()
            {
                _timer?.Dispose();
                _timer = null;
            }
        }
    }
}
