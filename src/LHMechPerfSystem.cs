/*
 * Skips building transform-buffer entries for mechanical power devices whose bounding sphere lies
 * outside the camera frustum. At client start, private members of MechBlockRenderer are bound
 * through reflection, and a Harmony prefix replaces its UpdateCustomFloatBuffer, but only for
 * renderer subclasses that use the base method. The prefix walks the rendered devices and asks
 * RadiusOf for each sphere radius. It writes only the visible devices into consecutive slots and
 * sets the drawn count to the number written. Radii are measured once per shape key from the shape
 * files and cached, and an unknown radius means the device is always drawn.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent.Mechanics;

namespace CyriDex
{
    /// <summary>
    /// Отсечение механизмов вне поля зрения. Буфер трансформов MechBlockRenderer
    /// собирается только для устройств, чья сфера попадает в пирамиду видимости.
    /// Радиус сферы берётся из фигуры устройства и запоминается по ключу фигуры.
    /// Если радиус неизвестен, устройство рисуется всегда.
    /// </summary>
    public class LHMechPerfSystem : ModSystem
    {
        const string HarmonyId = "cyridex.mechperf";
        static Harmony harmony;
        static ICoreClientAPI capi;
        /// <summary>
        /// Renderer subclasses whose buffer is filled by the base method. Only instances of these
        /// exact runtime types are culled; any other type runs the original unchanged.
        /// </summary>
        static readonly HashSet<Type> safeTypes = new HashSet<Type>();
        /// <summary>
        /// Radius in blocks per shape key, or -1 when it could not be measured. Entries are kept
        /// until Dispose.
        /// </summary>
        static readonly Dictionary<string, float> radiusByShape = new Dictionary<string, float>();
        static readonly Vec3f tmp = new Vec3f();

        /// <summary>
        /// When false, the prefix still sets the block count back to the full device count and lets
        /// the original build the buffer.
        /// </summary>
        public static volatile bool Mech = true;

        /// <summary>
        /// Running totals for Report, summed over every frame until ResetCounters.
        /// </summary>
        public static long Culled, Drawn;

        static AccessTools.FieldRef<MechBlockRenderer, Dictionary<BlockPos, IMechanicalPowerRenderable>> fDevices;
        static AccessTools.FieldRef<MechBlockRenderer, int> fQty;
        static Action<MechBlockRenderer, int, Vec3f, float, IMechanicalPowerRenderable> updateOne;

        public override bool ShouldLoad(EnumAppSide side) => PerfGate.Load(side) && side == EnumAppSide.Client;

        public override void StartClientSide(ICoreClientAPI api)
        {
            capi = api;
            // The API reference is refreshed before this check, so a repeated start keeps the
            // existing patch but uses the new API. Dispose nulls harmony so that patching can
            // happen again.
            if (harmony != null) return;
            try
            {
                var t = typeof(MechBlockRenderer);
                fDevices = AccessTools.FieldRefAccess<MechBlockRenderer, Dictionary<BlockPos, IMechanicalPowerRenderable>>("renderedDevices");
                fQty = AccessTools.FieldRefAccess<MechBlockRenderer, int>("quantityBlocks");
                var one = AccessTools.Method(t, "UpdateLightAndTransformMatrix",
                    new[] { typeof(int), typeof(Vec3f), typeof(float), typeof(IMechanicalPowerRenderable) });
                var buf = AccessTools.DeclaredMethod(t, "UpdateCustomFloatBuffer", Type.EmptyTypes);
                // If either method is missing, nothing is patched and devices keep drawing through
                // the original code.
                if (one == null || buf == null)
                {
                    api.Logger.Warning("[cyridex] mechperf: методы MechBlockRenderer не найдены — отсечение механизмов выключено");
                    return;
                }
                updateOne = AccessTools.MethodDelegate<Action<MechBlockRenderer, int, Vec3f, float, IMechanicalPowerRenderable>>(one);
                foreach (var sub in new[] {
                typeof(GenericMechBlockRenderer),
                typeof(AngledGearsBlockRenderer),
                typeof(AngledCageGearRenderer),
                typeof(TransmissionBlockRenderer),
                typeof(ClutchBlockRenderer),
                typeof(CreativeRotorRenderer) })
                {
                    // A subclass that declares its own UpdateCustomFloatBuffer fills the buffer
                    // itself, so it is left out of safeTypes and never culled.
                    if (AccessTools.DeclaredMethod(sub, "UpdateCustomFloatBuffer", Type.EmptyTypes) == null) safeTypes.Add(sub);
                    else api.Logger.Warning("[cyridex] mechperf: {0} собирает буфер сам — без отсечения", sub.Name);
                }
                harmony = new Harmony(HarmonyId);
                // The patch is applied only after every binding above succeeded, so the prefix
                // never runs with unbound delegates.
                harmony.Patch(buf, prefix: new HarmonyMethod(typeof(LHMechPerfSystem), nameof(BufferPrefix)));
            }
            catch (Exception exception) { api.Logger.Warning("[cyridex] mechperf: патч не встал: {0}", exception.Message); }
        }

        public override void Dispose()
        {
            harmony?.UnpatchAll(HarmonyId);
            harmony = null;
            safeTypes.Clear();
            radiusByShape.Clear();
            capi = null;
        }

        public static bool BufferPrefix(MechBlockRenderer __instance)
        {
            if (capi == null || !safeTypes.Contains(__instance.GetType())) return true;
            Dictionary<BlockPos, IMechanicalPowerRenderable> devices;
            try { devices = fDevices(__instance); } catch { return true; }
            if (devices == null) return true;
            // Restoring quantityBlocks matters because an earlier culled frame may have left it
            // smaller.
            if (!Mech) { fQty(__instance) = devices.Count; return true; }

            try
            {
                var cp = capi.World.Player.Entity.CameraPos;
                var cull = capi.Render.DefaultFrustumCuller;
                // slot advances only for visible devices, so they are packed into indices 0 to
                // slot-1 with no gaps.
                int slot = 0;
                foreach (var dev in devices.Values)
                {
                    var pos = dev.Position;
                    float r = RadiusOf(dev);
                    // A radius of -1 skips the frustum test, so the device is always drawn. The
                    // sphere is centred on the block centre at pos + 0.5.
                    if (r > 0 && !cull.SphereInFrustum(pos.X + .5, pos.InternalY + .5, pos.Z + .5, r))
                    { Culled++; continue; }
                    tmp.Set((float)(pos.X - cp.X), (float)(pos.InternalY - cp.Y), (float)(pos.Z - cp.Z));
                    // The angle is reduced modulo 2π, so 7.0 rad becomes about 0.717 rad. A
                    // negative angle keeps its sign.
                    updateOne(__instance, slot, tmp, dev.AngleRad % GameMath.TWOPI, dev);
                    slot++;
                    Drawn++;
                }
                // Returning false skips the original, so only the slot devices written here are
                // drawn.
                fQty(__instance) = slot;
                return false;
            }
            catch { try { fQty(__instance) = devices.Count; } catch { } return true; /* откат: целиком */ }
        }

        static float RadiusOf(IMechanicalPowerRenderable dev)
        {
            var cs = dev.Shape;
            if (cs?.Base == null) return -1f;
            // The key is the base location followed by "+" and each overlay base, so one base with
            // different overlays gets separate entries.
            string key = cs.Base.ToString();
            if (cs.Overlays != null) foreach (var o in cs.Overlays) key += "+" + o?.Base;
            if (radiusByShape.TryGetValue(key, out var memo)) return memo;
            float best = -1f;
            try
            {
                float r = ShapeRadius(cs);
                if (cs.Overlays != null) foreach (var o in cs.Overlays)
                {
                    float ro = ShapeRadius(o);
                    // One unmeasurable overlay makes the whole radius unknown, so the device is
                    // never culled.
                    if (ro < 0) { r = -1f; break; }
                    r = Math.Max(r, ro);
                }
                // Radii outside (0, 64) stay unknown. Otherwise one block of margin is added, with
                // a floor of 2: a measured 0.87 gives 2, and a measured 3 gives 4.
                if (r > 0 && r < 64) best = Math.Max(2f, r + 1f);
            }
            catch { best = -1f; }
            // Failures are cached too, so an unmeasurable shape is not reloaded every frame.
            radiusByShape[key] = best;
            return best;
        }

        static float ShapeRadius(CompositeShape cs)
        {
            if (cs?.Base == null) return -1f;
            var file = cs.Base.Clone().WithPathPrefixOnce("shapes/").WithPathAppendixOnce(".json");
            var shape = Shape.TryGet(capi, file);
            if (shape?.Elements == null) return -1f;
            // Shape units are 1/16 block, and 8,8,8 is the block centre. Take one element from
            // 0,0,0 to 16,16,16 with pivot 8,8,8: its reach is about 13.86, so the result is about
            // 0.87 block.
            double best = 0;
            var center = new Vec3d(8, 8, 8);
            foreach (var element in shape.Elements)
            {
                var (pivot, reach) = Bound(element, Vec3d.Zero);
                best = Math.Max(best, pivot.DistanceTo(center) + reach);
            }
            return (float)(best / 16.0);
        }

        // Центр вращения элемента и наибольшее расстояние от него до вершин куба
        // и дочерних элементов, умноженное на наибольший масштаб (не меньше 1).
        static (Vec3d pivot, double reach) Bound(ShapeElement e, Vec3d offset)
        {
            // A missing From becomes the origin, and a missing To collapses the box onto From. A
            // missing pivot sits at offset itself.
            var from = e.From ?? new double[3];
            var to = e.To ?? from;
            var pivot = e.RotationOrigin ?? new double[3];
            var center = new Vec3d(offset.X + pivot[0], offset.Y + pivot[1], offset.Z + pivot[2]);
            // This is the largest absolute axis scale, never below 1, so shrinking scales never
            // reduce the bound.
            double scale = Math.Max(1.0, Math.Max(Math.Abs(e.ScaleX), Math.Max(Math.Abs(e.ScaleY), Math.Abs(e.ScaleZ))));
            double extent = 0;
            // The three low bits of i choose From or To on each axis, which visits all eight box
            // corners.
            for (int i = 0; i < 8; i++)
            {
                var v = new Vec3d(
                    offset.X + ((i & 1) == 0 ? from[0] : to[0]),
                    offset.Y + ((i & 2) == 0 ? from[1] : to[1]),
                    offset.Z + ((i & 4) == 0 ? from[2] : to[2]));
                extent = Math.Max(extent, v.DistanceTo(center));
            }
            if (e.Children != null)
            {
                // Children are placed relative to the parent's From corner, so offsets accumulate
                // down the tree.
                var childOffset = new Vec3d(offset.X + from[0], offset.Y + from[1], offset.Z + from[2]);
                foreach (var kid in e.Children)
                {
                    var (c, r) = Bound(kid, childOffset);
                    // A child's reach is added to the distance of its pivot from this pivot,
                    // giving an upper bound for the whole child subtree.
                    extent = Math.Max(extent, c.DistanceTo(center) + r);
                }
            }
            return (center, extent * scale);
        }

        public static void ResetCounters() => Culled = Drawn = 0;

        public static string Report() =>
            $"\nМеханизмы: не посчитано вне взгляда {Culled}, нарисовано {Drawn} " +
            $"(видов с отсечением {safeTypes.Count}). Вкл: mech {(Mech ? "да" : "нет")}";
    }
}
