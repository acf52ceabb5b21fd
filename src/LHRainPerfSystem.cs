/*
 * Answers the open-sky distance query on the client with a search that reuses per-thread flat
 * arrays instead of allocating a queue and a set on every call. StartClientSide finds the engine
 * method by name and installs Prefix. Prefix hands each call to Fast and, on every 64th call of a
 * thread, also runs Vanilla and keeps Vanilla's answer if the two differ. Per-thread scratch state
 * (seen, queue, pass, tmp, tick, busy) lets several threads search at once without sharing
 * buffers. The counters are read by Report and zeroed by ResetCounters.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using HarmonyLib;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace CyriDex
{
    public class LHRainPerfSystem : ModSystem
    {
        /// <summary>
        /// When false, Prefix lets every call through to the engine method untouched; volatile so a
        /// change made on one thread is seen by the others.
        /// </summary>
        public static volatile bool On = true;

        private const string HarmonyId = "cyridex.rainperf";
        private static Harmony harmony;
        private static ICoreClientAPI capi;

        /// <summary>
        /// Running totals: searches answered by Fast, how many of those were also run through
        /// Vanilla, and how many of those disagreed.
        /// </summary>
        public static long Calls, Checked, Mismatch;
        /// <summary>
        /// Counts mismatches since the last reset; only the first one is logged.
        /// </summary>
        private static int warned;
        /// <summary>
        /// Set while Prefix is working on this thread, so a nested call to the patched method goes
        /// to the engine body.
        /// </summary>
        [ThreadStatic] private static bool busy;

        /// <summary>
        /// Per-thread search buffers: seen holds the pass number at which each packed cell was last
        /// visited, and queue holds packed cells waiting to be expanded.
        /// </summary>
        [ThreadStatic] private static int[] seen, queue;
        [ThreadStatic] private static int pass;
        [ThreadStatic] private static BlockPos tmp;
        [ThreadStatic] private static int tick;

        public override bool ShouldLoad(EnumAppSide side)
        {
            return PerfGate.Load(side) && side == EnumAppSide.Client;
        }

        public override double ExecuteOrder() { return 0.05; }

        public override void StartClientSide(ICoreClientAPI api)
        {
            capi = api;
            // The Harmony instance is static, so a second client start does not patch twice.
            if (harmony != null) return;
            Type t = AccessTools.TypeByName("Vintagestory.Common.BlockAccessorBase");
            MethodInfo m = t == null ? null : AccessTools.DeclaredMethod(t, "GetDistanceToRainFall", new Type[] { typeof(BlockPos), typeof(int), typeof(int) });
            if (m == null)
            {
                api.Logger.Warning("[cyridex] rainperf: метод движка не найден — rainfall выключен");
                return;
            }
            harmony = new Harmony(HarmonyId);
            try
            {
                harmony.Patch(m, prefix: new HarmonyMethod(typeof(LHRainPerfSystem), nameof(Prefix)));
            }
            catch (Exception e)
            {
                api.Logger.Warning("[cyridex] rainperf: патч не встал: {0}", e.Message);
                // Removes whatever part of the patch may already have been applied under this id.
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
            capi = null;
        }

        // Запускается на каждом обращении ветра. True — зовётся родной метод, False — результат уже посчитан.
        public static bool Prefix(object __instance, BlockPos pos, int horziontalSearchWidth, int verticalSearchWidth, ref int __result)
        {
            // Widths outside 1..64 are left to the engine; the cap also bounds Fast's buffers,
            // which need (2h-1)²(2v-1) ints, about 2 million each at 64 and 64.
            if (!On || busy || pos == null) return true;
            IBlockAccessor ba = __instance as IBlockAccessor;
            if (ba == null) return true;
            int h = horziontalSearchWidth, v = verticalSearchWidth;
            if (h < 1 || v < 1 || h > 64 || v > 64) return true;  // уйдёт родному телу со своей бедой

            busy = true;
            try
            {
                __result = Fast(ba, pos, h, v);
                Interlocked.Increment(ref Calls);
                // tick is per thread, so each thread cross-checks its own 64th, 128th and later
                // calls; for example tick going from 63 to 64 gives 64 & 63 = 0.
                if ((++tick & 63) == 0)
                {
                    Interlocked.Increment(ref Checked);
                    int old = Vanilla(ba, pos, h, v);
                    if (old != __result)
                    {
                        Interlocked.Increment(ref Mismatch);
                        if (Interlocked.Increment(ref warned) == 1)
                            capi?.Logger.Warning("[cyridex] rainperf: расхождение с ванилью у {0} ({1},{2}): {3} против {4}", pos, h, v, __result, old);
                        // On disagreement the reference answer wins, so a checked call never
                        // returns a value that differs from Vanilla.
                        __result = old;
                    }
                }
                // Returning false makes Harmony skip the engine method and hand back __result.
                return false;
            }
            catch
            {
                return true;  // что-то не то — посчитает родное тело
            }
            finally
            {
                // Cleared in finally so an exception does not leave this thread routed to the
                // engine method for good.
                busy = false;
            }
        }

        // Поиск по ванильной волне в плоских массивах: очередь наперёд по порядку узлов, метка посещения — счётчиком, а не заполнением массива.
        public static int Fast(IBlockAccessor ba, BlockPos pos, int h, int v)
        {
            // A position at or above the rain map height is already open sky, so the distance is
            // 0.
            if (ba.GetRainMapHeightAt(pos) <= pos.Y) return 0;
            // The search box spans offsets -(h-1)..h-1 in x and z and -(v-1)..v-1 in y; for
            // example h=2, v=2 gives W=3, S=3 and 27 cells.
            int W = 2 * h - 1, S = 2 * v - 1, size = W * W * S;
            if (seen == null || seen.Length < size)
            {
                seen = new int[size];
                // One extra slot: the origin is enqueued without being marked, so a neighbour can
                // reach and enqueue it again, giving at most size+1 entries.
                queue = new int[size + 1];
                pass = 0;
            }
            // Bumping pass invalidates all old marks without clearing the array. A fresh or
            // cleared array holds zeros and mark is at least 1, so no cell starts out as seen.
            // Just before overflow the array is wiped and counting restarts at 1.
            if (++pass == int.MaxValue) { Array.Clear(seen, 0, seen.Length); pass = 1; }
            int mark = pass;

            // One reused BlockPos per thread avoids an allocation per visited cell; its dimension
            // is reset because a previous call may have used another one.
            BlockPos b = tmp ?? (tmp = new BlockPos(0));
            b.dimension = pos.dimension;
            int ox = pos.X, oy = pos.Y, oz = pos.Z;
            int q = 0, qn = 0;
            queue[qn++] = Pack(0, 0, 0, h, v, W);

            BlockFacing[] faces = BlockFacing.ALLFACES;
            while (q < qn)
            {
                int code = queue[q++];
                // Unpacks Pack's layout: x is the lowest base-W digit, z the next and y the rest.
                // With h=v=2, code 13 gives 13%3-1=0, 13/3%3-1=0 and 13/9-1=0, which is the
                // origin.
                int dx = code % W - (h - 1), dz = code / W % W - (h - 1), dy = code / (W * W) - (v - 1);
                for (int f = 0; f < 6; f++)
                {
                    BlockFacing face = faces[f];
                    Vec3i n = face.Normali;
                    int nx = dx + n.X, ny = dy + n.Y, nz = dz + n.Z;
                    int nh = Math.Abs(nx) + Math.Abs(nz), nv = Math.Abs(ny);
                    // The horizontal Manhattan distance and |y| must stay below the widths; this
                    // also keeps every offset inside the box, so Pack never goes out of range.
                    if (nh >= h || nv >= v) continue;
                    int id = Pack(nx, ny, nz, h, v, W);
                    if (seen[id] == mark) continue;
                    seen[id] = mark;
                    b.Set(ox + nx, oy + ny, oz + nz);
                    Block bl = ba.GetBlock(b);
                    // A cell blocks the wave if either side across the step is solid or holds back
                    // sunlight.
                    if (bl.SideSolid[face.Index] || bl.SideSolid[face.Opposite.Index]) continue;
                    if (bl.GetRetention(b, face, EnumRetentionType.Sunlight) != 0) continue;
                    if (bl.GetRetention(b, face.Opposite, EnumRetentionType.Sunlight) != 0) continue;
                    // Returns the horizontal plus vertical distance of the first open-sky cell
                    // found in breadth-first order.
                    if (ba.GetRainMapHeightAt(b) <= oy + ny) return nh + nv;
                    queue[qn++] = id;
                }
            }
            // 99 means no open-sky cell lies within the search widths; Vanilla returns the same
            // value.
            return 99;
        }

        // Упаковка тройки радиусов в одно слово: каждый по x(2h-1) y(2v-1) z(2h-1) хватает.
        private static int Pack(int dx, int dy, int dz, int h, int v, int W)
        {
            // Example with h=v=2 and W=3: offset (0,0,0) packs to ((0+1)*3+(0+1))*3+(0+1)=13, the
            // centre of the box.
            return ((dy + (v - 1)) * W + (dz + (h - 1))) * W + (dx + (h - 1));
        }

        // Слово за словом тот же обход, что в движке.
        public static int Vanilla(IBlockAccessor ba, BlockPos pos, int horziontalSearchWidth, int verticalSearchWidth)
        {
            if (ba.GetRainMapHeightAt(pos) <= pos.Y) return 0;

            // Same visit rules and neighbour order as Fast, but it allocates a Queue and a HashSet
            // on every call, which makes it the reference result for the periodic check.
            BlockPos tp = new BlockPos(pos.dimension);
            Queue<Vec3i> queue = new Queue<Vec3i>();
            HashSet<Vec3i> checkedSearchBlocks = new HashSet<Vec3i>();
            queue.Enqueue(new Vec3i(pos.X, pos.Y, pos.Z));

            while (queue.Count > 0)
            {
                Vec3i cur = queue.Dequeue();
                for (int i = 0; i < 6; i++)
                {
                    BlockFacing facing = BlockFacing.ALLFACES[i];
                    Vec3i newpos = new Vec3i(cur.X + facing.Normali.X, cur.Y + facing.Normali.Y, cur.Z + facing.Normali.Z);
                    int dhor = Math.Abs(newpos.X - pos.X) + Math.Abs(newpos.Z - pos.Z);
                    int dver = Math.Abs(newpos.Y - pos.Y);

                    if (dhor >= horziontalSearchWidth || dver >= verticalSearchWidth || checkedSearchBlocks.Contains(newpos)) continue;

                    checkedSearchBlocks.Add(newpos);

                    tp.Set(newpos.X, newpos.Y, newpos.Z);
                    Block block = ba.GetBlock(tp);

                    if (block.SideSolid[facing.Index] || block.SideSolid[facing.Opposite.Index]) continue;
                    if (block.GetRetention(tp, facing, EnumRetentionType.Sunlight) != 0) continue;
                    if (block.GetRetention(tp, facing.Opposite, EnumRetentionType.Sunlight) != 0) continue;

                    if (ba.GetRainMapHeightAt(tp) <= newpos.Y) return dhor + dver;

                    queue.Enqueue(newpos);
                }
            }
            return 99;
        }

        /// <summary>
        /// Also resets warned so the next mismatch is logged again.
        /// </summary>
        public static void ResetCounters() { Calls = Checked = Mismatch = 0; warned = 0; }

        public static string Report()
        {
            // Formats the counters and the On flag into one line of text.
            return string.Format("Поиск открытого неба (ветер у травы): посчитано без мусора {0}, сверено с ванилью {1}, расхождений {2}. Вкл: rainfall {3}",
                Calls, Checked, Mismatch, On ? "да" : "нет");
        }
    }
}
