// Stand-in of the game: the client's chunks, chunk data pool and world map, written from the add-on's calls.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using Vintagestory.Common;

namespace Vintagestory.Client.NoObf
{
    /// <summary>Hands out chunk data arrays, reusing released ones.</summary>
    public class ClientChunkDataPool
    {
        private readonly Stack<ChunkData> free = new Stack<ChunkData>();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public ChunkData Request()
        {
            if (free.Count == 0) return ChunkData.CreateNew(GlobalConstants.ChunkSize);
            var data = free.Pop();
            data.ClearBlocksAndPrepare();
            return data;
        }

        public void Free(ChunkData data) => free.Push(data);
    }

    /// <summary>A client chunk: the common chunk plus its visibility (double-buffered) and its uploaded meshes.</summary>
    public class ClientChunk : WorldChunk
    {
        public static int bufIndex;
        public bool[] CullVisible = new bool[2];
        public int X, Y, Z;
        public bool queuedForUpload;
        public long lastTesselationMs;
        public MeshRef[] centerModelPoolLocations;
        public MeshRef[] edgeModelPoolLocations;
        public Action onRetesselated;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static ClientChunk CreateNewCompressed(ClientChunkDataPool pool, byte[] blocksCompressed)
        {
            var chunk = new ClientChunk { Data = pool.Request() };
            chunk.Data.DecompressFrom(blocksCompressed);
            return chunk;
        }
    }

    public class ClientWorldMap : WorldMap
    {
        private readonly ClientMain game;
        public readonly ClientChunk[] chunks;

        public ClientWorldMap(ClientMain game, int sizeX, int sizeY, int sizeZ)
        {
            this.game = game;
            ChunkMapSizeX = sizeX; ChunkMapSizeY = sizeY; ChunkMapSizeZ = sizeZ;
            chunks = new ClientChunk[sizeX * sizeY * sizeZ];
        }

        public override IWorldAccessor World => game;

        public override WorldChunk GetChunk(int chunkX, int chunkY, int chunkZ)
        {
            int i = Index(chunkX, chunkY, chunkZ);
            return i < 0 ? null : chunks[i];
        }

        public int Index(int chunkX, int chunkY, int chunkZ)
        {
            if (chunkX < 0 || chunkY < 0 || chunkZ < 0 || chunkX >= ChunkMapSizeX || chunkY >= ChunkMapSizeY || chunkZ >= ChunkMapSizeZ) return -1;
            return (chunkY * ChunkMapSizeZ + chunkZ) * ChunkMapSizeX + chunkX;
        }

        /// <summary>Puts a chunk in place, giving the old one's data back to the pool.</summary>
        public void SetChunk(int chunkX, int chunkY, int chunkZ, ClientChunk chunk)
        {
            int i = Index(chunkX, chunkY, chunkZ);
            if (chunks[i] != null)
            {
                foreach (var be in chunks[i].BlockEntities.Values) be.OnBlockUnloaded();
                foreach (var mesh in chunks[i].centerModelPoolLocations ?? new MeshRef[0]) game.api.Render.DeleteMesh(mesh);
                game.chunkDataPool.Free(chunks[i].Data);
            }
            chunk.X = chunkX; chunk.Y = chunkY; chunk.Z = chunkZ;
            chunks[i] = chunk;
        }

        /// <summary>Queues the chunk for tessellation; onRetesselated runs once its new meshes are uploaded.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void MarkChunkDirty(int chunkX, int chunkY, int chunkZ, bool priority = false, bool sunRelight = false, Action OnRetesselated = null, bool fireDirtyEvent = true, bool edgeOnly = false)
        {
            // This stub ignores sunRelight, fireDirtyEvent and edgeOnly and only queues the chunk;
            // in the game, sunRelight also relights the chunk and fireDirtyEvent raises the chunk
            // dirty event.
            if (GetChunk(chunkX, chunkY, chunkZ) is not ClientChunk chunk) return;
            if (OnRetesselated != null) chunk.onRetesselated += OnRetesselated;
            game.tesselatorManager.MarkDirty(chunk, priority);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void MarkBlockDirty(BlockPos pos)
            => MarkChunkDirty(pos.X / GlobalConstants.ChunkSize, pos.InternalY / GlobalConstants.ChunkSize, pos.Z / GlobalConstants.ChunkSize, true);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void MarkBlockModified(BlockPos pos, Block oldBlock)
        {
            if (GetChunkAtBlockPos(pos.X, pos.InternalY, pos.Z) is ClientChunk chunk) chunk.Empty = false;
            MarkBlockDirty(pos);
            game.eventManager.TriggerBlockChanged(pos, oldBlock);
        }
    }
}
