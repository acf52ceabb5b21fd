/*
 * Takes a one-shot garbage-collector measurement. Begin snapshots collection counts, allocated
 * bytes, total pause time and a timestamp, then schedules a callback after sec seconds that
 * reports the differences in chat and in the log. Running blocks a second measurement until that
 * callback ends, and Last keeps the latest report.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Runtime;
using System.Text;
using Vintagestory.API.Client;

namespace CyriDex;

public class GcMeter {
    public static volatile bool Running;
    public static string Last;

    public static string Begin(ICoreClientAPI capi, int sec) {
        if (Running) return "Замер сборщика уже идёт";
        Running = true;
        int g0 = GC.CollectionCount(0);
        int g1 = GC.CollectionCount(1);
        int g2 = GC.CollectionCount(2);
        long alloc = GC.GetTotalAllocatedBytes(false);
        TimeSpan pause = GC.GetTotalPauseDuration();
        long t0 = Stopwatch.GetTimestamp();
        // The lambda captures the starting snapshot, so each measurement compares against its own
        // baseline.
        capi.Event.RegisterCallback(_ => {
            try {
                double secs = (double)(Stopwatch.GetTimestamp() - t0) / Stopwatch.Frequency;
                GCMemoryInfo info = GC.GetGCMemoryInfo(GCKind.Any);
                double mb = (GC.GetTotalAllocatedBytes(false) - alloc) / 1048576.0;
                double pauseMs = (GC.GetTotalPauseDuration() - pause).TotalMilliseconds;
                var sb = new StringBuilder();
                sb.AppendLine($"Сборщик мусора за {secs:0} с: gen0 {GC.CollectionCount(0) - g0}, gen1 {GC.CollectionCount(1) - g1}, gen2 {GC.CollectionCount(2) - g2}");
                // Dividing by 10 turns milliseconds per second into a percentage: 150 ms over 30 s
                // gives 0.50%.
                sb.AppendLine($"Выделено {mb:0} МБ ({mb / secs:0.0} МБ/с); паузы всего {pauseMs:0} мс ({pauseMs / secs / 10.0:0.00}% времени)");
                ReadOnlySpan<TimeSpan> pauses = info.PauseDurations;
                if (pauses.Length > 0) {
                    // Only the non-zero pause entries of the last collection are listed.
                    sb.AppendLine($"Последняя сборка: gen{info.Generation}, пауза {string.Join(" + ", pauses.ToArray().Where(x => x > TimeSpan.Zero).Select(x => x.TotalMilliseconds.ToString("0.0")))} мс");
                }
                string background = AppContext.TryGetSwitch("System.GC.Concurrent", out bool concurrent)
                    ? (concurrent ? "вкл" : "выкл")
                    : "по умолчанию (вкл)";
                sb.AppendLine($"Куча {info.HeapSizeBytes / 1048576L} МБ (gen0 {Gen(info, 0)}, gen1 {Gen(info, 1)}, gen2 {Gen(info, 2)}, LOH {Gen(info, 3)}, закреплённые {Gen(info, 4)} МБ), пережило последнюю сборку {info.PromotedBytes / 1048576L} МБ; режим {GCSettings.LatencyMode}, {(GCSettings.IsServerGC ? "серверный" : "рабочая станция")}, фоновый {background}");
                // The threshold is 5 ms of pause per second, which is 0.5% of the time.
                sb.Append(pauseMs / secs > 5.0
                    ? "Паузы заметны: фризы могут быть от сборщика (смотрите .cyridex hitch)."
                    : "Паузы сборщика малы — фризы, скорее всего, не от него.");
                Last = sb.ToString();
                capi.ShowChatMessage(Last);
                capi.Logger.Notification("[cyridex gc] {0}", Last.Replace("\n", " | "));
            } finally {
                // Running is cleared even if building the report throws, so a new measurement can
                // always start.
                Running = false;
            }
        }, sec * 1000);
        return $"Считаю сборщик мусора {sec} с — играйте как обычно";
    }

    // Heap size of one generation in MB after the last collection: 0–2 the generations, 3 the LOH,
    // 4 the pinned heap.
    static long Gen(GCMemoryInfo info, int index) =>
        info.GenerationInfo[index].SizeAfterBytes / 1048576L;
}
