/*
 * Measures the add-on's own timers. W wraps a tick handler under a name; while a window opened by
 * Start is running, each call adds its time and count under that name. Report lists the names by
 * total time with their load in milliseconds per second of the window, the share of that time, the
 * call count and the slowest call.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Threading;
using Vintagestory.API.Common;

namespace LHCore;

public static class LHTicks
{
    public static ILogger Log { get; set; }

    static volatile bool on;
    // True between Start and Stop; read by patches on any thread.
    public static bool On => on;

    static long startTs, stopTs;
    static readonly ConcurrentDictionary<string, Stat> stats = new();

    sealed class Stat { public long Ticks, Calls, Max; }

    public static void Start()
    {
        stats.Clear();
        startTs = Stopwatch.GetTimestamp();
        stopTs = 0;
        on = true;
    }

    public static void Stop()
    {
        if (!on) return;
        on = false;
        stopTs = Stopwatch.GetTimestamp();
        Log?.Notification("[cyridex] замер таймеров окончен: {0}", Report(20).Replace("\n", " | "));
    }

    // The handler always runs; it is timed only while a window is open.
    public static Action<float> W(string name, Action<float> handler) => dt =>
    {
        if (!on) { handler(dt); return; }
        long t0 = Stopwatch.GetTimestamp();
        try { handler(dt); }
        finally
        {
            long el = Stopwatch.GetTimestamp() - t0;
            var s = stats.GetOrAdd(name, _ => new Stat());
            Interlocked.Add(ref s.Ticks, el);
            Interlocked.Increment(ref s.Calls);
            long m;
            while (el > (m = Interlocked.Read(ref s.Max)) && Interlocked.CompareExchange(ref s.Max, el, m) != m) { }
        }
    };

    public static string Report(int top)
    {
        if (startTs == 0) return "Замер не запускался: start";
        double win = (double)((on || stopTs == 0 ? Stopwatch.GetTimestamp() : stopTs) - startTs) / Stopwatch.Frequency;
        double Ms(long ticks) => ticks * 1000.0 / Stopwatch.Frequency;
        var sb = new StringBuilder();
        sb.Append($"Таймеры мода за {win:0.0} с{(on ? " (идёт)" : "")}:");
        var rows = stats.OrderByDescending(kv => kv.Value.Ticks).Take(Math.Max(1, top)).ToList();
        if (rows.Count == 0) sb.Append(" вызовов не было");
        foreach (var (name, s) in rows)
            sb.Append($"\n{name}: {Ms(s.Ticks) / Math.Max(win, 1e-3):0.000} мс/с ({Ms(s.Ticks) / 10.0 / Math.Max(win, 1e-3):0.000}%), вызовов {s.Calls}, среднее {Ms(s.Ticks) / Math.Max(1, s.Calls):0.000} мс, макс {Ms(s.Max):0.000} мс");
        return sb.ToString();
    }
}
