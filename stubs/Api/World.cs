// Stand-in of the game: world, block accessor, chunks, players and events, written from the add-on's calls.
using System;
using System.Collections.Generic;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;

namespace Vintagestory.API.Common
{
    public delegate void BlockChangedDelegate(BlockPos pos, Block oldBlock);
    public delegate void ChunkColumnLoadedDelegate(Vec2i chunkCoord, IWorldChunk[] chunks);

    public interface IEventAPI
    {
        event Action LevelFinalize;
        event Action ReloadShapes;
        event BlockChangedDelegate BlockChanged;
        long RegisterGameTickListener(Action<float> onGameTick, int millisecondInterval, int initialDelayOffsetMs = 0);
        void UnregisterGameTickListener(long listenerId);
        long RegisterCallback(Action<float> onDelayedCallback, int millisecondDelay);
        void UnregisterCallback(long listenerId);
    }

    public interface IPlayer
    {
        string PlayerUID { get; }
        string PlayerName { get; }
        EntityPlayer Entity { get; }
        IWorldPlayerData WorldData { get; }
        IPlayerInventoryManager InventoryManager { get; }
        EntitySelection CurrentEntitySelection { get; }
    }

    public interface IWorldPlayerData
    {
        EnumGameMode CurrentGameMode { get; }
        float PickingRange { get; }
    }

    public interface IPlayerInventoryManager
    {
        IInventory GetOwnInventory(string inventoryClassName);
    }

    public class EntitySelection
    {
        public Entity Entity;
    }

    public interface IWorldAccessor
    {
        ICoreAPI Api { get; }
        EnumAppSide Side { get; }
        ILogger Logger { get; }
        IBlockAccessor BlockAccessor { get; }
        IList<Block> Blocks { get; }
        long ElapsedMilliseconds { get; }
        Block GetBlock(int blockId);
        Block GetBlock(AssetLocation blockCode);
        IPlayer PlayerByUid(string playerUid);
        void UnregisterGameTickListener(long listenerId);
    }

    public interface IBlockAccessor
    {
        int MapSizeY { get; }
        Block GetBlock(BlockPos pos);
        BlockEntity GetBlockEntity(BlockPos pos);
        IWorldChunk GetChunk(int chunkX, int chunkY, int chunkZ);
        int GetRainMapHeightAt(BlockPos pos);
        int GetLightRGBsAsInt(int posX, int posY, int posZ);
        void SetBlock(int blockId, BlockPos pos);
        void MarkBlockDirty(BlockPos pos);
        void WalkBlocks(BlockPos minPos, BlockPos maxPos, Action<Block, int, int, int> onBlock, bool centerOrder = false);
    }

    public interface IChunkBlocks
    {
        bool ContainsBlock(int blockId);
        int this[int index3d] { get; }
    }

    public interface IWorldChunk
    {
        IChunkBlocks Data { get; }
        Dictionary<BlockPos, BlockEntity> BlockEntities { get; }
        void MarkModified();
        void Unpack();
    }
}
