/*
 * Measures the current process's CPU share, memory and thread count on each call to Sample. CPU is
 * the processor time used since the previous call, divided by elapsed wall time and core count.
 */
using System.Diagnostics;

namespace DesktopStream.Services;

public sealed class ProcessResourceSampler : IDisposable
{
    private readonly Process _process = Process.GetCurrentProcess();
    private TimeSpan _lastCpu;
    private long _lastTimestamp;
    private bool _primed;

    public Snapshot Sample()
    {
        // Refresh discards cached process values so memory and thread counts are current.
        _process.Refresh();

        var now = Stopwatch.GetTimestamp();
        var cpuNow = _process.TotalProcessorTime;
        double cpuPercent = 0;
        // The first call has no earlier reading, so it reports 0% CPU and only records the
        // baseline.
        if (_primed)
        {
            var elapsedSeconds = (now - _lastTimestamp) / (double)Stopwatch.Frequency;
            var cpuDelta = (cpuNow - _lastCpu).TotalSeconds;
            if (elapsedSeconds > 0)
                cpuPercent = cpuDelta / (elapsedSeconds * Math.Max(1, Environment.ProcessorCount)) * 100;
        }

        _lastTimestamp = now;
        _lastCpu = cpuNow;
        _primed = true;

        return new Snapshot(
            Math.Clamp(cpuPercent, 0, 100),
            _process.WorkingSet64,
            _process.PrivateMemorySize64,
            _process.Threads.Count);
    }

    public void Dispose() => _process.Dispose();

    public readonly record struct Snapshot(
        double CpuPercent,
        long WorkingSetBytes,
        long PrivateBytes,
        int ThreadCount);
}
