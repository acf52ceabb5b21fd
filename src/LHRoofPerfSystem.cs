/*
 * Shrinks the mesh buffers that another mod's roof data type produces on the client and records
 * how much memory that saves. StartClientSide looks the type up by name and attaches MeshPostfix
 * after each of three methods that take an ITesselatorAPI and return MeshData; if the type is
 * absent, nothing is patched. MeshPostfix compacts each returned mesh when Compact is on and adds
 * to counters that Report formats and ResetCounters clears.
 */
using System;
using System.Reflection;
using System.Threading;
using HarmonyLib;
using Vintagestory.API.Client;
using Vintagestory.API.Common;

namespace CyriDex
{
    public class LHRoofPerfSystem : ModSystem
    {
        /// <summary>
        /// Read for every generated mesh; when false, meshes are only measured, so the before and
        /// after byte totals stay equal.
        /// </summary>
        public static volatile bool Compact = true;

        private const string HarmonyId = "cyridex.roofperf";
        private static Harmony harmony;
        private static ICoreClientAPI capi;

        /// <summary>
        /// Updated with Interlocked in MeshPostfix, since meshes can be generated on more than one
        /// thread.
        /// </summary>
        public static long Meshes, Verts, BytesBefore, BytesAfter;

        public override bool ShouldLoad(EnumAppSide side)
        {
            return PerfGate.Load(side) && side == EnumAppSide.Client;
        }

        public override void StartClientSide(ICoreClientAPI api)
        {
            capi = api;
            if (harmony != null) return;
            Type t = AccessTools.TypeByName("VSRoofing.AutoRoofData");
            // Without the type, harmony stays null, which also makes Report return an empty
            // string.
            if (t == null) return;
            harmony = new Harmony(HarmonyId);
            string[] names = { "GenerateRoofMesh", "GenerateFenceConnectMesh", "GeneratePlantMesh" };
            foreach (var n in names)
            {
                MethodInfo m = AccessTools.DeclaredMethod(t, n, new[] { typeof(ITesselatorAPI) });
                // A method with another signature or return type is skipped rather than patched,
                // so the remaining ones still get the postfix.
                if (m == null || m.ReturnType != typeof(MeshData))
                {
                    api.Logger.Warning("[cyridex] roofperf: {0} не найден (другая версия VS Roofing?) — пропущено", n);
                    continue;
                }
                try
                {
                    harmony.Patch(m, postfix: new HarmonyMethod(typeof(LHRoofPerfSystem), nameof(MeshPostfix)));
                }
                catch (Exception e)
                {
                    api.Logger.Warning("[cyridex] roofperf: патч {0} не встал: {1}", n, e.Message);
                }
            }
        }

        public override void Dispose()
        {
            if (harmony != null)
            {
                harmony.UnpatchAll(HarmonyId);
                harmony = null;
            }
        }

        public static void MeshPostfix(MeshData __result)
        {
            // Any exception is swallowed, so a failure here never propagates into the mesh
            // generation that called it.
            try
            {
                // Missing or empty meshes are neither touched nor counted.
                if (__result == null || __result.VerticesCount <= 0) return;
                long before = Bytes(__result);
                // The size is taken before compacting and measured again afterwards, so the
                // counters show the change.
                if (Compact) __result.CompactBuffers();
                Interlocked.Increment(ref Meshes);
                Interlocked.Add(ref Verts, __result.VerticesCount);
                Interlocked.Add(ref BytesBefore, before);
                Interlocked.Add(ref BytesAfter, Bytes(__result));
            }
            catch { }
        }

        private static long Bytes(MeshData m)
        {
            // Estimated array bytes: Rgba counts one byte per element, every other array four, and
            // a null array counts zero.
            return (m.xyz == null ? 0 : m.xyz.Length) * 4L +
                   (m.Uv == null ? 0 : m.Uv.Length) * 4L +
                   (m.Rgba == null ? 0 : m.Rgba.Length) +
                   (m.Flags == null ? 0 : m.Flags.Length) * 4L +
                   (m.Normals == null ? 0 : m.Normals.Length) * 4L +
                   (m.Indices == null ? 0 : m.Indices.Length) * 4L;
        }

        public static void ResetCounters() { Meshes = Verts = BytesBefore = BytesAfter = 0; }

        public static string Report()
        {
            if (harmony == null) return "";
            // Verts / 4 is shown as the face count, that is four vertices per face; 1048576 bytes
            // make one MB.
            return string.Format("Крыши (VS Roofing): собрано мешей {0}, граней {1}, память мешей {2:0.0} → {3:0.0} МБ; " +
                                 "обрезка массивов {4}. ",
                Meshes, Verts / 4, BytesBefore / 1048576.0, BytesAfter / 1048576.0, Compact ? "вкл" : "выкл");
        }
    }
}
