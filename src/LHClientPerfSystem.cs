/*
 * Speeds up client rendering and loading by installing Harmony patches on game types whose private
 * members are found by reflection in StartClientSide. Those lookups fill static FieldInfo and
 * MethodInfo fields that the static patch handlers read later, so handlers only run after a lookup
 * has succeeded. The talk handlers record speech renderers in a shared list, and a timed sweep
 * later unregisters the ones whose entity is gone. The nest handlers pass a content key between
 * two patched methods through thread-static fields. The firepit, culling and sound handlers each
 * work on their own, and all of them bump static counters that Report formats.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using HarmonyLib;
using LHCore;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.API.Util;
using Vintagestory.GameContent;

namespace CyriDex;

/// <summary>
/// Клиентская перф-половина:
/// A) речь: EntityTalkUtil регистрирует рендерер, который переживает смерть сущности — снимаем его.
/// B) гнездовые коробки не перерисовываются, если содержимое не изменилось.
/// C) костёр — меш содержимого переиспользуется для того же предмета.
/// D) рендереры блоков вне экрана отсекаются.
/// E) звуки подгружаются заранее в фоновых потоках.
/// </summary>
public class LHClientPerfSystem : ModSystem
{
    /// <summary>
    /// Each switch is read on every patched call, so turning one off makes its handler pass
    /// straight through without removing the patch; volatile lets another thread change it.
    /// </summary>
    public static volatile bool Talk = true;
    public static volatile bool Nest = true;
    public static volatile bool Firepit = true;
    public static volatile bool Cull = true;
    public static volatile bool Sound = true;

    /// <summary>
    /// Handlers bump these without locking, except SoundsPreloaded, which background threads
    /// increment through Interlocked.
    /// </summary>
    public static long TalkCleared, TalkRemoved, NestSkipped, NestPassed, FireReused, Culled, Drawn, SoundsPreloaded;

    public override bool ShouldLoad(EnumAppSide side) => PerfGate.Load(side) && side == EnumAppSide.Client;
    public override double ExecuteOrder() => 0.05;

    const string HarmonyId = "cyridex.clientperf";
    static Harmony harmony;
    static ICoreClientAPI capi;

    public override void StartClientSide(ICoreClientAPI api)
    {
        // capi is refreshed on every start, but patching happens only while no Harmony instance
        // exists; Dispose nulls it so a later start patches again.
        capi = api;
        if (harmony != null) return;
        harmony = new Harmony(HarmonyId);

        // The talk postfix and sweep dereference these fields without null checks, so the whole
        // talk feature is skipped unless all three are found.
        fStopped = AccessTools.Field(typeof(EntityTalkUtil), "stoppedSlidingSounds");
        fSliding = AccessTools.Field(typeof(EntityTalkUtil), "slidingPitchSounds");
        fTalkEntity = AccessTools.Field(typeof(EntityTalkUtil), "entity");
        if (fStopped != null && fSliding != null && fTalkEntity != null)
        {
            Patch(AccessTools.DeclaredMethod(typeof(EntityTalkUtil), "OnRenderTick", new[] { typeof(float) }),
                postfix: "TalkTickPostfix");
            // The overload is looked up on the runtime type of api.Event, so every renderer
            // registration with a name passes through the postfix.
            Patch(api.Event.GetType().GetMethod("RegisterRenderer", new[] { typeof(IRenderer), typeof(EnumRenderStage), typeof(string) }),
                postfix: "RegisterRendererPostfix");
            api.Event.RegisterGameTickListener(LHTicks.W("ClientPerf talk sweep", TalkSweep), 2000);
        }
        else capi.Logger.Warning("[cyridex] clientperf: поля EntityTalkUtil не найдены — talk выключен");

        // The nest skip needs tfMatrices to tell whether anything has been drawn yet, and
        // getMeshCacheKey to build the content key.
        fTf = AccessTools.Field(typeof(BlockEntityDisplay), "tfMatrices");
        mMeshKey = AccessTools.Method(typeof(BlockEntityDisplay), "getMeshCacheKey", new[] { typeof(ItemSlot) });
        if (fTf != null && mMeshKey != null)
        {
            // The prefix stores the key before the tree attributes apply, and the finalizer clears
            // it afterwards even on an exception. A redraw is only compared while
            // FromTreeAttributes is running on the same thread.
            Patch(AccessTools.DeclaredMethod(typeof(BlockEntityHenBox), "FromTreeAttributes"),
                "NestFromTreePrefix", finalizer: "NestFromTreeFinalizer");
            Patch(AccessTools.DeclaredMethod(typeof(BlockEntityDisplay), "RedrawAfterReceivingTreeAttributes"),
                "NestRedrawPrefix");
        }

        fFireMesh = AccessTools.Field(typeof(FirepitContentsRenderer), "meshref");
        fFireDefTf = AccessTools.Field(typeof(FirepitContentsRenderer), "defaultTransform");
        if (fFireMesh != null && fFireDefTf != null)
            Patch(AccessTools.DeclaredMethod(typeof(FirepitContentsRenderer), "SetContents"),
                "FireSetContentsPrefix");

        (Type type, string field, string sub)[] cull =
        {
            (typeof(IngotMoldRenderer), "pos", null),
            (typeof(ToolMoldRenderer), "pos", null),
            (typeof(BloomeryContentsRenderer), "pos", null),
            (typeof(FruitpressContentsRenderer), "pos", null),
            (typeof(ResonatorRenderer), "pos", null),
            (typeof(AnvilPartRenderer), "beAnvil", "Pos"),
            (typeof(FirepitContentsRenderer), "pos", null),
            (typeof(ChestLabelRenderer), "pos", null),
            (typeof(BlockEntitySignPostRenderer), "pos", null),
        };
        // Each tuple names a renderer type and the field holding its position; AnvilPartRenderer
        // instead reads Pos from its beAnvil field.
        foreach (var c in cull)
        {
            FieldInfo f = AccessTools.Field(c.type, c.field);
            MethodInfo m = AccessTools.DeclaredMethod(c.type, "OnRenderFrame", new[] { typeof(float), typeof(EnumRenderStage) });
            if (f == null || m == null)
            {
                capi.Logger.Warning("[cyridex] clientperf: {0} — не найден, без отсечения", c.type.Name);
                continue;
            }
            // The sub-member is tried as a property first and falls back to a field only when no
            // property exists.
            var subP = c.sub == null ? null : AccessTools.Property(f.FieldType, c.sub);
            var subF = c.sub == null || subP != null ? null : AccessTools.Field(f.FieldType, c.sub);
            // Getters are keyed by exact type, and CullPrefix looks them up by the instance's
            // runtime type, so unlisted subclasses are never culled.
            posOf[c.type] = o =>
            {
                object v = f.GetValue(o);
                if (v != null && c.sub != null) v = subP != null ? subP.GetValue(v) : subF?.GetValue(v);
                return v as BlockPos;
            };
            Patch(m, "CullPrefix");
        }

        // When this field is missing, CullPrefix never culls chest labels.
        fLabelTex = AccessTools.Field(typeof(BlockEntitySignRenderer), "loadedTexture");
        fGsBe = AccessTools.Field(typeof(GroundStorageRenderer), "groundStorage");
        fGsAccum = AccessTools.Field(typeof(GroundStorageRenderer), "accumDelta");
        // Ground storage gets its own prefix because culling it also depends on accumDelta.
        if (fGsBe != null && fGsAccum != null)
            Patch(AccessTools.DeclaredMethod(typeof(GroundStorageRenderer), "OnRenderFrame",
                new[] { typeof(float), typeof(EnumRenderStage) }), "GroundCullPrefix");
        else capi.Logger.Warning("[cyridex] clientperf: поля GroundStorageRenderer не найдены — кучи без отсечения");

        // ScreenManager is found by name; without it, sounds are never preloaded.
        var screenManager = AccessTools.TypeByName("Vintagestory.Client.ScreenManager");
        if (screenManager != null)
            Patch(AccessTools.DeclaredMethod(screenManager, "LoadSoundsSlow"), "SoundsPrefix");
    }

    /// <summary>
    /// A missing method or a failed patch is logged and skipped, so one failure does not stop the
    /// rest. Handlers are found by their string names on this class, so renaming one silently
    /// disables its patch.
    /// </summary>
    void Patch(MethodBase m, string prefix = null, string postfix = null, string finalizer = null)
    {
        if (m == null) { capi.Logger.Warning("[cyridex] clientperf: метод не найден ({0}{1}) — эта правка выключена", prefix, postfix); return; }
        try
        {
            var t = typeof(LHClientPerfSystem);
            harmony.Patch(m,
                prefix: prefix == null ? null : new HarmonyMethod(t, prefix),
                postfix: postfix == null ? null : new HarmonyMethod(t, postfix),
                transpiler: null,
                finalizer: finalizer == null ? null : new HarmonyMethod(t, finalizer));
        }
        catch (Exception e) { capi.Logger.Warning("[cyridex] clientperf: патч {0} не встал: {1}", m.Name, e.Message); }
    }

    /// <summary>
    /// Only patches under this mod's Harmony id are removed, and tracked state is cleared so
    /// nothing refers to the old session.
    /// </summary>
    public override void Dispose()
    {
        if (harmony != null) { harmony.UnpatchAll(HarmonyId); harmony = null; }
        lock (talkers) talkers.Clear();
        posOf.Clear();
    }

    // ------------------------------------------------------------------ talk

    class Talker { public DummyRenderer R; public EntityTalkUtil T; public int Misses; }
    /// <summary>
    /// Guarded by a lock in the register postfix, the sweep and Dispose.
    /// </summary>
    static readonly List<Talker> talkers = new();
    static readonly Dictionary<Type, Func<object, BlockPos>> posOf = new();
    static FieldInfo fStopped, fSliding, fTalkEntity;

    /// <summary>После тика речи очищает список остановленных скользящих звуков.</summary>
    public static void TalkTickPostfix(EntityTalkUtil __instance)
    {
        if (!Talk) return;
        // After each talk render tick, the stopped-sounds list is emptied in place and its length
        // is added to the counter.
        if (fStopped.GetValue(__instance) is IList l && l.Count > 0) { TalkCleared += l.Count; l.Clear(); }
    }

    public static void RegisterRendererPostfix(IRenderer renderer, EnumRenderStage stage)
    {
        // Only Before-stage DummyRenderers whose action delegate targets an EntityTalkUtil are
        // tracked; any other DummyRenderer is ignored.
        if (stage != EnumRenderStage.Before || renderer is not DummyRenderer dr || dr.action?.Target is not EntityTalkUtil talk) return;
        lock (talkers) talkers.Add(new Talker { R = dr, T = talk });
    }

    /// <summary>Сущность мертва, если её нет среди загруженных или там уже другой экземпляр;
    /// рендерер снимается после трёх промахов подряд, когда скользящие слоги доиграли.</summary>
    static void TalkSweep(float _)
    {
        if (!Talk || capi?.World == null) return;
        List<Talker> dead = null;
        lock (talkers)
        {
            // Iterating backwards keeps RemoveAt from skipping the next entry.
            for (int i = talkers.Count - 1; i >= 0; i--)
            {
                var t = talkers[i];
                var e = fTalkEntity.GetValue(t.T) as Entity;
                // An entity counts as alive only if the loaded entity with its id is the very same
                // instance. A reloaded entity with the same id counts as a miss.
                if (e != null && capi.World.LoadedEntities.TryGetValue(e.EntityId, out var ep) && ReferenceEquals(ep, e)) { t.Misses = 0; continue; }
                // The first and second misses keep the entry. At the third consecutive miss (about
                // 6 s at 2000 ms) it is removed, unless sliding sounds are still listed; in that
                // case it waits for the first sweep that finds the list empty.
                if (++t.Misses < 3 || (fSliding.GetValue(t.T) as IList)?.Count > 0) continue;
                (dead ??= new()).Add(t);
                talkers.RemoveAt(i);
            }
        }
        if (dead == null) return;
        // Renderers are unregistered outside the lock, using the stage they were registered for.
        foreach (var t in dead) { capi.Event.UnregisterRenderer(t.R, EnumRenderStage.Before); TalkRemoved++; }
    }

    // ---------------------------------------------------------- nest / redraw

    static FieldInfo fTf;
    static MethodInfo mMeshKey;
    /// <summary>
    /// Thread-static, so a deserialization on another thread never sees this thread's pending box.
    /// </summary>
    [ThreadStatic] static BlockEntityHenBox pendingBox;
    [ThreadStatic] static string pendingKey;

    /// <summary>Ключ содержимого гнезда: блок и меш-ключи отображаемых предметов.</summary>
    static string NestKey(BlockEntityDisplay be)
    {
        InventoryBase inv = be.Inventory;
        // A null key means no comparison, so the redraw runs normally.
        if (inv == null || be.Block == null) return null;
        var sb = new System.Text.StringBuilder().Append(be.Block.Id);
        // Only displayed slots count. For example, block id 7 with the middle of three slots empty
        // gives "7|c:id:key|-|c:id:key".
        int cnt = Math.Min(be.DisplayedItems, inv.Count);
        for (int i = 0; i < cnt; i++)
        {
            ItemSlot s = inv[i];
            sb.Append('|');
            // Empty or unresolved slots all become "-", so they compare equal and no mesh key is
            // requested for them.
            if (s.Empty || s.Itemstack.Collectible?.Code == null) { sb.Append('-'); continue; }
            sb.Append((int)s.Itemstack.Class).Append(':').Append(s.Itemstack.Collectible.Id).Append(':')
                .Append((string)mMeshKey.Invoke(be, new object[] { s }));
        }
        return sb.ToString();
    }

    public static void NestFromTreePrefix(BlockEntityHenBox __instance)
    {
        // State is reset first so a key from an earlier call can never leak into this one.
        pendingBox = null; pendingKey = null;
        try
        {
            if (!Nest || __instance.Api?.Side != EnumAppSide.Client || __instance.Inventory == null) return;
            pendingKey = NestKey(__instance);
            if (pendingKey != null) pendingBox = __instance;
        }
        catch { pendingBox = null; }
    }

    /// <summary>
    /// The exception is returned unchanged; the finalizer only clears state.
    /// </summary>
    public static Exception NestFromTreeFinalizer(Exception __exception)
    {
        pendingBox = null; pendingKey = null;
        return __exception;
    }

    public static bool NestRedrawPrefix(BlockEntityDisplay __instance)
    {
        try
        {
            if (pendingBox == null || !ReferenceEquals(__instance, pendingBox)) return true;
            // Null tfMatrices means no transforms exist yet, so the redraw must run to build them.
            if (fTf.GetValue(__instance) == null) { NestPassed++; return true; }
            // Returning false skips the original redraw only when the contents key is unchanged.
            if (NestKey(__instance) == pendingKey) { NestSkipped++; return false; }
            NestPassed++;
            return true;
        }
        catch { return true; }
    }

    // ---------------------------------------------------------------- firepit

    static FieldInfo fFireMesh, fFireDefTf;
    /// <summary>
    /// Тот же предмет на костре — тот же меш: готовая ссылка переиспользуется,
    /// меняются только трансформация и стек.
    /// </summary>
    public static bool FireSetContentsPrefix(FirepitContentsRenderer __instance, ItemStack newContentStack, ModelTransform transform)
    {
        try
        {
            // Only item stacks with a resolved Item qualify; blocks and null stacks take the
            // original path.
            if (!Firepit || newContentStack == null || newContentStack.Class != EnumItemClass.Item || newContentStack.Item == null) return true;
            // A mesh is reused only when no contentStackRenderer is active and the previous
            // content is the same Item instance.
            if (__instance.contentStackRenderer != null || __instance.ContentStack?.Item != newContentStack.Item) return true;
            // The cached mesh reference must still exist and not be disposed.
            if (!(fFireMesh.GetValue(__instance) is MultiTextureMeshRef mr) || mr.Disposed) return true;
            // A null transform falls back to defaultTransform; EnsureDefaultValues then fills its
            // unset values.
            __instance.Transform = transform ?? (ModelTransform)fFireDefTf.GetValue(__instance);
            __instance.Transform.EnsureDefaultValues();
            __instance.ContentStack = newContentStack;
            FireReused++;
            return false;
        }
        catch { return true; }
    }

    // ------------------------------------------ frustum culled block-entity renderers

    static FieldInfo fLabelTex;

    /// <summary>Рендерер блока вне поля зрения камеры не рисуется.</summary>
    public static bool CullPrefix(object __instance, EnumRenderStage stage)
    {
        // Only the Opaque stage is culled; other stages always run.
        if (!Cull || stage != EnumRenderStage.Opaque) return true;
        try
        {
            // A firepit drawn through a contentStackRenderer is always left to render.
            if (__instance is FirepitContentsRenderer fr && fr.contentStackRenderer != null) return true;
            // Chest labels are culled only once their texture is loaded.
            if (__instance is ChestLabelRenderer && (fLabelTex == null || fLabelTex.GetValue(__instance) == null)) return true;
            if (!posOf.TryGetValue(__instance.GetType(), out var get)) return true;
            BlockPos p = get(__instance);
            if (p == null) return true;
            // A sphere of radius 2 around the block centre is tested, using InternalY for height.
            if (capi.Render.DefaultFrustumCuller.SphereInFrustum(p.X + 0.5, p.InternalY + 0.5, p.Z + 0.5, 2)) { Drawn++; return true; }
            Culled++;
            return false;
        }
        catch { return true; }
    }

    // ----------------------------------------------- grounded storage heaps

    static FieldInfo fGsBe, fGsAccum;

    public static bool GroundCullPrefix(GroundStorageRenderer __instance, EnumRenderStage stage)
    {
        if (!Cull || stage != EnumRenderStage.Opaque) return true;
        try
        {
            // A heap is culled only with a block entity present and an accumDelta of exactly zero;
            // any other value leaves it drawing.
            if (!(fGsBe.GetValue(__instance) is BlockEntity be) || (float)fGsAccum.GetValue(__instance) != 0) return true;
            var p = be.Pos;
            if (capi.Render.DefaultFrustumCuller.SphereInFrustum(p.X + 0.5, p.InternalY + 0.5, p.Z + 0.5, 2)) { Drawn++; return true; }
            Culled++;
            return false;
        }
        catch { return true; }
    }

    /// <summary>
    /// Перед последовательной загрузкой звуков незагруженные звуки подгружаются
    /// в двух фоновых потоках.
    /// </summary>
    public static void SoundsPrefix(object game)
    {
        try
        {
            if (!Sound) return;
            var cs = AccessTools.TypeByName("Vintagestory.Client.NoObf.ClientSettings");
            // Preloading is skipped when OptimizeRamMode is 2 or higher.
            if (cs == null || (int)AccessTools.Property(cs, "OptimizeRamMode").GetValue(null) >= 2) return;
            var temp = AccessTools.Field(AccessTools.TypeByName("Vintagestory.Client.ScreenManager"), "soundAudioDataAsyncLoadTemp")?.GetValue(null) as IDictionary;
            var fDisposed = game == null ? null : AccessTools.Field(game.GetType(), "disposed");
            if (temp == null) return;
            var work = new List<object>();
            FieldInfo fLoaded = null;
            MethodInfo mLoad = null;
            foreach (DictionaryEntry e in temp)
            {
                if (e.Value == null) continue;
                // Loaded and Load are resolved from the first non-null entry and reused for all;
                // if either is missing, nothing is preloaded.
                fLoaded ??= AccessTools.Field(e.Value.GetType(), "Loaded");
                mLoad ??= AccessTools.Method(e.Value.GetType(), "Load", Type.EmptyTypes);
                if (fLoaded == null || mLoad == null) return;
                if ((int)fLoaded.GetValue(e.Value) == 0) work.Add(e.Value);
            }
            if (work.Count == 0) return;
            // Starting at -1 makes the first Increment yield 0. With three items, the two threads
            // claim indices 0, 1 and 2 once each, and the fourth increment returns 3, which stops
            // both.
            int next = -1;
            for (int i = 0; i < 2; i++) new Thread(() =>
            {
                try
                {
                    int idx;
                    while ((idx = Interlocked.Increment(ref next)) < work.Count)
                    {
                        // Workers stop as soon as the game object reports disposed.
                        if (fDisposed != null && (bool)fDisposed.GetValue(game)) return;
                        // Loaded is rechecked because the sequential loader may already have
                        // loaded the entry. Only a Load that returns true is counted.
                        if ((int)fLoaded.GetValue(work[idx]) == 0 && (bool)mLoad.Invoke(work[idx], null))
                            Interlocked.Increment(ref SoundsPreloaded);
                    }
                }
                catch (Exception ex) { try { capi?.Logger.Warning("[cyridex] clientperf: подгрузка звуков: {0}", ex.Message); } catch { } }
            }) { IsBackground = true, Priority = ThreadPriority.BelowNormal, Name = "LH sounds preload " + i }.Start();
        }
        catch (Exception e) { try { capi?.Logger.Warning("[cyridex] clientperf: подгрузка звуков: {0}", e.Message); } catch { } }
    }

    // ---------------------------------------------------------------- report

    public static void ResetCounters()
    {
        // Zeros the counters listed here.
        TalkCleared = TalkRemoved = NestSkipped = NestPassed = FireReused = Culled = Drawn = 0;
    }

    /// <summary>
    /// Reads the counters and talker count without locking, so the figures are a snapshot that may
    /// lag concurrent updates.
    /// </summary>
    public static string Report()
    {
        return $"\nКлиент: речь — очищено слогов {TalkCleared}, снято рендереров {TalkRemoved} (следим за {talkers.Count}); гнёзда — без перерисовки {NestSkipped}, перерисовано {NestPassed}; "
            + $"костёр — меш переиспользован {FireReused}; отсечение — не нарисовано {Culled}, нарисовано {Drawn}; звуков подгружено заранее {SoundsPreloaded}. "
            + $"Вкл: talk {On(Talk)}, nest {On(Nest)}, firepit {On(Firepit)}, cull {On(Cull)}, sound {On(Sound)}";
    }

    static string On(bool b) => b ? "да" : "нет";
}
