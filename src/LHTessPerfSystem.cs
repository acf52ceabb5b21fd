/*
 * While the engine fills a tesselated chunk part on a thread, clones of int and float custom mesh
 * data parts made on that thread are replaced by copies whose Values array is cut down to the used
 * length. PopPrefix and PopFinalizer bracket the engine method with a thread-static flag. The
 * Clone prefixes act only while that flag is set, so clones made elsewhere keep the engine
 * behaviour. StartClientSide checks that every engine member exists before patching anything, and
 * CopyTrimmed adds to counters that Report formats and ResetCounters clears.
 */
using System;
using System.Reflection;
using HarmonyLib;
using Vintagestory.API.Client;
using Vintagestory.API.Common;

namespace CyriDex
{
    // Перед отправкой готового чанка в обработку копия вторичных данных берётся на занятую часть сетки, остальное остаётся на выделенный объём.
    public class LHTessPerfSystem : ModSystem
    {
        /// <summary>
        /// Read at the start of each tesselation and again in each Clone prefix; false leaves all
        /// clones to the engine.
        /// </summary>
        public static volatile bool On = true;

        private const string HarmonyId = "cyridex.tessperf";
        private static Harmony harmony;
        public static long Trimmed, BytesSaved;
        /// <summary>
        /// True only on a thread currently inside the patched chunk method while On was set.
        /// </summary>
        [ThreadStatic] private static bool inTess;

        public override bool ShouldLoad(EnumAppSide side)
        {
            return PerfGate.Load(side) && side == EnumAppSide.Client;
        }

        public override double ExecuteOrder() { return 0.05; }

        public override void StartClientSide(ICoreClientAPI api)
        {
            if (harmony != null) return;
            Type ct = AccessTools.TypeByName("Vintagestory.Client.NoObf.ChunkTesselator");
            MethodInfo pop = ct == null ? null : AccessTools.DeclaredMethod(ct, "populateTesselatedChunkPart");
            MethodInfo ci = AccessTools.DeclaredMethod(typeof(CustomMeshDataPartInt), "Clone", Type.EmptyTypes);
            MethodInfo cf = AccessTools.DeclaredMethod(typeof(CustomMeshDataPartFloat), "Clone", Type.EmptyTypes);
            // The private field is checked up front because F<E> later reads fields by name.
            if (pop == null || ci == null || cf == null || AccessTools.Field(typeof(CustomMeshDataPart<int>), "customAllocationSize") == null)
            {
                api.Logger.Warning("[cyridex] tessperf: методы движка не найдены — tesstrim выключен");
                return;
            }
            harmony = new Harmony(HarmonyId);
            try
            {
                var t = typeof(LHTessPerfSystem);
                harmony.Patch(pop, prefix: new HarmonyMethod(t, nameof(PopPrefix)), finalizer: new HarmonyMethod(t, nameof(PopFinalizer)));
                harmony.Patch(ci, prefix: new HarmonyMethod(t, nameof(IntClonePrefix)));
                harmony.Patch(cf, prefix: new HarmonyMethod(t, nameof(FloatClonePrefix)));
            }
            catch (Exception e)
            {
                api.Logger.Warning("[cyridex] tessperf: патч не встал: {0}", e.Message);
                harmony.UnpatchAll(HarmonyId);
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

        public static void PopPrefix() { inTess = On; }
        /// <summary>
        /// Runs even when the engine method throws, so the flag is always cleared; returning the
        /// exception unchanged lets it propagate.
        /// </summary>
        public static Exception PopFinalizer(Exception __exception) { inTess = false; return __exception; }

        // Поля закрытого класса — по именам, один раз на дженерик-тип, дальше обычный доступ.
        private static class F<E>
        {
            /// <summary>
            /// Each accessor gives a writable reference to the private field, so CopyTrimmed can
            /// assign through it.
            /// </summary>
            public static readonly AccessTools.FieldRef<CustomMeshDataPart<E>, bool> Custom = AccessTools.FieldRefAccess<CustomMeshDataPart<E>, bool>("customAllocationSize");
            public static readonly AccessTools.FieldRef<CustomMeshDataPart<E>, int> Alloc = AccessTools.FieldRefAccess<CustomMeshDataPart<E>, int>("allocationSize");
        }
        private static void CopyTrimmed<E>(CustomMeshDataPart<E> src, CustomMeshDataPart<E> dst, int elemSize)
        {
            // The private fields are copied straight across, so the copy keeps the source's
            // allocation settings.
            F<E>.Custom(dst) = F<E>.Custom(src);
            F<E>.Alloc(dst) = F<E>.Alloc(src);
            dst.Count = src.Count;
            if (src.Values != null)
            {
                int len = Math.Min(src.Values.Length, Math.Max(Math.Max(src.Count, src.AllocationSize), 1)); // ванильная длина, верхний зажим настоящий: такие обвалы этим методом не чинятся
                // For example, Values.Length 4096 with Count and AllocationSize both 300 gives len
                // 300, so 3796 elements, or 15184 bytes, are never allocated; with Count and
                // AllocationSize both 0 the length is 1.
                E[] v = new E[len];
                Array.Copy(src.Values, v, Math.Min(len, src.Values.Length));
                dst.Values = v;
                // Counted only when the copy is actually shorter than the source.
                if (len < src.Values.Length) { Trimmed++; BytesSaved += (long)(src.Values.Length - len) * elemSize; }
            }
            // The interleave arrays are cloned, so the copy never shares them with the source.
            if (src.InterleaveSizes != null) dst.InterleaveSizes = (int[])src.InterleaveSizes.Clone();
            if (src.InterleaveOffsets != null) dst.InterleaveOffsets = (int[])src.InterleaveOffsets.Clone();
            dst.InterleaveStride = src.InterleaveStride;
            dst.Instanced = src.Instanced;
            dst.StaticDraw = src.StaticDraw;
            dst.BaseOffset = src.BaseOffset;
        }

        public static bool IntClonePrefix(CustomMeshDataPartInt __instance, ref CustomMeshDataPartInt __result)
        {
            if (!inTess || !On) return true;
            // A new part filled by CopyTrimmed is returned in place of the engine clone, and any
            // exception falls back to the engine Clone; int and float elements both take 4 bytes.
            try { CustomMeshDataPartInt d = new CustomMeshDataPartInt(); CopyTrimmed(__instance, d, 4); __result = d; return false; }
            catch { return true; }
        }

        public static bool FloatClonePrefix(CustomMeshDataPartFloat __instance, ref CustomMeshDataPartFloat __result)
        {
            if (!inTess || !On) return true;
            try { CustomMeshDataPartFloat d = new CustomMeshDataPartFloat(); CopyTrimmed(__instance, d, 4); __result = d; return false; }
            catch { return true; }
        }

        public static void ResetCounters() { Trimmed = BytesSaved = 0; }

        public static string Report()
        {
            // BytesSaved is divided as an integer, so the MB figure is rounded down.
            return string.Format("Чанки: доп. данных сеток скопировано по занятой части {0}, не выделено {1} МБ. Вкл: tesstrim {2}",
                Trimmed, BytesSaved / 1048576L, On ? "да" : "нет");
        }
    }
}
