/*
 * Speeds up and times the client's world-entry load by patching the game's startup classes with
 * Harmony. StartPre reads the on/off flags, may raise the thread-pool worker minimum, and installs
 * the patches once per process. The timing hooks fill the shared stopwatch fields in load order:
 * step 1, assets, ready, then level finalize, where WorldDone builds the report. The loadslice
 * transpilers swap the loader's 60 ms step constant for Budget and pass 61/65 through Slack. The
 * loadjson transpilers send type-packet JToken.Parse calls to a cache that lives only while step 1
 * runs on the same thread.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection.Emit;
using System.Threading;
using HarmonyLib;
using Newtonsoft.Json.Linq;
using Vintagestory.API.Common;

namespace CyriDex;

public class LHLoadPerfSystem : ModSystem
{
    /// <summary>
    /// Set by ReadFlags, but Budget, Slack and Parse read them on every call, so they also govern
    /// patches that are already installed.
    /// </summary>
    public static volatile bool Slice = true;
    public static volatile bool Json = true;
    public static volatile bool Pool = true;

    const string HarmonyId = "cyridex.loadperf";
    static Harmony harmony;
    static ILogger log;
    static readonly Stopwatch sw = new();
    public static string Last;
    /// <summary>
    /// All values are milliseconds from sw; tTypes is a duration, the others are elapsed time since
    /// StartPre.
    /// </summary>
    static long tTypes0, tTypes, tAssets, tReady, tWorld;
    static int waitFrames;
    static int slicePatched;
    static long jsonHit, jsonMiss;
    /// <summary>
    /// poolOldW of -1 means there is no saved minimum to restore.
    /// </summary>
    static int poolOldIo, poolOldW = -1;

    /// <summary>
    /// The single-string JToken.Parse overload that CountParse counts and JsonTranspiler redirects.
    /// </summary>
    static readonly System.Reflection.MethodInfo parse =
        AccessTools.Method(typeof(JToken), nameof(JToken.Parse), [typeof(string)]);

    public override bool ShouldLoad(EnumAppSide side) => PerfGate.Load(side) && side == EnumAppSide.Client;

    public override void StartPre(ICoreAPI api)
    {
        log = api.Logger;
        ReadFlags(api);
        sw.Restart();
        // Timings are reset on every StartPre, even when the patches from an earlier start are
        // kept.
        tWorld = tReady = tAssets = tTypes = tTypes0 = 0;
        waitFrames = 0;
        jsonHit = jsonMiss = 0;
        if (Pool)
        {
            ThreadPool.GetMinThreads(out int wMin, out int ioMin);
            // The old minimums are recorded only if the raise to 10 workers succeeded, and the IO
            // minimum is passed back unchanged.
            if (wMin < 10 && ThreadPool.SetMinThreads(10, ioMin)) (poolOldW, poolOldIo) = (wMin, ioMin);
        }
        // Harmony is static, so later starts skip Install and reuse the patches.
        if (harmony != null) return;
        harmony = new Harmony(HarmonyId);
        try { Install(); }
        catch (Exception e) { log.Warning("[cyridex] loadperf: {0}", e.Message); }
    }

    public override void Dispose()
    {
        RestorePool();
        harmony?.UnpatchAll(HarmonyId);
        harmony = null;
    }

    static void RestorePool()
    {
        // Restore runs at most once, at AssetsDone or at Dispose, whichever comes first.
        if (poolOldW < 0) return;
        try { ThreadPool.SetMinThreads(poolOldW, poolOldIo); } catch { }
        poolOldW = -1;
    }

    public static void Step1Pre() { tTypes0 = sw.ElapsedMilliseconds; inStep1 = true; }
    /// <summary>
    /// Dropping the thread's cache frees the parsed tokens as soon as step 1 ends.
    /// </summary>
    public static void Step1Post() { tTypes = sw.ElapsedMilliseconds - tTypes0; inStep1 = false; cache = null; }
    public static void WaitFrame() => waitFrames++;
    /// <summary>
    /// The raised pool minimum lasts only until all assets are loaded.
    /// </summary>
    public static void AssetsDone() { tAssets = sw.ElapsedMilliseconds; RestorePool(); }
    public static void ReadyDone() => tReady = sw.ElapsedMilliseconds;

    public static void WorldDone()
    {
        tWorld = sw.ElapsedMilliseconds;
        // Phases are differences of elapsed times, e.g. tAssets 12000, tReady 15000, tWorld 20000
        // gives entry 20.0 s, mods 3.0 s and world 5.0 s.
        Last = $"вход {tWorld/1000.0:0.0} с: ассеты и иконки {tAssets/1000.0:0.0} с " +
               $"(из них типы блоков/предметов {tTypes/1000.0:0.0} с, ожидание иконок блоков {waitFrames} кадр.), " +
               $"запуск модов и шейдеры {(tReady-tAssets)/1000.0:0.0} с, мир с сервера {(tWorld-tReady)/1000.0:0.0} с; " +
               $"JSON из кэша {jsonHit}/{jsonHit+jsonMiss}. Вкл: loadslice {(Slice && slicePatched > 0 ? "да" : "нет")}, loadjson {(Json ? "да" : "нет")}, loadpool {(Pool ? "да" : "нет")}";
        log?.Notification("[cyridex] " + Last);
    }

    // --- loadslice ----------------------------------------------------------

    static bool IsLdc(CodeInstruction ci, out int v)
    {
        v = 0;
        // Only the ldc.i4.s and ldc.i4 forms are recognised; both can carry 60, 61 and 65.
        if (ci.opcode == OpCodes.Ldc_I4_S && ci.operand is sbyte s) { v = s; return true; }
        if (ci.opcode == OpCodes.Ldc_I4 && ci.operand is int i) { v = i; return true; }
        return false;
    }

    static int CountLdc(System.Reflection.MethodInfo mi, int val)
    {
        var src = PatchProcessor.GetOriginalInstructions(mi);
        int n = 0;
        for (int k = 0; k + 1 < src.Count; k++)
            if (IsLdc(src[k], out int x) && x == val && src[k + 1].opcode == OpCodes.Conv_I8) n++;
        return n;
    }

    /// <summary>Бюджет шага загрузки в мс: 250 при loadslice, иначе исходные 60.</summary>
    public static int Budget() => Slice ? 250 : 60;

    /// <summary>Допуск шага загрузки: +190 мс при loadslice.</summary>
    public static int Slack(int v) => Slice ? v + 190 : v;

    public static IEnumerable<CodeInstruction> SliceTranspiler(IEnumerable<CodeInstruction> instructions)
    {
        var list = new List<CodeInstruction>(instructions);
        for (int k = 0; k + 1 < list.Count; k++)
        {
            // Only constants widened by conv.i8 are touched, so other uses of 60, 61 or 65 stay as
            // they are.
            if (!IsLdc(list[k], out int v) || list[k + 1].opcode != OpCodes.Conv_I8) continue;
            if (v == 60)
            {
                // Budget takes no argument and pushes an int, so conv.i8 still follows and the
                // stack shape is unchanged.
                var repl = new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(LHLoadPerfSystem), nameof(Budget)));
                // Labels and exception blocks move to the replacement so branches into this
                // instruction still land.
                repl.labels.AddRange(list[k].labels);
                repl.blocks.AddRange(list[k].blocks);
                list[k] = repl;
            }
            else if (v == 61 || v == 65)
            {
                // The constant stays on the stack as Slack's argument, e.g. 65 becomes 255 with
                // loadslice; k++ skips the inserted call.
                list.Insert(k + 1, new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(LHLoadPerfSystem), nameof(Slack))));
                k++;
            }
        }
        return list;
    }

    // --- loadjson -----------------------------------------------------------

    [ThreadStatic] static bool inStep1;
    [ThreadStatic] static Dictionary<string, JToken> cache;

    static int CountParse(System.Reflection.MethodInfo mi) =>
        PatchProcessor.GetOriginalInstructions(mi).Count(ci => ci.Calls(parse));

    public static IEnumerable<CodeInstruction> JsonTranspiler(IEnumerable<CodeInstruction> instructions)
    {
        var mine = AccessTools.Method(typeof(LHLoadPerfSystem), nameof(Parse));
        foreach (var ci in instructions)
        {
            if (ci.Calls(parse)) ci.operand = mine;
            yield return ci;
        }
    }

    public static JToken Parse(string s)
    {
        // Strings under 16 characters, calls outside step 1 and null input go straight to
        // JToken.Parse.
        if (!Json || !inStep1 || s == null || s.Length < 16) return JToken.Parse(s);
        cache ??= new Dictionary<string, JToken>(StringComparer.Ordinal);
        // The first sight of a string only leaves a null marker, so a token is stored only for
        // text seen at least twice.
        if (!cache.TryGetValue(s, out var t)) { cache[s] = null; jsonMiss++; return JToken.Parse(s); }
        // On the second sight the text is parsed and stored; the third and later sights count as
        // hits.
        if (t == null) { cache[s] = t = JToken.Parse(s); jsonMiss++; }
        else jsonHit++;
        // Each caller gets a deep clone, so changes to the returned token never reach the cached
        // one.
        return t.DeepClone();
    }

    static void ReadFlags(ICoreAPI api)
    {
        try
        {
            var cfg = api.LoadModConfig<CyriDex.CyriDexOpts.Saved>("cyridex-perf.json");
            // With no config or no Off list, the flags keep their current values; any read error
            // is swallowed the same way.
            if (cfg?.Off is not { } off) return;
            Slice = !off.Contains("loadslice");
            Json = !off.Contains("loadjson");
            Pool = !off.Contains("loadpool");
        }
        catch { }
    }

    // --- monkeypatch --------------------------------------------------------

    static HarmonyMethod H(string name) => new(typeof(LHLoadPerfSystem), name);

    static void Install()
    {
        var css = AccessTools.TypeByName("Vintagestory.Client.NoObf.ClientSystemStartup");
        var stm = AccessTools.TypeByName("Vintagestory.Client.NoObf.ShapeTesselatorManager");
        var blockNet = AccessTools.TypeByName("Vintagestory.Common.BlockTypeNet");
        var itemNet = AccessTools.TypeByName("Vintagestory.Common.ItemTypeNet");
        // Without the startup or tesselator class nothing is patched, not even the timers.
        if (css == null || stm == null)
        {
            log.Warning("[cyridex] loadperf: классы загрузки не найдены — пропуск");
            return;
        }

        // Step1Pre starts the step-1 timer and turns the JSON cache on; Step1Post stops both.
        Post(css, "HandleServerAssets_Step1", nameof(Step1Post), pre: nameof(Step1Pre));
        Post(css, "OnAllAssetsLoadedAndClientJoined", nameof(AssetsDone));
        Post(css, "HandleServerReady", nameof(ReadyDone));
        Post(css, "HandleLevelFinalize", nameof(WorldDone));
        Post(css, "WaitForBlockTesselation", nameof(WaitFrame));

        foreach (var (t, m) in new[] {
            (css, "OnAllAssetsLoaded_ClientSystems"), (css, "OnAllAssetsLoaded_Blocks"),
            (css, "OnAllAssetsLoaded_Items"), (stm, "FinishInventoryMeshes"), (stm, "TesselateItems") })
        {
            var mi = AccessTools.DeclaredMethod(t, m);
            // A method is transpiled only if it has exactly one widened 60, so an unexpected body
            // is left alone.
            if (mi == null || CountLdc(mi, 60) != 1)
            {
                log.Warning("[cyridex] loadperf: {0}.{1} не совпадает — без loadslice", t.Name, m);
                continue;
            }
            try { harmony.Patch(mi, transpiler: H(nameof(SliceTranspiler))); slicePatched++; }
            catch (Exception e) { log.Warning("[cyridex] loadperf: {0} — loadslice не встал: {1}", m, e.Message); }
        }

        foreach (var t in new[] { blockNet, itemNet })
        {
            // The reader is the first declared method whose name starts with Read and ends with
            // TypePacket, and it must contain at least one Parse call.
            var mi = t == null ? null : AccessTools.GetDeclaredMethods(t).FirstOrDefault(x => x.Name.StartsWith("Read") && x.Name.EndsWith("TypePacket"));
            if (mi == null || CountParse(mi) == 0) { log.Warning("[cyridex] loadperf: {0} — без loadjson", t?.Name ?? "?"); continue; }
            try { harmony.Patch(mi, transpiler: H(nameof(JsonTranspiler))); }
            catch (Exception e) { log.Warning("[cyridex] loadperf: {0} — loadjson не встал: {1}", t.Name, e.Message); }
        }
    }

    static void Post(Type t, string name, string post, string pre = null)
    {
        var mi = AccessTools.DeclaredMethod(t, name);
        if (mi == null) { log.Warning("[cyridex] loadperf: {0}.{1} не найден", t.Name, name); return; }
        // A failed hook is only logged, so that phase's time stays 0 in the report.
        try { harmony.Patch(mi, pre == null ? null : H(pre), H(post)); }
        catch (Exception e) { log.Warning("[cyridex] loadperf: замер {0} не встал: {1}", name, e.Message); }
    }
}
