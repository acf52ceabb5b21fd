/*
 * Compiles game and mod methods ahead of use on a low-priority background thread, so first calls
 * during rendering do not pay for compilation. Twenty seconds after the level finalizes, Start
 * builds an ordered assembly list and hands it to Run. Run walks the types, filters them through
 * Kind and calls PrepareMethod on each eligible method. Progress lives in static volatile fields
 * that Report reads from any thread, and clearing Jit through SetOn makes the worker stop at the
 * next type.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using LHCore;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;

namespace CyriDex;

// Фоновый прогрев JIT: обход загруженных сборок мира и PrepareMethod их методов
// (vanilla и lh*), чтобы точечный JIT не попадал в первые кадры рендера.
// Выключается командой cyridex opt jit; состояние «идёт» после выключения
// заменяется на «остановлен». Поток запускается через 20 с после LevelFinalize.
public class LHJitWarmSystem : ModSystem
{
    /// <summary>
    /// Read by the worker before every type, so turning it off ends a run within one type's
    /// methods.
    /// </summary>
    public static volatile bool Jit = true;
    public static volatile string State = "ещё не начат";
    /// <summary>
    /// Written only by the worker and read by Report; they are never reset, so a restarted run
    /// keeps adding to the earlier counts.
    /// </summary>
    public static volatile int Done, Failed, Total;
    private static double secs;
    private static Thread th;
    private ICoreClientAPI capi;
    private long listener;

    // Окна и элементы интерфейса: прогреваются все методы
    private static readonly Type[] uiBase = { typeof(GuiDialog), typeof(GuiElement) };
    // Игровые базовые типы: прогреваются только методы On*/Get*
    private static readonly Type[] gameBase = { typeof(CollectibleObject), typeof(BlockEntity), typeof(BlockBehavior),
        typeof(CollectibleBehavior), typeof(BlockEntityBehavior), typeof(EntityBehavior) };

    /// <summary>
    /// Re-enabling starts a run only after the delayed callback has fired in a world; before that,
    /// the callback itself starts it.
    /// </summary>
    public static void SetOn(bool v) { Jit = v; if (v && inWorld) inst?.Start(); }
    private static bool inWorld;

    public override bool ShouldLoad(EnumAppSide side) => PerfGate.Load(side) && side == EnumAppSide.Client;
    public override double ExecuteOrder() => 0.05;

    public override void StartClientSide(ICoreClientAPI api)
    {
        capi = api; inst = this;
        // The 20000 ms delay keeps the warm-up out of world loading; the handle is kept so Dispose
        // can cancel a callback that has not fired yet.
        api.Event.LevelFinalize += () => listener = api.Event.RegisterCallback(_ => { inWorld = true; Start(); }, 20000);
    }

    private void Start()
    {
        // Returns when disabled, when a run is still alive, or after a finished run; a stopped or
        // interrupted run starts again from the first assembly.
        if (!Jit || (th is { IsAlive: true }) || State == "готов") return;
        // The list is built here on the caller's thread, so the worker receives a finished list
        // and never reads the mod loader.
        var asms = Assemblies();
        th = new Thread(() => Run(asms)) { IsBackground = true, Priority = ThreadPriority.Lowest, Name = "cyridex-jitwarm" };
        th.Start();
    }

    // Порядок: сначала lh*-сборки модов, затем сборки ядра игры, затем остальные
    // сборки модов (кроме динамических).
    private List<Assembly> Assemblies()
    {
        var mods = new List<Assembly>();
        foreach (var m in capi.ModLoader.Mods)
            foreach (var s in m.Systems)
            {
                var a = s.GetType().Assembly;
                // One assembly can hold several systems, so duplicates are dropped.
                if (!mods.Contains(a)) mods.Add(a);
            }
        var core = new[] { "VintagestoryAPI", "VintagestoryLib", "VSEssentials", "VSSurvivalMod", "VSCreativeMod" };
        var all = AppDomain.CurrentDomain.GetAssemblies();
        var res = new List<Assembly>();
        res.AddRange(mods.Where(a => a.GetName().Name!.StartsWith("lh", StringComparison.OrdinalIgnoreCase)));
        // Core assemblies are matched by exact name among all loaded ones; a missing one is
        // skipped, and Contains stops an assembly already taken as lh* from appearing twice.
        foreach (var name in core) { var a = all.FirstOrDefault(x => x.GetName().Name == name); if (a != null && !res.Contains(a)) res.Add(a); }
        res.AddRange(mods.Where(a => !res.Contains(a) && !a.IsDynamic));
        return res;
    }

    private static void Run(List<Assembly> asms)
    {
        var sw = Stopwatch.StartNew();
        State = "идёт";
        try
        {
            foreach (var asm in asms)
            {
                var isLh = asm.GetName().Name!.StartsWith("lh", StringComparison.OrdinalIgnoreCase);
                Type[] types;
                // On a partial load the exception still carries the types that did load, with
                // nulls for the rest, so the non-null ones are kept.
                try { types = asm.GetTypes(); }
                catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray()!; }
                catch { continue; } // динамическая, уже выгружена и т.п.
                foreach (var t in types)
                {
                    if (!Jit) { State = "остановлен"; return; }
                    if (t.ContainsGenericParameters || t.IsInterface) continue; // открытые типы: вызвать невозможно
                    // lh* assemblies warm every method whatever the base type; other assemblies go
                    // through Kind.
                    var kind = isLh ? 2 : Kind(t);
                    if (kind == 0) continue;
                    MethodBase[] members;
                    // DeclaredOnly keeps inherited methods from being prepared again for each
                    // subclass; static constructors are filtered out, so only instance
                    // constructors are added.
                    try { members = t.GetMethods(BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly).Cast<MethodBase>().Concat(t.GetConstructors(BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly).Where(c => !c.IsStatic)).ToArray(); }
                    catch { continue; }
                    foreach (var m in members)
                    {
                        if (m.IsAbstract || m.ContainsGenericParameters) continue;
                        // Game types keep only names starting with On or Get, case-sensitive:
                        // OnBlockBroken passes, onTick and TryPlace do not.
                        if (kind == 1 && !m.Name.StartsWith("On", StringComparison.Ordinal) && !m.Name.StartsWith("Get", StringComparison.Ordinal)) continue;
                        // P/Invoke, internal-call and runtime-implemented methods have no IL body
                        // to compile.
                        if ((m.Attributes & MethodAttributes.PinvokeImpl) != 0 || (m.GetMethodImplementationFlags() & (MethodImplAttributes.InternalCall | MethodImplAttributes.Runtime)) != 0) continue;
                        // Every attempt counts toward Total, so after the loop Total equals Done
                        // plus Failed.
                        Total++;
                        try { RuntimeHelpers.PrepareMethod(m.MethodHandle); Done++; }
                        catch { Failed++; }
                    }
                }
            }
            // Reached only when every assembly was walked without Jit being cleared; later Start
            // calls then return early.
            State = "готов";
        }
        catch (Exception) { State = "прерван"; }
        finally { secs = sw.Elapsed.TotalSeconds; }
    }

    // kind 0 — не трогать; 1 — только методы On*/Get*; 2 — все методы (окна и элементы интерфейса)
    private static int Kind(Type t)
    {
        // Any exception while checking base types leaves the type at kind 0, so it is skipped.
        try
        {
            foreach (var b in uiBase) if (b.IsAssignableFrom(t)) return 2;
            foreach (var b in gameBase) if (b.IsAssignableFrom(t)) return 1;
        }
        catch { }
        return 0;
    }

    public static string Report()
    {
        return $"Прогрев кода: {State}, методов {Done} (пропущено {Failed}){(State == "готов" ? $", {secs:0.0} с в фоне" : "")}";
    }

    public override void Dispose()
    {
        // Cancels the delayed start if the world is left within 20 s; a thread already running is
        // not stopped here.
        if (listener != 0) capi?.Event.UnregisterCallback(listener);
        inWorld = false; inst = null;
    }

    /// <summary>
    /// Set in StartClientSide and cleared in Dispose; it lets the static SetOn reach the current
    /// instance.
    /// </summary>
    private static LHJitWarmSystem inst;
}
