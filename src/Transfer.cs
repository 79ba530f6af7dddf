using System;
using System.Diagnostics;
using System.Threading;
using System.Windows.Threading;
using ConvoyLauncher.Core;

namespace ConvoyLauncher;

/// <summary>
/// Drives one combined progress bar from bytes already transferred, plus a
/// human status line. Callers just call Set(); the UI refreshes on a timer
/// so a fast transfer doesn't flood the dispatcher.
/// </summary>
sealed class TransferMeter : System.IDisposable
{
    private readonly long _total;
    private readonly MainWindow _w;
    private readonly System.Func<string>? _extra;
    private readonly DispatcherTimer _timer;
    private readonly Stopwatch _sw = Stopwatch.StartNew();
    private long _done;

    public TransferMeter(long total, MainWindow w, System.Func<string>? extra = null)
    {
        // Clamped to at least 1 so the fraction and the remaining-time math in Update never divide
        // by zero; a total of 0 shows as 1 byte.
        _total = System.Math.Max(1, total);
        _w = w;
        _extra = extra;
        _timer = new DispatcherTimer(System.TimeSpan.FromMilliseconds(250), DispatcherPriority.Background,
            (_, _) => Update(), w.Dispatcher);
        _timer.Start();
    }

    /// <summary>Called from any thread with the bytes transferred so far.</summary>
    public void Set(long done) => Interlocked.Exchange(ref _done, done);

    private void Update()
    {
        long done = Interlocked.Read(ref _done);
        // Elapsed time is floored at half a second so the first ticks don't show a huge speed: 10
        // MB after 0.1 s reads as 20 MB/s, not 100 MB/s.
        double secs = System.Math.Max(0.5, _sw.Elapsed.TotalSeconds);
        double speed = done / secs;
        // The remaining time stays at zero until at least one byte per second has been measured.
        System.TimeSpan eta = speed > 1
            ? System.TimeSpan.FromSeconds((_total - done) / speed)
            : System.TimeSpan.Zero;

        string? extra = _extra?.Invoke();
        _w.ShowTransfer(done / (double)_total,
            $"{MainWindow.FormatSize(done)} / {MainWindow.FormatSize(_total)} · {MainWindow.FormatSize((long)speed)}/s · noch {eta:mm\\:ss}");
        _w.Status("Lade herunter" + (extra == null ? "" : $" ({extra})") + " …");
    }

    public void Dispose()
    {
        _timer.Stop();
        // A final refresh after the timer stops, so the bar shows the last value passed to Set.
        Update();
    }
}

/// <summary>An IProgress that calls its handler synchronously on the reporting
/// thread, unlike Progress&lt;T&gt;.</summary>
sealed class SyncProgress<T>(System.Action<T> report) : System.IProgress<T>
{
    public void Report(T value) => report(value);
}
