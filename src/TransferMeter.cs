/*
 * Shows download progress on the main window. A worker calls Set with the byte count from any
 * thread, and a DispatcherTimer on the window's dispatcher reads that count every 250 ms. On each
 * tick it pushes the fraction done, the sizes, the rate, the time left and a status line. Dispose
 * stops the timer and draws one last update. SyncProgress hands each Report straight to its
 * delegate on the calling thread.
 */
using System.Diagnostics;
using System.Windows.Threading;

namespace ConvoyLauncher;

/// <summary>Fortschritt beim Laden: ein Balken, alle Kennzahlen (MB, MB/s, verbleibend),
/// per Zeitschalter fortgeschrieben.</summary>
internal sealed class TransferMeter : IDisposable
{
    private readonly long _total;
    private readonly MainWindow _w;
    private readonly Func<string?>? _extra;
    private readonly Stopwatch _sw = Stopwatch.StartNew();
    private long _done;
    private readonly DispatcherTimer _timer;

    public TransferMeter(long total, MainWindow w, Func<string?>? extra = null)
    {
        // Clamped to at least 1 so the fraction never divides by zero; a total of 0 makes the
        // fraction equal the byte count itself.
        _total = Math.Max(1, total);
        _w = w;
        _extra = extra;
        _timer = new DispatcherTimer(TimeSpan.FromMilliseconds(250), DispatcherPriority.Background,
            (_, _) => Update(), w.Dispatcher);
        _timer.Start();
    }

    /// <summary>
    /// Interlocked keeps the 64-bit write from the worker atomic against the read on the UI thread.
    /// </summary>
    public void Set(long done) => Interlocked.Exchange(ref _done, done);

    private void Update()
    {
        long done = Interlocked.Read(ref _done);
        // The 0.5 s floor damps the first ticks: 2 MB after 0.1 s counts as 4 MB/s rather than 20
        // MB/s.
        double seconds = Math.Max(0.5, _sw.Elapsed.TotalSeconds);
        double rate = done / seconds;
        // 60 MB left at 2 MB/s gives 30 s, shown as 00:30; at 1 byte/s or less the time left stays
        // zero.
        var remaining = rate > 1 ? TimeSpan.FromSeconds((_total - done) / rate) : TimeSpan.Zero;
        string? extra = _extra?.Invoke();
        _w.ShowTransfer(done / (double)_total,
            $"{MainWindow.FormatSize(done)} / {MainWindow.FormatSize(_total)} · {MainWindow.FormatSize((long)rate)}/s · noch {remaining:mm\\:ss}");
        _w.Status("Lade herunter" + (extra == null ? "" : " (" + extra + ")") + " …");
    }

    public void Dispose()
    {
        _timer.Stop();
        // Update runs after the stop so the last value set is shown.
        Update();
    }
}

/// <summary>IProgress, der synchron meldet – die genutzten Meldungen sind billiger UI-Umbau.</summary>
internal sealed class SyncProgress<T>(Action<T> report) : IProgress<T>
{
    public void Report(T value) => report(value);
}
