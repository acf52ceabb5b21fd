// Stand-in of the game: world map base, block accessor, class registry and asset manager, written from the add-on's calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using Newtonsoft.Json;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace Vintagestory.Common
{
    /// <summary>The chunks of one side's world; the server and client maps derive from it.</summary>
    public abstract class WorldMap
    {
        public int ChunkMapSizeX, ChunkMapSizeY, ChunkMapSizeZ;
        public int MapSizeX => ChunkMapSizeX * 32;
        public int MapSizeY => ChunkMapSizeY * 32;
        public int MapSizeZ => ChunkMapSizeZ * 32;

        public abstract IWorldAccessor World { get; }
        public abstract WorldChunk GetChunk(int chunkX, int chunkY, int chunkZ);

        public WorldChunk GetChunkAtBlockPos(int posX, int posY, int posZ)
            => posX < 0 || posY < 0 || posZ < 0 ? null : GetChunk(posX / 32, posY / 32, posZ / 32);

        /// <summary>A block was set; the side tells its listeners and redraws or sends it.</summary>
        public virtual void MarkBlockModified(BlockPos pos, Block oldBlock) { }
        public virtual void MarkBlockDirty(BlockPos pos) { }
        public virtual void MarkBlockEntityDirty(BlockPos pos) { }
    }

    public class BlockAccessorBase : IBlockAccessor
    {
        protected WorldMap worldmap;
        protected IWorldAccessor worldAccessor;

        public BlockAccessorBase(WorldMap worldmap, IWorldAccessor worldAccessor)
        {
            this.worldmap = worldmap;
            this.worldAccessor = worldAccessor;
        }

        public int MapSizeY => worldmap.MapSizeY;

        public Block GetBlock(int x, int y, int z)
        {
            var chunk = worldmap.GetChunkAtBlockPos(x, y, z);
            var blocks = worldAccessor.Blocks;
            if (chunk == null) return blocks[0];
            int id = chunk.Data[WorldChunk.Index3d(x, y, z)];
            return id < blocks.Count ? blocks[id] : blocks[0];
        }

        public Block GetBlock(BlockPos pos) => GetBlock(pos.X, pos.InternalY, pos.Z);

        public BlockEntity GetBlockEntity(BlockPos pos)
        {
            var chunk = worldmap.GetChunkAtBlockPos(pos.X, pos.InternalY, pos.Z);
            return chunk != null && chunk.BlockEntities.TryGetValue(pos, out var be) ? be : null;
        }

        public IWorldChunk GetChunk(int chunkX, int chunkY, int chunkZ) => worldmap.GetChunk(chunkX, chunkY, chunkZ);

        /// <summary>
        /// The height is found here by scanning down the column for the first block whose id is not
        /// 0, stopping above y 0; the game reads it from a stored rain height map instead.
        /// </summary>
        public int GetRainMapHeightAt(int posX, int posZ)
        {
            for (int y = worldmap.MapSizeY - 1; y > 0; y--)
            {
                if (GetBlock(posX, y, posZ).BlockId != 0) return y;
            }
            return 0;
        }

        public int GetRainMapHeightAt(BlockPos pos) => GetRainMapHeightAt(pos.X, pos.Z);

        /// <summary>
        /// This stub always returns full brightness (every bit set), unlike the game, which
        /// combines sun and block light at the position.
        /// </summary>
        public int GetLightRGBsAsInt(int posX, int posY, int posZ) => unchecked((int)0xFFFFFFFF);

        /// <summary>Sets the block; removes the old block entity and spawns the new block's one.</summary>
        public void SetBlock(int blockId, BlockPos pos)
        {
            var chunk = worldmap.GetChunkAtBlockPos(pos.X, pos.InternalY, pos.Z);
            if (chunk == null) return;
            Block old = GetBlock(pos);
            if (old.EntityClass != null) RemoveBlockEntity(pos);
            chunk.Data[WorldChunk.Index3d(pos.X, pos.InternalY, pos.Z)] = blockId;
            chunk.MarkModified();
            Block now = worldAccessor.GetBlock(blockId);
            if (now?.EntityClass != null) SpawnBlockEntity(now.EntityClass, pos);
            worldmap.MarkBlockModified(pos.Copy(), old);
        }

        public BlockEntity SpawnBlockEntity(string classname, BlockPos pos)
        {
            var chunk = worldmap.GetChunkAtBlockPos(pos.X, pos.InternalY, pos.Z);
            var be = ClassRegistryAPI.CreateBlockEntity(classname);
            if (chunk == null || be == null) return null;
            be.Pos = pos.Copy();
            be.Block = GetBlock(pos);
            chunk.BlockEntities[pos.Copy()] = be;
            be.Initialize(worldAccessor.Api);
            return be;
        }

        public void RemoveBlockEntity(BlockPos pos)
        {
            var chunk = worldmap.GetChunkAtBlockPos(pos.X, pos.InternalY, pos.Z);
            if (chunk == null || !chunk.BlockEntities.TryGetValue(pos, out var be)) return;
            be.OnBlockRemoved();
            chunk.BlockEntities.Remove(pos);
        }

        public void MarkBlockDirty(BlockPos pos) => worldmap.MarkBlockDirty(pos);

        public void MarkBlockEntityDirty(BlockPos pos) => worldmap.MarkBlockEntityDirty(pos);

        /// <summary>
        /// This stub ignores centerOrder: blocks always come ordered by x, then y, then z, from min
        /// to max inclusive, whereas the game can walk outward from the center.
        /// </summary>
        public void WalkBlocks(BlockPos minPos, BlockPos maxPos, Action<Block, int, int, int> onBlock, bool centerOrder = false)
        {
            for (int x = minPos.X; x <= maxPos.X; x++)
                for (int y = minPos.InternalY; y <= maxPos.InternalY; y++)
                    for (int z = minPos.Z; z <= maxPos.Z; z++)
                        onBlock(GetBlock(x, y, z), x, y, z);
        }

        /// <summary>Steps through open blocks around pos until one is exposed to rain; 99 when none is within reach.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public int GetDistanceToRainFall(BlockPos pos, int horziontalSearchWidth = 4, int verticalSearchWidth = 1)
        {
            if (GetRainMapHeightAt(pos) <= pos.Y) return 0;
            var tp = new BlockPos(pos.dimension);
            var queue = new Queue<Vec3i>();
            var seen = new HashSet<Vec3i>();
            queue.Enqueue(new Vec3i(pos.X, pos.Y, pos.Z));
            while (queue.Count > 0)
            {
                Vec3i cur = queue.Dequeue();
                foreach (BlockFacing facing in BlockFacing.ALLFACES)
                {
                    var next = new Vec3i(cur.X + facing.Normali.X, cur.Y + facing.Normali.Y, cur.Z + facing.Normali.Z);
                    int dhor = Math.Abs(next.X - pos.X) + Math.Abs(next.Z - pos.Z);
                    int dver = Math.Abs(next.Y - pos.Y);
                    if (dhor >= horziontalSearchWidth || dver >= verticalSearchWidth || !seen.Add(next)) continue;
                    tp.Set(next.X, next.Y, next.Z);
                    Block block = GetBlock(tp);
                    if (block.SideSolid[facing.Index] || block.SideSolid[facing.Opposite.Index]) continue;
                    if (block.GetRetention(tp, facing, EnumRetentionType.Sunlight) != 0) continue;
                    if (block.GetRetention(tp, facing.Opposite, EnumRetentionType.Sunlight) != 0) continue;
                    if (GetRainMapHeightAt(tp) <= next.Y) return dhor + dver;
                    queue.Enqueue(next);
                }
            }
            return 99;
        }
    }

    /// <summary>Block entity classes by name, shared by both sides.</summary>
    public class ClassRegistryAPI : IClassRegistryAPI
    {
        private static readonly Dictionary<string, Type> blockEntityTypes = new Dictionary<string, Type>(StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<string, Type> behaviorTypes = new Dictionary<string, Type>(StringComparer.OrdinalIgnoreCase);

        public static void RegisterBlockEntityBehaviorClass(string className, Type type)
        {
            lock (behaviorTypes) behaviorTypes[className] = type;
        }

        /// <summary>Adds the behaviours the block type names (once, when the block entity has none yet).</summary>
        public static void CreateBehaviors(BlockEntity be)
        {
            if (be.Behaviors.Count > 0 || be.Block == null) return;
            foreach (var bt in be.Block.BlockEntityBehaviors)
                lock (behaviorTypes)
                    if (behaviorTypes.TryGetValue(bt.Name, out var t)) be.Behaviors.Add((BlockEntityBehavior)Activator.CreateInstance(t, be));
        }

        public static void RegisterBlockEntityType(string className, Type type)
        {
            lock (blockEntityTypes) blockEntityTypes[className] = type;
        }

        public static BlockEntity CreateBlockEntity(string className)
        {
            lock (blockEntityTypes)
                return blockEntityTypes.TryGetValue(className, out var t) ? (BlockEntity)Activator.CreateInstance(t) : null;
        }

        public string GetBlockEntityClass(Type type)
        {
            lock (blockEntityTypes)
                foreach (var kv in blockEntityTypes) if (kv.Value == type) return kv.Key;
            return null;
        }
    }

    /// <summary>Assets read from the add-on's assets folder: assets/&lt;domain&gt;/&lt;path&gt;, plus the few game assets the stand-in world uses.</summary>
    public class AssetManager : IAssetManager
    {
        private static readonly Dictionary<AssetLocation, string> gameAssets = new Dictionary<AssetLocation, string>
        {
            [new AssetLocation("game:shapes/block/wood/mechanics/axle.json")] = "{ \"elements\": [ { \"from\": [6, 6, 0], \"to\": [10, 10, 16], \"rotationOrigin\": [8, 8, 8] } ] }",
            [new AssetLocation("game:shapes/entity/humanoid/seraphclothes/upperbody/tunic.json")] = "{ \"elements\": [ { \"from\": [4, 12, 6], \"to\": [12, 24, 10] } ] }",
        };
        private readonly string assetsFolder;
        private readonly Dictionary<AssetLocation, IAsset> loaded = new Dictionary<AssetLocation, IAsset>();

        public AssetManager(string assetsFolder) { this.assetsFolder = assetsFolder; }

        /// <summary>A game asset is made once and kept; the add-on's files are read each time (they may change while the game runs).</summary>
        public IAsset TryGet(AssetLocation location, bool loadAsset = true)
        {
            lock (loaded)
            {
                if (loaded.TryGetValue(location, out var asset)) return asset;
                if (gameAssets.TryGetValue(location, out var text)) return loaded[location] = new Asset(location, System.Text.Encoding.UTF8.GetBytes(text));
            }
            string file = Path.Combine(assetsFolder, location.Domain, location.Path);
            return File.Exists(file) ? new Asset(location, File.ReadAllBytes(file)) : null;
        }
    }

    public class Asset : IAsset
    {
        public AssetLocation Location { get; }
        public byte[] Data { get; }

        public Asset(AssetLocation location, byte[] data) { Location = location; Data = data; }

        public T ToObject<T>(JsonSerializerSettings settings = null)
            => JsonConvert.DeserializeObject<T>(System.Text.Encoding.UTF8.GetString(Data), settings);
    }
}
