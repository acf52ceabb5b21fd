/*
 * Patches the client's render and animation code through Harmony so that work whose result would
 * not be seen is skipped. StartClientSide installs each patch on its own; when a target method or
 * field is missing, it logs a warning and leaves that feature off. The static flags switch each
 * patch at runtime, and the counters record what was skipped or done. The render prefixes test a
 * sphere around the object against the default frustum culler, or against the shadow range first,
 * and return false to skip the original draw. The boat collision prefix and postfix share a
 * per-behavior cache through Harmony's __state, and the animation prefix keeps a per-manager store
 * of skipped frame time.
 */
#nullable disable

using System;
using System.Collections.Generic;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using HarmonyLib;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;

namespace CyriDex
{
    /// Клиент — пропуск лишней работы: анимированные блоки и их тени вне поля зрения,
    /// вороты колодцев, повторные проверки столкновений лодок, позы далёких существ.
    public class LHAnimPerfSystem : ModSystem
    {
        const string HarmonyId = "cyridex.animperf";
        static Harmony harmony;
        static ICoreClientAPI capi;

        /// <summary>
        /// The patched methods read these flags on every call, so switching one takes effect on the
        /// next call without unpatching.
        /// </summary>
        public static volatile bool Cull = true, Winch = true, ShipColl = true,
            AnimShadow = true, ShadowMat = true;
        // 0 — ванильный темп; иначе дистанция, за которой позы считаются реже
        public static readonly string[] LodModes =
        { "off", "b12", "b16", "b24", "b32", "b48", "b64", "b96", "b128" };
        /// <summary>
        /// Indexed by Lod, in step with LodModes; for example Lod 3 ("b24") gives 24 blocks.
        /// </summary>
        static readonly int[] LodDist = { 0, 12, 16, 24, 32, 48, 64, 96, 128 };
        public static int Lod { get; private set; }
        static string lodBroken;                      // причина, если animlod не встал
        public static string LodLocked => lodBroken;
        /// <summary>
        /// Out-of-range values are ignored, so Lod always indexes both LodModes and LodDist.
        /// </summary>
        public static void SetLod(int v) { if (v >= 0 && v < LodModes.Length) Lod = v; }

        /// <summary>
        /// The patched methods increment these directly, with no atomics.
        /// </summary>
        public static long CullSkipped, CullDrawn, WinchSkipped,
            LodSkipped, LodRun, ShipSkipped, ShipRun,
            ShadowSkipped, ShadowDrawn;
        public static int ShadowMatSites;

        // своя матрица на поток вместо нового float[16] на каждый кадр
        [ThreadStatic] static float[] shadowMat;

        static readonly AccessTools.FieldRef<AnimatableRenderer, Vec3d> arPos =
            AccessTools.FieldRefAccess<AnimatableRenderer, Vec3d>("pos");
        /// <summary>
        /// These are bound only when the winch renderer type and both of its fields exist, and
        /// WinchPrefix is patched only in that case, so it never runs with them null.
        /// </summary>
        static AccessTools.FieldRef<object, object> wWinch;
        static AccessTools.FieldRef<object, float> wDepth;

        public override bool ShouldLoad(EnumAppSide side) => PerfGate.Load(side) && side == EnumAppSide.Client;
        public override double ExecuteOrder() => 0.05;

