/*
 * Times every frame for sec seconds and blames each frame longer than LimitMs on what changed
 * during it. Snap records GC counts, allocated bytes and two external counters after every frame,
 * and the next long frame is compared against that snapshot. Each long frame is logged, causes are
 * tallied, and Finish unregisters the renderer and posts a summary.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using Vintagestory.API.Client;

namespace CyriDex;

// Ловит кадры дольше LimitMs и пишет вероятную причину: сборщик мусора, выделения, заливка чанков,
// перетесселяция одежды.
public class HitchMeter : IRenderer {
    public static volatile bool Running;
    const double LimitMs = 50.0;

    readonly ICoreClientAPI capi;
    readonly long until;
    long lastTs;
    int g0, g1, g2;
    long alloc;
    long chunks;
    long tess;
    int frames;
    int hitches;
    double worst;
    readonly List<string> lines = new List<string>();
    readonly Dictionary<string, int> causes = new Dictionary<string, int>();

    public double RenderOrder => 0.0;
    public int RenderRange => 0;

    HitchMeter(ICoreClientAPI capi, int sec) {
        this.capi = capi;
        // until is an absolute deadline in game-clock milliseconds, checked at the end of each
        // frame.
        until = capi.ElapsedMilliseconds + sec * 1000L;
        Snap();
    }

    public static string Begin(ICoreClientAPI capi, int sec) {
        if (Running) return "Замер фризов уже идёт";
        Running = true;
        capi.Event.RegisterRenderer(new HitchMeter(capi, sec), EnumRenderStage.Before, "cyridex-hitch");
        return $"Ловлю фризы {sec} с (кадр дольше {LimitMs:0} мс — в client-main.log)";
    }

    void Snap() {
        g0 = GC.CollectionCount(0);
        g1 = GC.CollectionCount(1);
        g2 = GC.CollectionCount(2);
        alloc = GC.GetTotalAllocatedBytes(false);
        chunks = LHUploadPerfSystem.ChunksUploaded;
        tess = LHGearPerfSystem.TessCount;
    }

    public void OnRenderFrame(float dt, EnumRenderStage stage) {
        long now = Stopwatch.GetTimestamp();
        // The first frame only sets the baseline, so frames counts intervals, not calls.
        if (lastTs != 0) {
            double ms = (now - lastTs) * 1000.0 / Stopwatch.Frequency;
            frames++;
            if (ms > LimitMs) {
                hitches++;
                worst = Math.Max(worst, ms);
                var why = new List<string>();
                int d0 = GC.CollectionCount(0) - g0;
                int d1 = GC.CollectionCount(1) - g1;
                // Only the highest collected generation is named, because a higher-generation
                // collection also counts in the lower counters.
                if (GC.CollectionCount(2) - g2 > 0) why.Add("GC gen2");
                else if (d1 > 0) why.Add("GC gen1");
                else if (d0 > 0) why.Add("GC gen0");
                double mb = (GC.GetTotalAllocatedBytes(false) - alloc) / 1048576.0;
                // Allocation is blamed only at 4 MB or more in one frame.
                if (mb >= 4.0) why.Add($"выделено {mb:0} МБ");
                long ch = LHUploadPerfSystem.ChunksUploaded - chunks;
                if (ch > 0) why.Add($"залито чанков {ch}");
                long retessed = LHGearPerfSystem.TessCount - tess;
                if (retessed > 0) why.Add($"перетесселяция одежды {retessed}");
                if (why.Count == 0) why.Add("причина не видна (движок/другой мод)");
                foreach (string w in why) {
                    // The tally key is the first word, plus the second for GC causes, so "GC gen2"
                    // stays whole while allocation lines with different sizes count together.
                    string key = w.Split(' ')[0] + (w.StartsWith("GC") ? " " + w.Split(' ')[1] : "");
                    causes[key] = causes.GetValueOrDefault(key) + 1;
                }
                string line = $"кадр {ms:0} мс: {string.Join(", ", why)}";
                if (lines.Count < 400) lines.Add(line);
                capi.Logger.Notification("[cyridex hitch] {0}", line);
            }
        }
        Snap();
        // The timestamp is taken after Snap and the checks, so the meter's own work is left out of
        // the next interval.
        lastTs = Stopwatch.GetTimestamp();
        if (capi.ElapsedMilliseconds >= until) Finish();
    }

    void Finish() {
        capi.Event.UnregisterRenderer(this, EnumRenderStage.Before);
        Running = false;
        var sb = new StringBuilder($"Фризы: {hitches} из {frames} кадров дольше {LimitMs:0} мс, худший {worst:0} мс.");
        if (causes.Count > 0) {
            // Lists the five most frequent causes, by count.
            sb.Append(" Чаще всего: " + string.Join(", ", causes.OrderByDescending(k => k.Value).Take(5).Select(k => $"{k.Key} ×{k.Value}")) + ". Кадры — в client-main.log.");
        }
        capi.ShowChatMessage(sb.ToString());
        capi.Logger.Notification("[cyridex hitch] {0}", sb.ToString());
    }

    public void Dispose() { }
}
