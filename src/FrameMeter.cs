/*
 * Measures per-frame times for a set number of seconds by registering itself as a Done-stage
 * renderer. When time is up it unregisters itself and reports FPS, median, the 99th and 99.9th
 * percentiles and the worst frame to chat and the log.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Client;
using Vintagestory.API.Common;

namespace CyriDex;

// Замер времени кадра: FPS в оверлее показывает лишь среднее, а хитчи — это отдельные
// худшие кадры, поэтому выводятся медиана и перцентили (1% и 0.1% худших).
// Рендерер стоит на стадии Done и пишет dt каждого кадра.
internal class FrameMeter : IRenderer
{
    private readonly ICoreClientAPI capi;
    private readonly long until;
    private readonly List<float> ms = new(8192);
    /// <summary>
    /// Static, so a second Begin while a measurement runs is ignored.
    /// </summary>
    public static volatile bool Running;
    public static string? Last;

    private FrameMeter(ICoreClientAPI capi, int sec)
    {
        this.capi = capi;
        until = capi.ElapsedMilliseconds + sec * 1000L;
    }

    public static void Begin(ICoreClientAPI capi, int sec)
    {
        if (Running) return; // замер идёт — не удваивать
        Running = true; // метка «меряю» выставлена синхронно, а не в Render() первого кадра
        capi.Event.RegisterRenderer(new FrameMeter(capi, sec), EnumRenderStage.Done, "cyridex-frames");
    }

    public void OnRenderFrame(float dt, EnumRenderStage stage)
    {
        ms.Add(dt * 1000f);
        if (capi.ElapsedMilliseconds < until) return;
        capi.Event.UnregisterRenderer(this, EnumRenderStage.Done);
        Running = false;
        // With fewer than 10 frames nothing is reported and Last keeps its old value.
        if (ms.Count < 10) return;
        ms.RemoveAt(0); // часто первый кадр включает разовую загрузку/прогрев

        var s = ms.OrderBy(v => v).ToList();
        // Nearest rank on the sorted list: with 1000 frames P(0.99) reads s[990]; Min guards
        // against q times Count reaching Count.
        float P(double q) => s[Math.Min(s.Count - 1, (int)(q * s.Count))];
        var avg = s.Average();
        // FPS comes from the mean frame time: an average of 16.0 ms gives 62.5 FPS.
        var line = $"Кадров {s.Count}: {1000d / avg:0.0} FPS, медиана {P(0.5):0.00} мс, 1% худших ≥ {P(0.99):0.00} мс, 0.1% ≥ {P(0.999):0.00} мс, худший {s[^1]:0.0} мс";
        Last = line;
        capi.ShowChatMessage(line); // ответ в чат — видно, куда пошла команда
        capi.Logger.Notification("[cyridex] cyridex frames: " + line);
    }

    public double RenderOrder => 1.0;
    public int RenderRange => 0;
    public void Dispose() { }
}