        public override void StartClientSide(ICoreClientAPI api)
        {
            capi = api;
            // Harmony and the patches are static, so a repeated client start keeps the existing
            // patches and only refreshes capi.
            if (harmony != null) return;
            harmony = new Harmony(HarmonyId);
            var me = typeof(LHAnimPerfSystem);

            // Patches m with the prefix named pre on this class and returns whether it took; a
            // missing method or a failed patch is logged under the label what and leaves that
            // feature unpatched.
            bool TryPatch(System.Reflection.MethodBase m, string what, string pre)
            {
                if (m == null) { api.Logger.Warning(
                    "[cyridex] animperf: {0} — метод не найден, правка выключена", what); return false; }
                try { harmony.Patch(m, prefix: new HarmonyMethod(me, pre)); return true; }
                catch (Exception e) { api.Logger.Warning(
                    "[cyridex] animperf: {0} — патч не встал: {1}", what, e.Message); return false; }
            }

            var orf = AccessTools.DeclaredMethod(typeof(AnimatableRenderer),
                nameof(AnimatableRenderer.OnRenderFrame),
                new[] { typeof(float), typeof(EnumRenderStage) });
            TryPatch(orf, "animcull", nameof(AnimatablePrefix));

            // The transpiler targets the same OnRenderFrame as the cull prefix; exactly one
            // float[16] site is expected, and any other count, including zero, is logged.
            if (orf != null)
            {
                try { harmony.Patch(orf, transpiler: new HarmonyMethod(me, nameof(ShadowMatTranspiler))); }
                catch (Exception e) { api.Logger.Warning(
                    "[cyridex] animperf: shadowmat — патч не встал: {0}", e.Message); }
                if (ShadowMatSites != 1) api.Logger.Warning(
                    "[cyridex] animperf: shadowmat — мест new float[16] {0} (ждали 1)", ShadowMatSites);
            }

            // The type is resolved by name, so the winch patch applies only when that renderer is
            // loaded.
            var wt = AccessTools.TypeByName("HydrateOrDiedrate.Wells.Winch.WinchTopRenderer");
            if (wt != null)
            {
                if (AccessTools.Field(wt, "Winch") != null && AccessTools.Field(wt, "lastBucketDepth") != null)
                {
                    wWinch = AccessTools.FieldRefAccess<object>(wt, "Winch");
                    wDepth = AccessTools.FieldRefAccess<float>(wt, "lastBucketDepth");
                    TryPatch(AccessTools.DeclaredMethod(wt, "OnRenderFrame",
                        new[] { typeof(float), typeof(EnumRenderStage) }),
                      "winch", nameof(WinchPrefix));
                }
                else api.Logger.Warning(
                    "[cyridex] animperf: winch — код HydrateOrDiedrate другой, правка выключена");
            }

            // shipcoll: мульти-бокс лодки, пересчёт только при изменении yaw/позы
            var cb = AccessTools.DeclaredMethod(typeof(EntityBehaviorPassivePhysicsMultiBox),
                nameof(EntityBehaviorPassivePhysicsMultiBox.AdjustCollisionBoxesToYaw),
                new[] { typeof(float), typeof(bool), typeof(float) });
            // The prefix and postfix go on together because the postfix completes the cache entry
            // that the prefix hands over in __state.
            if (cb == null) api.Logger.Warning(
                "[cyridex] animperf: shipcoll — метод не найден, правка выключена");
            else try { harmony.Patch(cb, prefix: new HarmonyMethod(me, nameof(ShipCollPrefix)),
                                         postfix: new HarmonyMethod(me, nameof(ShipCollPostfix))); }
            catch (Exception e) { api.Logger.Warning(
                "[cyridex] animperf: shipcoll — патч не встал: {0}", e.Message); }

            // animlod: далёким существам позы считаются реже, пропущенный dt копится
            if (AccessTools.Field(typeof(AnimationManager), "entity") != null)
            {
                amEntity = AccessTools.FieldRefAccess<AnimationManager, Entity>("entity");
                // If the entity field or the OnClientFrame patch is missing, lodBroken holds a
                // localized reason, exposed through LodLocked.
                if (!TryPatch(AccessTools.DeclaredMethod(typeof(AnimationManager),
                        nameof(AnimationManager.OnClientFrame), new[] { typeof(float) }),
                        "animlod", nameof(AnimLodPrefix)))
                    lodBroken = Lang.Get("cyridex:perfui-agr-broken");
            }
            else lodBroken = Lang.Get("cyridex:perfui-agr-broken");
        }
        public override void Dispose()
        {
            // UnpatchAll with this id removes only these patches; clearing harmony lets a later
            // StartClientSide patch again.
            if (harmony != null) { harmony.UnpatchAll(HarmonyId); harmony = null; }
            capi = null;
        }

        static bool InView(double x, double y, double z, double r)
        {
            // With no culler available, everything counts as visible, so the fallback draws rather
            // than hides.
            var fc = capi?.Render?.DefaultFrustumCuller;
            return fc == null || fc.SphereInFrustum(x, y, z, r);
        }

        /// <summary>
        /// Returning false skips the original OnRenderFrame for this stage. Shadow stages use
        /// AnimShadow and the shadow box, while other stages use Cull and the view frustum; hidden
        /// renderers and any exception run the original.
        /// </summary>
        public static bool AnimatablePrefix(AnimatableRenderer __instance, EnumRenderStage stage)
        {
            bool shadow = stage == EnumRenderStage.ShadowFar || stage == EnumRenderStage.ShadowNear;
            if ((shadow ? !AnimShadow : !Cull) || !__instance.ShouldRender) return true;
            try
            {
                var p = arPos(__instance); if (p == null) return true;
                // The radius is 3 blocks times the largest scale, never less than 1, plus 2 when a
                // custom transform is set; for example, scales 1, 2 and 1.5 with a transform give
                // 3*2+2 = 8.
                double r = 3.0 * Math.Max(1f, Math.Max(__instance.ScaleX,
                    Math.Max(__instance.ScaleY, __instance.ScaleZ)))
                    + (__instance.CustomTransform != null ? 2 : 0);

                if (shadow)
                {
                    if (InShadowBox(p.X + 0.5, p.Y + 0.5, p.Z + 0.5, r)) { ShadowDrawn++; return true; }
                    ShadowSkipped++; return false;
                }
                if (InView(p.X + 0.5, p.Y + 0.5, p.Z + 0.5, r)) { CullDrawn++; return true; }
                CullSkipped++; return false;
            }
            catch { return true; }
        }

