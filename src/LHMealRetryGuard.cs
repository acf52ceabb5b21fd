/*
 * Keeps a cooked meal's model from stalling chunk building forever when its mesh keeps asking for
 * a retry. A prefix, postfix and finalizer wrap MealMeshCache.GetOrCreateMealInContainerMeshRef
 * and key each call by container and contents. Every RetryTesselationException on the tesselation
 * thread raises that key's streak; past Limit, the finalizer swallows the exception, returns a
 * null mesh and blocks the key for CutMs. During the block, the prefix answers null without
 * running the method, and any successful build clears the key's streak and block.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using HarmonyLib;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.GameContent;

namespace CyriDex;

public class LHMealRetryGuard : ModSystem
{
    public static volatile bool On = true;
    const string HarmonyId = "cyridex.mealretry";
    const int Limit = 20;          // повторов сборки подряд, после которых сетка отрезается
    const long CutMs = 30_000;     // на сколько отдаётся пусто

    /// <summary>
    /// streak counts consecutive retries per key, cutUntil holds when a block expires, and told
    /// marks keys already logged.
    /// </summary>
    static readonly ConcurrentDictionary<long, int> streak = new();
    static readonly ConcurrentDictionary<long, long> cutUntil = new();            // до какого TickCount64
    static readonly ConcurrentDictionary<long, byte> told = new();
    public static long Retries, Cut;

    static Harmony harmony;
    static ICoreClientAPI capi;

    public override bool ShouldLoad(EnumAppSide side) => PerfGate.Load(side) && side == EnumAppSide.Client;

    /// <summary>
    /// A small order value starts this system early among the mod systems.
    /// </summary>
    public override double ExecuteOrder() => 0.05;

    public override void StartClientSide(ICoreClientAPI api)
    {
        if (harmony != null) return;
        capi = api;
        var mi = AccessTools.Method(typeof(MealMeshCache), "GetOrCreateMealInContainerMeshRef",
            new[] { typeof(Block), typeof(CookingRecipe), typeof(ItemStack[]), typeof(Vintagestory.API.MathTools.Vec3f) });
        if (mi == null)
        {
            api.Logger.Warning("[cyridex] mealretry: MealMeshCache.GetOrCreateMealInContainerMeshRef не найден — защита не действует");
            return;
        }
        harmony = new Harmony(HarmonyId);
        try { harmony.Patch(mi, prefix: new HarmonyMethod(typeof(LHMealRetryGuard), nameof(Prefix)), postfix: new HarmonyMethod(typeof(LHMealRetryGuard), nameof(Postfix)), finalizer: new HarmonyMethod(typeof(LHMealRetryGuard), nameof(Finalizer))); }
        catch (Exception e) { api.Logger.Warning("[cyridex] mealretry: патч не встал: {0}", e.Message); harmony.UnpatchAll(HarmonyId); harmony = null; }
    }

    public override void Dispose()
    {
        harmony?.UnpatchAll(HarmonyId);
        harmony = null;
        streak.Clear();
        cutUntil.Clear();
        told.Clear();
        capi = null;
    }

    static long Key(Block container, ItemStack[] contents)
    {
        // E.g. container Id 5 holding one block stack of Id 10 and size 1: 5000015, then
        // 155000636, then 4805019717.
        long k = (container == null ? 0 : container.Id) * 1000003L;
        if (contents != null)
            foreach (var st in contents)
            {
                // An empty slot still mixes a fixed 7 into the key, so slot position affects the
                // result.
                if (st?.Collectible == null) { k = k * 31 + 7; continue; }
                k = k * 31 + st.Collectible.Id * 17L + (st.Class == EnumItemClass.Block ? 1 : 2);
                k = k * 31 + st.StackSize;
            }
        return k;
    }

    /// <summary>
    /// Only calls on the tesselation thread are guarded; other threads get the normal behaviour.
    /// </summary>
    static bool OnTessThread => capi != null && Environment.CurrentManagedThreadId == capi.TesselationThreadId;

    public static bool Prefix(Block containerBlock, ItemStack[] contentStacks, ref MultiTextureMeshRef __result)
    {
        if (!On || contentStacks == null || !OnTessThread) return true;
        if (cutUntil.TryGetValue(Key(containerBlock, contentStacks), out long until) && Environment.TickCount64 < until)
        { __result = null; Interlocked.Increment(ref Cut); return false; }
        return true;
    }

    public static void Postfix(Block containerBlock, ItemStack[] contentStacks, bool __runOriginal)
    {
        // A successful build ends the key's streak and any block, whatever On is and on any
        // thread. Harmony runs postfixes also when the prefix answered from the block, which is
        // no build.
        if (contentStacks == null || !__runOriginal) return;
        long k = Key(containerBlock, contentStacks);
        streak.TryRemove(k, out _);
        cutUntil.TryRemove(k, out _);
    }

    public static Exception Finalizer(Exception __exception, Block containerBlock, ItemStack[] contentStacks, ref MultiTextureMeshRef __result)
    {
        if (__exception is not RetryTesselationException || !On || contentStacks == null || !OnTessThread)
            return __exception;
        Interlocked.Increment(ref Retries);
        long k = Key(containerBlock, contentStacks);
        // Up to Limit consecutive retries pass the exception through, so the chunk is rebuilt as
        // usual; the 21st triggers the cut.
        if (streak.AddOrUpdate(k, 1, (_, v) => v + 1) <= Limit) return __exception;
        streak.TryRemove(k, out _);
        // The streak restarts from zero, so after the block expires another 21 retries are needed
        // before the next cut.
        cutUntil[k] = Environment.TickCount64 + CutMs;
        Interlocked.Increment(ref Cut);
        // The warning is logged once per key until Dispose clears told.
        if (told.TryAdd(k, 0))
        {
            string what = containerBlock?.Code?.ToShortString() ?? "?";
            try
            {
                var ins = new System.Collections.Generic.List<string>();
                foreach (var st in contentStacks) if (st?.Collectible != null) ins.Add(st.Collectible.Code.ToShortString() + "×" + st.StackSize);
                what += " [" + string.Join(", ", ins) + "]";
            }
            catch { }
            capi?.Logger.Warning(
                "[cyridex] mealretry: сетка блюда {0} не создаётся ({1} повторов сборки чанка подряд) — рисуется без него, чтобы чанк собрался", what, Limit);
        }
        // Returning null swallows the exception, so the chunk builds without this meal's mesh.
        __result = null;
        return null;
    }

    public static void ResetCounters() => Retries = Cut = 0;
    public static string Report() => $"Еда в чанках: просьб «повторить» {Retries}, отрезано {Cut}. Вкл: mealretry {(On ? "да" : "нет")}";
}
