/*
 * Cuts per-call allocations in shader use and per-frame monitor queries on the client by rewriting
 * method bodies with Harmony transpilers. UboTranspiler swaps OrderedDictionary<string,
 * UBORef>.GetEnumerator calls in ShaderProgramBase.Use and Stop for Ubos, which hands out
 * enumerators from a small per-thread pool that are freed on Dispose. MonTranspiler swaps
 * Monitors.GetMonitorFromWindow and Monitors.GetMonitors in VSImGui methods for MonitorOf and
 * AllMonitors, which reuse results for up to a second. The transpilers count replaced call sites
 * so the start code can warn when nothing matched.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using OpenTK.Windowing.Desktop;
using OpenTK.Windowing.GraphicsLibraryFramework;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;

namespace CyriDex
{
    /// <summary>
    /// Правки рендера на клиенте: перебор буферов шейдера без выделения памяти
    /// и кэш мониторов для VSImGui.
    /// </summary>
    public class LHGlPerfSystem : ModSystem
    {
        const string HarmonyId = "cyridex.glperf";
        /// <summary>
        /// Shared by all starts in the process; non-null means the patches are already in place.
        /// </summary>
        static Harmony? harmony;

        /// <summary>Переборы буферов шейдера: через пул перечислителей / обычным путём.</summary>
        public static long UboReused, UboFallback;

        /// <summary>Мониторы для VSImGui: взяты из кэша / запрошены заново.</summary>
        public static long MonCached, MonAsked;

        /// <summary>
        /// A reusable enumerator that walks a dictionary by index. Busy marks it as handed out, and
        /// Dispose returns it, so a foreach, which disposes its enumerator, frees the slot.
        /// </summary>
        private sealed class UboIter : IEnumerator<KeyValuePair<string, UBORef>>
        {
            public OrderedDictionary<string, UBORef>? D;
            public int I;
            public bool Busy;
            /// <summary>
            /// Builds the pair from the current index on each read.
            /// </summary>
            public KeyValuePair<string, UBORef> Current => new(D!.GetKeyAtIndex(I), D.GetValueAtIndex(I));
            object System.Collections.IEnumerator.Current => Current;
            public bool MoveNext() => ++I < D!.Count;
            public void Reset() => I = -1;
            public void Dispose() { D = null; Busy = false; }
        }
        /// <summary>
        /// The pool is per-thread, so threads never share an enumerator. One thread can have up to
        /// 4 pooled loops open at once.
        /// </summary>
        [ThreadStatic] static UboIter[]? pool;
        /// <summary>
        /// The exact closed generic method the transpiler matches; calls on other dictionary types
        /// are left alone.
        /// </summary>
        static readonly MethodInfo odEnum = AccessTools.DeclaredMethod(typeof(OrderedDictionary<string, UBORef>), nameof(OrderedDictionary<string, UBORef>.GetEnumerator), Type.EmptyTypes)!;

        /// <summary>Подменяет вызовы OrderedDictionary.GetEnumerator на Ubos.</summary>
        public static IEnumerable<CodeInstruction> UboTranspiler(IEnumerable<CodeInstruction> instr, MethodBase original)
        {
            var repl = AccessTools.Method(typeof(LHGlPerfSystem), nameof(Ubos));
            int n = 0;
            foreach (var c in instr)
            {
                if (c.opcode == OpCodes.Callvirt || c.opcode == OpCodes.Call)
                {
                    // The static Ubos takes the dictionary from the stack as its argument. Labels
                    // and exception blocks move to the new instruction so branches still land on
                    // it.
                    if (c.operand is MethodInfo m && m == odEnum) { n++; yield return new CodeInstruction(OpCodes.Call, repl).MoveLabelsFrom(c).MoveBlocksFrom(c); continue; }
                }
                yield return c;
            }
            uboSites[original] = n;
        }

        /// <summary>Отдаёт свободный перечислитель из пула текущего потока; если пул занят — обычный.</summary>
        public static IEnumerator<KeyValuePair<string, UBORef>> Ubos(OrderedDictionary<string, UBORef>? d)
        {
            // With the pool off or a null dictionary, control falls to the plain GetEnumerator
            // call below.
            if (Ubo && d != null)
            {
                var pool = LHGlPerfSystem.pool ??= new UboIter[4];
                for (int i = 0; i < pool.Length; i++)
                {
                    var it = pool[i] ??= new UboIter();
                    // Takes the first free slot, resets it to -1 and marks it busy. A fifth nested
                    // loop on one thread finds all four busy and counts a fallback.
                    if (!it.Busy) { it.Busy = true; it.D = d; it.I = -1; UboReused++; return it; }
                }
                UboFallback++;
            }
            return d!.GetEnumerator();
        }

        /// <summary>Включает перебор буферов шейдера через пул перечислителей.</summary>
        public static volatile bool Ubo = true;

        public override bool ShouldLoad(EnumAppSide side) => PerfGate.Load(side) && side == EnumAppSide.Client;

        /// <summary>
        /// A lower execute order starts earlier among mod systems.
        /// </summary>
        public override double ExecuteOrder() => 0.05;

        public override void StartClientSide(ICoreClientAPI api)
        {
            if (harmony != null) return;
            harmony = new Harmony(HarmonyId);
            var me = typeof(LHGlPerfSystem);

            // Перебор буферов шейдера в Use/Stop на каждый вызов создаёт перечислитель OrderedDictionary;
            // подменяем его перечислителем из пула.
            var shaderType = AccessTools.TypeByName("Vintagestory.Client.NoObf.ShaderProgramBase");
            // Use and Stop are patched separately, so one missing or failing method doesn't block
            // the other.
            foreach (var name in new[] { "Use", "Stop" })
            {
                var m = shaderType == null ? null : AccessTools.DeclaredMethod(shaderType, name, Type.EmptyTypes);
                if (m == null) { api.Logger.Warning("[cyridex] glperf: uboiter — ShaderProgramBase.{0} не найден", name); continue; }
                try { harmony.Patch(m, transpiler: new HarmonyMethod(me, nameof(UboTranspiler))); }
                catch (Exception e) { api.Logger.Warning("[cyridex] glperf: uboiter — патч {0} не встал: {1}", name, e.Message); }
            }

            // Transpilers run inside Patch, so UboSites already shows whether any call was
            // replaced.
            if (UboSites == 0) api.Logger.Warning("[cyridex] glperf: uboiter — перебор буферов не найден, правка не действует");

            // VSImGui на каждый кадр заново запрашивает мониторы; отдаём их из кэша.
            var methods = new List<MethodBase>();
            // Both types are looked up by name; any that isn't found is null and its methods
            // aren't patched.
            var clType = AccessTools.TypeByName("VSImGui.Controller");
            var okType = AccessTools.TypeByName("ImGuiController_OpenTK.ImGuiController");
            if (clType != null)
                methods.Add(AccessTools.DeclaredMethod(clType, "Update", new[] { typeof(float), typeof(bool) }));
            if (okType != null)
            {
                methods.Add(AccessTools.DeclaredMethod(okType, "Render", new[] { typeof(float), typeof(bool) }));
                methods.Add(AccessTools.DeclaredMethod(okType, "UpdateMonitors", Type.EmptyTypes));
            }
            foreach (var m in methods)
            {
                // DeclaredMethod returns null when a signature doesn't match; such entries are
                // skipped.
                if (m == null) continue;
                try { harmony.Patch(m, transpiler: new HarmonyMethod(me, nameof(MonTranspiler))); }
                catch (Exception e) { api.Logger.Warning("[cyridex] glperf: imguimon — патч {0} не встал: {1}", m.Name, e.Message); }
            }

            // Warns only when the controller type exists but no monitor call was replaced.
            if (clType != null && MonSites == 0) api.Logger.Warning("[cyridex] glperf: imguimon — код VSImGui другой, правка не действует");
        }

        public override void Dispose()
        {
            // Clearing both monitor caches makes a later start query fresh monitors.
            if (harmony != null) { harmony.UnpatchAll(HarmonyId); harmony = null; }
            monWin.Clear();
            monAll = null;
        }

        // Кэш мониторов для VSImGui: монитор окна и список мониторов запрашиваются не чаще раза в секунду.
        public static volatile bool ImGuiMon = true;

        /// <summary>
        /// Resolved once; while null, the transpiler leaves window-monitor calls unchanged.
        /// </summary>
        static readonly MethodInfo? monFromWin = AccessTools.Method(typeof(Monitors), nameof(Monitors.GetMonitorFromWindow), new[] { typeof(NativeWindow) });

        /// <summary>Подменяет вызовы Monitors.GetMonitorFromWindow и Monitors.GetMonitors на кэширующие.</summary>
        public static IEnumerable<CodeInstruction> MonTranspiler(IEnumerable<CodeInstruction> instr, MethodBase original)
        {
            int n = 0;
            var fw = AccessTools.Method(typeof(LHGlPerfSystem), nameof(MonitorOf));
            var all = AccessTools.Method(typeof(LHGlPerfSystem), nameof(AllMonitors));
            foreach (var c in instr)
            {
                if (c.opcode == OpCodes.Call || c.opcode == OpCodes.Callvirt)
                {
                    var m = c.operand as MethodInfo;
                    if (m != null)
                    {
                        if (monFromWin != null && m == monFromWin) { n++; yield return new CodeInstruction(OpCodes.Call, fw).MoveLabelsFrom(c).MoveBlocksFrom(c); continue; }
                        if (monList != null && m == monList) { n++; yield return new CodeInstruction(OpCodes.Call, all).MoveLabelsFrom(c).MoveBlocksFrom(c); continue; }
                    }
                }
                yield return c;
            }
            monSites[original] = n;
        }

        public static MonitorInfo MonitorOf(NativeWindow w)
        {
            // With the cache off or no window, every call goes straight to
            // Monitors.GetMonitorFromWindow.
            if (!ImGuiMon || w == null) return Monitors.GetMonitorFromWindow(w!);
            long now = Environment.TickCount64;
            // A result is reused while it is younger than MonTtlMs. Asked at 5000 ms, it is reused
            // at 5800 and asked again at 6000, since 1000 is not below 1000.
            if (monWin.TryGetValue(w, out var hit) && now - hit.t < MonTtlMs) { MonCached++; return hit.m; }
            var m = Monitors.GetMonitorFromWindow(w);
            MonAsked++;
            // The dictionary is emptied before adding once it holds more than 64 windows.
            if (monWin.Count > 64) monWin.Clear();
            monWin[w] = (m, now);
            return m;
        }

        const long MonTtlMs = 1000;
        static readonly Dictionary<NativeWindow, (MonitorInfo m, long t)> monWin = new();
        static List<MonitorInfo>? monAll;
        static long monAllT;
        static readonly MethodInfo? monList = AccessTools.Method(typeof(Monitors), nameof(Monitors.GetMonitors), Type.EmptyTypes);

        public static List<MonitorInfo> AllMonitors()
        {
            if (!ImGuiMon) return Monitors.GetMonitors();
            long now = Environment.TickCount64;
            // Every caller within the TTL gets the same list object that was last fetched.
            if (monAll != null && now - monAllT < MonTtlMs) { MonCached++; return monAll; }
            MonAsked++;
            monAll = Monitors.GetMonitors();
            monAllT = now;
            return monAll;
        }

        /// <summary>
        /// The site counts are left alone, since they describe patching rather than use.
        /// </summary>
        public static void ResetCounters() { MonAsked = MonCached = UboFallback = UboReused = 0; }
        /// <summary>Счёт переборов, чтобы на окне можно было увидеть, что заплата встала.</summary>
        public static int MonSites => monSites.Values.Sum();
        public static int UboSites => uboSites.Values.Sum();
        /// <summary>
        /// Sites per patched method. Harmony runs a transpiler again whenever it rebuilds the
        /// method, so each run sets its method's count rather than adding to it.
        /// </summary>
        static readonly Dictionary<MethodBase, int> monSites = new(), uboSites = new();

        public static string Report()
            => $"Буферы шейдеров: перебор без мусора {UboReused}, обычный {UboFallback} (мест {UboSites}); мониторы VSImGui: из памяти {MonCached}, спрошено {MonAsked} (мест {MonSites}). " +
               $"Вкл: uboiter {(Ubo ? "да" : "нет")}, imguimon {(ImGuiMon ? "да" : "нет")}";
    }
}