        /// <summary>
        /// Rejects first by horizontal distance from the player's truncated position, compared
        /// against the culler's shadow ranges widened by r, and then tests the sphere against the
        /// frustum; with shadowRangeX 64 and r 3, a centre 67 or more blocks away on X is rejected.
        /// </summary>
        static bool InShadowBox(double x, double y, double z, double r)
        {
            var fc = capi?.Render?.DefaultFrustumCuller;
            var plr = capi?.World?.Player?.Entity;
            if (fc == null || plr == null) return true;
            if (Math.Abs((int)plr.Pos.X - x) >= fc.shadowRangeX + r) return false;
            if (Math.Abs((int)plr.Pos.Z - z) >= fc.shadowRangeZ + r) return false;
            return fc.SphereInFrustum(x, y, z, r);
        }

        // замена new float[16]: при выключенной правке — новый массив, иначе матрица потока
        public static float[] ShadowMatrix() =>
            !ShadowMat ? new float[16] : (shadowMat ?? (shadowMat = new float[16]));

        /// ldc 16 + newarr System.Single без меток → вызов ShadowMatrix.
        public static IEnumerable<CodeInstruction> ShadowMatTranspiler(IEnumerable<CodeInstruction> instr)
        {
            var list = new List<CodeInstruction>(instr);
            var get = AccessTools.Method(typeof(LHAnimPerfSystem), nameof(ShadowMatrix));
            int sites = 0;
            // Scans adjacent pairs for a load of 16 followed by an unlabelled newarr of float.
            // Labels and exception blocks move from the load to the call so that branches and try
            // regions still start there, and the newarr is removed because the call already leaves
            // a float[] on the stack.
            for (int i = 0; i + 1 < list.Count; i++)
                if (list[i].LoadsConstant(16) && list[i + 1].opcode == OpCodes.Newarr
                    && list[i + 1].operand is Type t && t == typeof(float)
                    && list[i + 1].labels.Count == 0)
                {
                    list[i] = new CodeInstruction(OpCodes.Call, get)
                        .MoveLabelsFrom(list[i]).MoveBlocksFrom(list[i]);
                    list.RemoveAt(i + 1);
                    sites++;
                }
            // Harmony runs the transpiler again whenever it rebuilds the method, so each run sets
            // the count rather than adding to it.
            ShadowMatSites = sites;
            return list;
        }

        public static bool WinchPrefix(object __instance, EnumRenderStage stage)
        {
            // Only the Opaque stage is culled; other stages and any failure run the original.
            if (!Winch || stage != EnumRenderStage.Opaque) return true;
            try
            {
                var be = wWinch(__instance) as BlockEntity; if (be?.Pos == null) return true;
                // The sphere spans from the winch block down to the bucket: a depth of 9 becomes
                // 10, so the centre sits at p.Y+1-5 with a radius of 5+2 = 7.
                double depth = Math.Max(0f, wDepth(__instance)) + 1f;
                var p = be.Pos;
                if (InView(p.X + 0.5, p.Y + 1 - depth / 2, p.Z + 0.5, depth / 2 + 2)) return true;
                WinchSkipped++; return false;
            }
            catch { return true; }
        }

        /// <summary>
        /// Holds the position and yaw of the last check, its time in milliseconds, and whether it
        /// succeeded with the entity unmoved.
        /// </summary>
        public sealed class ShipC { public double X, Y, Z; public float Yaw; public long T; public bool Ok;}
        /// <summary>
        /// The weak table ties each entry to its behavior, so entries do not outlive the boats.
        /// </summary>
        static readonly ConditionalWeakTable<EntityBehaviorPassivePhysicsMultiBox, ShipC> ships = new();
        const long ShipRecheckMs = 500;

