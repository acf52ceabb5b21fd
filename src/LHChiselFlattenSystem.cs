/*
 * Turns chiseled blocks that are still a solid single-material cube back into the plain block they
 * were carved from, on the server only. Loading a chunk column queues the positions of its chisel
 * block entities, and a 200 ms tick listener drains up to PerTick of them per call. Each one is
 * re-checked and passed to Target, which yields the plain block or null with a reason.
 * IsSafeMaterial then accepts the result, caching its verdict per block id. Static counters record
 * every outcome for the log line and for Report.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

namespace CyriDex
{
    /// <summary>
    /// Превращение резных кубов в обычные на сервере. Счётчики — для отчёта в консоль и ответа на вызов:
    /// сколько просмотрено, сколько реально стало обычным, сколько осталось и почему.
    /// </summary>
    public class LHChiselFlattenSystem : ModSystem
    {
        /// <summary>Включено ли превращение резных блоков.</summary>
        public static volatile bool On;

        /// <summary>
        /// Seen counts only positions that still held a chisel block entity on a chisel block when
        /// processed; the four counters below split it by outcome.
        /// </summary>
        public static long Seen;
        public static long Converted;
        public static long KeptShape;
        public static long KeptMaterial;
        public static long KeptOther;

        /// <summary>Сколько блоков разбирать за один серверный тик.</summary>
        public const int PerTick = 256;

        /// <summary>
        /// Set in StartServerSide; both event handlers use it, so they must not run before that
        /// call.
        /// </summary>
        private ICoreServerAPI sapi;
        /// <summary>
        /// Shared between the column-load event and the tick listener, so every Enqueue, Dequeue
        /// and Clear happens under a lock on it.
        /// </summary>
        private readonly Queue<BlockPos> queue = new Queue<BlockPos>();
        private readonly Dictionary<int, bool> safeMat = new Dictionary<int, bool>();
        /// <summary>
        /// -1 means not yet resolved; 0 means the chisel block was not found, and OnColumnLoaded
        /// then queues nothing.
        /// </summary>
        private int chiselId = -1;
        private static long reported;

        // Block behaviours that neither fall nor tick nor change the block's shape.
        private static readonly string[] SafeBehaviors = { "Lockable", "Reinforcable", "Decor", "Sound" };
        // Materials that fall, flow, melt, decay or grow, so a plain cube of them would not stay put.
        private static readonly EnumBlockMaterial[] BadMaterials = { EnumBlockMaterial.Sand, EnumBlockMaterial.Gravel, EnumBlockMaterial.Snow, EnumBlockMaterial.Ice, EnumBlockMaterial.Leaves, EnumBlockMaterial.Liquid, EnumBlockMaterial.Lava, EnumBlockMaterial.Plant, EnumBlockMaterial.Soil };
        // Tick and neighbour-reaction hooks: a block type that overrides one of them acts on its own.
        private static readonly string[] TickMethods = { "ShouldReceiveServerGameTicks", "OnServerGameTick", "OnNeighbourBlockChange" };

        /// <summary>
        /// Loads only when PerfGate.Load allows it and only on the server side.
        /// </summary>
        public override bool ShouldLoad(EnumAppSide side) => PerfGate.Load(side) && side == EnumAppSide.Server;

        public override void StartServerSide(ICoreServerAPI api)
        {
            sapi = api;
            api.Event.ChunkColumnLoaded += OnColumnLoaded;
            // Process runs every 200 ms, so a backlog drains at up to 256 blocks per call.
            api.Event.RegisterGameTickListener(Process, 200);
        }

        /// <summary>Резные блок-сущности загруженной колонки ставятся в общую очередь.</summary>
        private void OnColumnLoaded(Vec2i coord, IWorldChunk[] chunks)
        {
            if (!On || chunks == null) return;
            // Resolved lazily on the first load while enabled; a missing block collapses to 0
            // through the null-conditional.
            if (chiselId < 0) chiselId = sapi.World.GetBlock(new AssetLocation("game:chiseledblock"))?.BlockId ?? 0;
            if (chiselId == 0) return;
            try
            {
                foreach (IWorldChunk wc in chunks)
                {
                    Dictionary<BlockPos, BlockEntity> bes = wc?.BlockEntities;
                    if (bes == null || bes.Count == 0) continue;
                    // Iterates over a ToArray copy of the values rather than the live dictionary.
                    foreach (BlockEntity be in bes.Values.ToArray())
                    {
                        // Exact type comparison, so subclasses of BlockEntityChisel are skipped.
                        if (be == null || be.GetType() != typeof(BlockEntityChisel)) continue;
                        if (be.Block?.BlockId != chiselId) continue;
                        // Queues a copy of the position, not the entity's own BlockPos object.
                        lock (queue) queue.Enqueue(be.Pos.Copy());
                    }
                }
            }
            catch (Exception e) { sapi.Logger.Warning("[cyridex] chflat: обход чанка {0}: {1}", coord, e.Message); }
        }

        private void Process(float dt)
        {
            // When switched off, pending positions are dropped, so re-enabling affects only
            // columns loaded afterwards.
            if (!On) { lock (queue) queue.Clear(); return; }
            for (int n = 0; n < PerTick; n++)
            {
                BlockPos pos;
                lock (queue) { if (queue.Count == 0) break; pos = queue.Dequeue(); }
                // An exception on one block counts as KeptOther and is logged; the loop goes on
                // with the next position.
                try { TryFlatten(sapi.World, pos); }
                catch (Exception e) { KeptOther++; sapi.Logger.Warning("[cyridex] chflat: {0}: {1}", pos, e.Message); }
            }
            // Logs once the queue drains, reporting only conversions since the previous log
            // (Converted - reported).
            if (Converted != reported && queue.Count == 0)
            {
                sapi.Logger.Notification("[cyridex] chflat: нетронутых резных блоков превращено в обычные {0} (всего просмотрено {1})", Converted - reported, Seen);
                reported = Converted;
            }
        }

        /// <summary>
        /// Разбирает один блок-сущность чиселя и, если он нетронутый, заменяет его обычным блоком.
        /// </summary>
        /// <returns>Изменился ли блок.</returns>
        public bool TryFlatten(IWorldAccessor world, BlockPos pos)
        {
            IBlockAccessor accessor = world.BlockAccessor;
            BlockEntityChisel be = accessor.GetBlockEntity(pos) as BlockEntityChisel;
            // The block may have changed since it was queued, so entity type and both block ids
            // are checked again here.
            if (be == null || be.GetType() != typeof(BlockEntityChisel)) return false;
            if (chiselId < 0) chiselId = world.GetBlock(new AssetLocation("game:chiseledblock"))?.BlockId ?? 0;
            if (be.Block?.BlockId != chiselId || accessor.GetBlock(pos).BlockId != chiselId) return false;
            Seen++;
            Block target = Target(world, be, out string why);
            // The reason string from Target picks the counter: "shape", "mat", anything else goes
            // to KeptOther.
            if (target == null) { if (why == "shape") KeptShape++; else if (why == "mat") KeptMaterial++; else KeptOther++; return false; }
            accessor.SetBlock(target.BlockId, pos);
            Converted++;
            return true;
        }

        /// <summary>
        /// Какому обычному блоку отвечает блок-сущность резьбы, либо <c>null</c>, если иначе нельзя.
        /// </summary>
        public Block Target(IWorldAccessor world, BlockEntityChisel be, out string why)
        {
            // why advances from "other" to "shape" to "mat" as checks pass, so a null result names
            // the last stage reached.
            why = "other";
            // A named carving, any non-zero decor, or stored originalCuboids keeps the block as it
            // is.
            if (!string.IsNullOrEmpty(be.BlockName)) return null;
            if (be.DecorIds != null && be.DecorIds.Any(d => d != 0)) return null;
            TreeAttribute tree = new TreeAttribute();
            be.ToTreeAttributes(tree);
            if (tree.HasAttribute("originalCuboids")) return null;
            // Bits 10–19 of "rotation" minus 360; the default 368640 gives 368640 >> 10 = 360, so
            // yaw 0.
            int rotYaw = (tree.GetInt("rotation", 368640) >> 10 & 1023) - 360;
            // Only support-beam and snow-cover behaviors are tolerated, and only while empty; any
            // other behavior returns null.
            foreach (BlockEntityBehavior bh in be.Behaviors)
            {
                if (bh is BEBehaviorSupportBeam beam)
                {
                    if (beam.Beams != null && beam.Beams.Length > 0) return null;
                    continue;
                }
                if (bh is BEBehaviorMicroblockSnowCover snow)
                {
                    if (snow.SnowLevel > 0) return null;
                    continue;
                }
                return null;
            }
            why = "shape";
            int[] mats = be.BlockIds;
            List<uint> vox = be.VoxelCuboids;
            if (mats == null || mats.Length == 0 || vox == null || vox.Count == 0) return null;
            bool[] grid = new bool[4096];
            int have = 0;
            int mat = -1;
            CuboidWithMaterial cwm = new CuboidWithMaterial();
            foreach (uint packed in vox)
            {
                BlockEntityMicroBlock.FromUint(packed, cwm);
                // A material index outside BlockIds cannot be mapped to a block, so the block is
                // kept.
                if (cwm.Material >= mats.Length) return null;
                int m = mats[cwm.Material];
                // The first cuboid fixes the material; any cuboid with another material rejects
                // the block.
                if (mat == -1) mat = m; else if (mat != m) return null;
                for (int x = cwm.X1; x < cwm.X2; x++)
                    for (int y = cwm.Y1; y < cwm.Y2; y++)
                        for (int z = cwm.Z1; z < cwm.Z2; z++)
                        {
                            // Packs a 16×16×16 voxel into 0–4095, e.g. x=1, y=2, z=3 gives
                            // 256+32+3 = 291.
                            int idx = x << 8 | y << 4 | z;
                            // Counts each cell once, so overlapping cuboids cannot add up to 4096
                            // without covering the whole cube.
                            if (!grid[idx]) { grid[idx] = true; have++; }
                        }
            }
            if (have != 4096 || mat <= 0) return null;                 // заполнение кусками — вырезанный
            why = "mat";
            Block emitted = world.GetBlock(mat);
            if (emitted == null || emitted.Code == null) return null;
            // A non-zero yaw swaps in the rotated variant when one exists; otherwise the unrotated
            // block is used.
            if (rotYaw % 360 != 0)
            {
                AssetLocation rc = emitted.GetRotatedBlockCode(rotYaw);
                Block rotated = rc == null ? null : world.GetBlock(rc);
                if (rotated != null) emitted = rotated;
            }
            if (!IsSafeMaterial(emitted)) return null;
            return emitted;
        }

        /// <summary>
        /// Можно ли подставить этот блок вместо нетронутого резного куба. Ответ запоминается по id блока.
        /// </summary>
        public bool IsSafeMaterial(Block b)
        {
            lock (safeMat)
            {
                // Both accepted and rejected verdicts are cached, keyed by BlockId.
                if (safeMat.TryGetValue(b.BlockId, out bool v)) return v;
                v = SafeUncached(b);
                safeMat[b.BlockId] = v;
                return v;
            }
        }

        private static bool SafeUncached(Block b)
        {
            if (b.Id == 0 || b.EntityClass != null || b.IsLiquid()) return false;
            if (b.DrawType != EnumDrawType.Cube) return false;
            if (b is BlockMicroBlock || BadMaterials.Contains(b.BlockMaterial)) return false;
            // Every face must be solid and opaque.
            if (!b.SideSolid.All || BlockFacing.ALLFACES.Any(f => !b.SideOpaque[f.Index])) return false;
            if (b.Attributes?.IsTrue("chiselShapeFromCollisionBox") == true) return false;
            Cuboidf[] boxes = b.CollisionBoxes;
            // Needs exactly one collision box covering the unit cube; IsFullBox also accepts boxes
            // that extend past it.
            if (boxes == null || boxes.Length != 1 || !IsFullBox(boxes[0])) return false;
            // Each block behavior's type name must contain one of the SafeBehaviors strings.
            if (b.BlockBehaviors != null && b.BlockBehaviors.Any(x => !SafeBehaviors.Any(s => x.GetType().Name.Contains(s)))) return false;

            if (b.BlockEntityBehaviors != null && b.BlockEntityBehaviors.Length > 0) return false;
            Type t = b.GetType();
            // GetMethods includes inherited public methods. A method named in TickMethods whose
            // DeclaringType is anything but Block, CollectibleObject or RegistryObject is an
            // override, and the block is rejected.
            foreach (string name in TickMethods)
                foreach (MethodInfo m in t.GetMethods().Where(m => m.Name == name))
                    if (m.DeclaringType != typeof(Block) && m.DeclaringType != typeof(CollectibleObject) && m.DeclaringType != typeof(RegistryObject)) return false;
            return true;
        }

        private static bool IsFullBox(Cuboidf c) => c.X1 <= 0f && c.Y1 <= 0f && c.Z1 <= 0f && c.X2 >= 1f && c.Y2 >= 1f && c.Z2 >= 1f;

        /// <summary>Сбросить счётчики.</summary>
        public static void ResetCounters() { KeptOther = KeptMaterial = KeptShape = Converted = Seen = reported = 0; }

        /// <summary>Строка для ответа на вызов, <c>null</c> — если резных блоков не встречалось.</summary>
        public static string Report()
        {
            // Returns null until some chisel block has been processed.
            if (Seen == 0 && Converted == 0) return null;
            return $"Резьба (сервер): нетронутых превращено в обычные {Converted} из просмотренных {Seen}; оставлены — вырезаны/несколько материалов {KeptShape}, " +
                   $"материал нельзя (падает/тикает/не куб) {KeptMaterial}, имя/декор/балки/снег {KeptOther}. Вкл: chflat {(On ? "да" : "нет")}";
        }
    }
}