        /// <summary>
        /// Only pushing calls on the client are cached. If the last check succeeded with the same
        /// yaw and exactly the same position less than ShipRecheckMs ago, the original is skipped
        /// and reports true; otherwise the entry is reset and handed to the postfix.
        /// </summary>
        public static bool ShipCollPrefix(EntityBehaviorPassivePhysicsMultiBox __instance,
            bool push, float newYaw, ref bool __result, out ShipC __state)
        {
            __state = null;
            if (!ShipColl || !push) return true;
            try
            {
                var e = __instance.entity;
                if (e?.Api == null || e.Api.Side != EnumAppSide.Client) return true;
                var p = e.Pos; var s = ships.GetOrCreateValue(__instance);
                long now = e.World.ElapsedMilliseconds;
                // yaw и позиция не менялись, прошлая проверка удалась и свежая — повторять не нужно
                if (s.Ok && s.Yaw == newYaw && s.X == p.X && s.Y == p.Y && s.Z == p.Z
                    && now - s.T < ShipRecheckMs) { ShipSkipped++; __result = true; return false; }
                // Ok stays false until the postfix confirms success, so a throw or a false result
                // in the original never leaves a reusable entry.
                s.Ok = false; s.Yaw = newYaw; s.X = p.X; s.Y = p.Y; s.Z = p.Z; s.T = now;
                __state = s; ShipRun++;
            }
            catch { }
            return true;
        }
        public static void ShipCollPostfix(EntityBehaviorPassivePhysicsMultiBox __instance, bool __result, ShipC __state)
        {
            if (__state == null) return;
            try { var p = __instance.entity.Pos;
                // The position is compared again because the call may move the entity, and a moved
                // entity must not be reused as already checked.
                __state.Ok = __result && __state.X == p.X && __state.Y == p.Y && __state.Z == p.Z; }
            catch { __state.Ok = false; }
        }

        static AccessTools.FieldRef<AnimationManager, Entity> amEntity;
        /// <summary>
        /// Dt holds frame time saved from skipped frames, and N counts calls to decide which of
        /// them run.
        /// </summary>
        sealed class Acc { public float Dt; public int N; }
        static readonly ConditionalWeakTable<AnimationManager, Acc> accs = new();

        /// <summary>
        /// Comparing squared distances, an entity within d animates every frame, within 2d every
        /// 2nd frame, within 4d every 4th and beyond that every 8th. For example, with b24 an
        /// entity 60 blocks away gives 3600, which is above 2304 but not above 9216, so step 4.
        /// </summary>
        public static bool AnimLodPrefix(AnimationManager __instance, ref float dt)
        {
            int lod = Lod;
            if (lod <= 0 || capi == null) return true;
            try
            {
                var e = amEntity(__instance);
                var plr = capi.World?.Player?.Entity;
                if (e == null || plr == null || e == plr) return true;
                double d = LodDist[lod];
                var pe = plr.CameraPos;
                double dx = e.Pos.X - pe.X, dy = e.Pos.Y - pe.Y, dz = e.Pos.Z - pe.Z;
                double d2 = dx * dx + dy * dy + dz * dz;
                int step = d2 <= d * d ? 1 : d2 <= 4 * d * d ? 2 : d2 <= 16 * d * d ? 4 : 8;
                // N starts from the low three bits of the entity id, so entities at the same step
                // run on different frames.
                var a = accs.GetValue(__instance, _ => new Acc { N = (int)(e.EntityId & 7) });
                // Back within d, any saved time is added to this frame so that the animation
                // catches up.
                if (step == 1) { if (a.Dt > 0) { dt += a.Dt; a.Dt = 0; } return true; }
                // Skipped time accumulates with a cap of 0.5, so a run after a long gap advances
                // by at most dt plus 0.5.
                if (++a.N % step != 0) { a.Dt = Math.Min(a.Dt + dt, 0.5f); LodSkipped++; return false; }
                // The running frame gets its own dt plus everything saved, so animation progress
                // over time matches the vanilla pace.
                dt += a.Dt; a.Dt = 0; LodRun++; return true;
            }
            catch { return true; }
        }

        /// <summary>
        /// ShadowMatSites is left out because it records the patch result, not activity since the
        /// last reset.
        /// </summary>
        public static void ResetCounters()
        { CullSkipped = CullDrawn = ShadowSkipped = ShadowDrawn
            = WinchSkipped = ShipSkipped = ShipRun = LodSkipped = LodRun = 0; }
        /// <summary>
        /// Builds the status line from the current counters, flags and LodModes[Lod], reading the
        /// counters without locking.
        /// </summary>
        public static string Report()
        {
            return $"Анимированные блоки: вне поля зрения не нарисовано {CullSkipped}, "
                + $"нарисовано {CullDrawn}; вороты колодцев не нарисовано {WinchSkipped}; "
                + $"лодки: проверок столкновений пропущено {ShipSkipped}, сделано {ShipRun}; "
                + $"тени анимированных блоков: не нарисовано {ShadowSkipped}, нарисовано {ShadowDrawn}; "
                + $"далёкие существа: поз пропущено {LodSkipped}, посчитано реже {LodRun}. "
                + $"Вкл: animcull {(Cull ? "да" : "нет")}, winch {(Winch ? "да" : "нет")}, "
                + $"shipcoll {(ShipColl ? "да" : "нет")}, animshadow {(AnimShadow ? "да" : "нет")}, "
                + $"shadowmat {(ShadowMat ? "да" : "нет")} (мест {ShadowMatSites}), "
                + $"animlod {LodModes[Lod]}";
        }
    }
}
