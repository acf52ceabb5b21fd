// Stand-in of the game: client systems, chunk tessellation, upload and chunk drawing, written from the add-on's calls.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.Common;

namespace Vintagestory.Client.NoObf
{
    /// <summary>One part of the client's per-frame work; ClientMain calls these hooks in frame order.</summary>
    public abstract class ClientSystem
    {
        protected ClientMain game;

        protected ClientSystem(ClientMain game) { this.game = game; }

        public virtual void OnBlockTexturesLoaded() { }
        public virtual void OnSeperateThreadGameTick(float dt) { }
        public virtual void OnNewFrameReadOnlyMainThread(float dt) { }
        public virtual void OnBeforeFrame(float dt) { }
        public virtual void OnFinalizeFrame(float dt) { }
    }

    /// <summary>The meshes of one tessellated chunk, waiting for upload.</summary>
    public class TesselatedChunk
    {
        public ClientChunk chunk;
        public int positionX, positionYAndDimension, positionZ;
        public int VerticesCount;
        public MeshData[] centerParts;

        public void UnusedDispose() => centerParts = null;
    }

    /// <summary>Collects the meshes block entities add while their chunk is tessellated.</summary>
    public class ChunkMeshPool : ITerrainMeshPool
    {
        public readonly List<MeshData> Meshes = new List<MeshData>();

        /// <summary>
        /// The lod level argument is ignored and every non-null mesh goes into one list, whereas
        /// the game's terrain mesh pool keeps meshes apart by lod level.
        /// </summary>
        public void AddMeshData(MeshData data, int lodlevel = 1)
        {
            if (data != null) Meshes.Add(data);
        }
    }

    /// <summary>Builds a chunk's meshes: one quad per exposed face of its full cubes, plus what each block entity adds in OnTesselation.</summary>
    public class ChunkTesselator : ITesselatorAPI
    {
        const int Ext = 34;
        // Face order north, east, south, west, up, down; corner bits: 1 = x+1, 2 = y+1, 4 = z+1.
        static readonly int[][] FaceCorners =
        {
            new[] { 1, 0, 2, 3 }, new[] { 5, 1, 3, 7 }, new[] { 4, 5, 7, 6 },
            new[] { 0, 4, 6, 2 }, new[] { 6, 7, 3, 2 }, new[] { 0, 1, 5, 4 },
        };
        static readonly int[] FaceOffset = { -Ext, 1, Ext, -1, Ext * Ext, -Ext * Ext };

        private readonly ClientMain game;
        private readonly int[] extChunkData = new int[Ext * Ext * Ext];
        private readonly int[] rawChunkData = new int[32 * 32 * 32];
        private readonly bool[] extOpaque = new bool[Ext * Ext * Ext];
        private readonly WorldChunk[] neighbours = new WorldChunk[27];
        private readonly byte[] visibleFaces = new byte[32 * 32 * 32];
        private readonly ChunkMeshPool pool = new ChunkMeshPool();
        private MeshData cubeMesh;
        public bool[] IsOpaqueCube = new bool[0];
        public bool[] IsShaped = new bool[0];

        public ChunkTesselator(ClientMain game) { this.game = game; }

        /// <summary>Which block ids are opaque full cubes; id -1 (outside the world) counts as opaque.</summary>
        public void LoadBlockShapes()
        {
            IsOpaqueCube = game.Blocks.Select(b => b.DrawType == EnumDrawType.Cube && b.RenderPass == EnumChunkRenderPass.Opaque).ToArray();
            IsShaped = game.Blocks.Select(b => b.DrawType == EnumDrawType.JSON && !(b is Vintagestory.GameContent.BlockMicroBlock)).ToArray();
        }

        bool Opaque(int id) => id < 0 || (id < IsOpaqueCube.Length && IsOpaqueCube[id]);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public TesselatedChunk NowProcessChunk(ClientChunk chunk)
        {
            BeginProcessChunk(chunk);
            if (!chunk.Empty || chunk.BlockEntities.Count > 0)
            {
                BuildExtendedChunkData(chunk);
                CalculateVisibleFaces();
                BuildBlockPolygons(chunk);
                BuildDecorPolygons(chunk);
            }
            return populateTesselatedChunkPart(chunk);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void BeginProcessChunk(ClientChunk chunk)
        {
            pool.Meshes.Clear();
            cubeMesh = null;
        }

        /// <summary>The chunk's block ids with a one block border taken from the neighbour chunks (-1 outside the world).</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void BuildExtendedChunkData(ClientChunk chunk)
        {
            chunk.Data.CopyBlocksTo(rawChunkData);
            for (int y = 0; y < 32; y++)
                for (int z = 0; z < 32; z++)
                    Array.Copy(rawChunkData, (y * 32 + z) * 32, extChunkData, ((y + 1) * Ext + z + 1) * Ext + 1, 32);
            for (int i = 0; i < 27; i++) neighbours[i] = game.WorldMap.GetChunk(chunk.X + i % 3 - 1, chunk.Y + i / 9 - 1, chunk.Z + i / 3 % 3 - 1);
            for (int y = 0; y < Ext; y++)
                for (int z = 0; z < Ext; z++)
                {
                    bool innerRow = y > 0 && y < Ext - 1 && z > 0 && z < Ext - 1;
                    for (int x = 0; x < Ext; x += innerRow ? Ext - 1 : 1)
                    {
                        var other = neighbours[(y == 0 ? 0 : y == Ext - 1 ? 2 : 1) * 9 + (z == 0 ? 0 : z == Ext - 1 ? 2 : 1) * 3 + (x == 0 ? 0 : x == Ext - 1 ? 2 : 1)];
                        extChunkData[(y * Ext + z) * Ext + x] = other == null ? -1 : other.Data[WorldChunk.Index3d(x + 31, y + 31, z + 31)];
                    }
                }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void CalculateVisibleFaces()
        {
            for (int i = 0; i < extOpaque.Length; i++) extOpaque[i] = Opaque(extChunkData[i]);
            for (int y = 0; y < 32; y++)
                for (int z = 0; z < 32; z++)
                    for (int x = 0; x < 32; x++)
                    {
                        int e = ((y + 1) * Ext + z + 1) * Ext + x + 1;
                        byte faces = 0;
                        if (extOpaque[e])
                            for (int f = 0; f < 6; f++)
                                if (!extOpaque[e + FaceOffset[f]]) faces |= (byte)(1 << f);
                        visibleFaces[(y * 32 + z) * 32 + x] = faces;
                    }
        }

        /// <summary>Cube faces (a box for each block drawn from a shape) into one mesh (chunk-relative); block entities add their own meshes to the pool.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void BuildBlockPolygons(ClientChunk chunk)
        {
            for (int i = 0; i < visibleFaces.Length; i++)
            {
                int id = rawChunkData[i];
                // A shaped block only gets all six face bits set, so it is drawn as a plain unit
                // cube. The game tessellates the elements of the block's shape instead.
                if (id > 0 && id < IsShaped.Length && IsShaped[id]) visibleFaces[i] = 0x3f;
                if (visibleFaces[i] == 0) continue;
                cubeMesh ??= new MeshData(1024, 1536) { CustomInts = new CustomMeshDataPartInt { Values = new int[4 * 6 * 1024] } };
                int x = i & 31, z = (i >> 5) & 31, y = i >> 10;
                for (int f = 0; f < 6; f++)
                {
                    if ((visibleFaces[i] & (1 << f)) == 0) continue;
                    AddCubeFace(cubeMesh, x, y, z, f);
                    for (int v = 0; v < 4; v++) cubeMesh.CustomInts.Add(f);
                }
            }
            foreach (var be in chunk.BlockEntities.Values.ToArray())
            {
                try { be.OnTesselation(pool, this); }
                catch (RetryTesselationException) { game.WorldMap.MarkChunkDirty(chunk.X, chunk.Y, chunk.Z); }
                catch (Exception e) { game.Logger.Error("Exception while tesselating block entity at {0}: {1}", be.Pos, e); }
            }
        }

        /// <summary>Decor on block faces; the stand-in world has none.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void BuildDecorPolygons(ClientChunk chunk) { }

        public static void AddCubeFace(MeshData mesh, int x, int y, int z, int face)
        {
            int first = mesh.VerticesCount;
            // Corners get only a position and UV 0 or 1, with no colour or light. The game's chunk
            // faces carry texture atlas coordinates and baked light per vertex.
            foreach (int c in FaceCorners[face]) mesh.AddVertex(x + (c & 1), y + (c >> 1 & 1), z + (c >> 2 & 1), c & 1, c >> 1 & 1);
            mesh.AddIndices(new[] { first, first + 1, first + 2, first, first + 2, first + 3 });
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public TesselatedChunk populateTesselatedChunkPart(ClientChunk chunk)
        {
            var parts = pool.Meshes.Select(m => m.Clone()).ToList();
            if (cubeMesh != null)
            {
                cubeMesh.CustomInts.SetAllocationSize(cubeMesh.CustomInts.Count);
                parts.Insert(0, cubeMesh.Clone());
            }
            return new TesselatedChunk
            {
                chunk = chunk,
                positionX = chunk.X * 32, positionYAndDimension = chunk.Y * 32, positionZ = chunk.Z * 32,
                centerParts = parts.ToArray(),
                VerticesCount = parts.Sum(m => m.VerticesCount)
            };
        }
    }

    /// <summary>Tessellates dirty chunks (priority ones first) and uploads the results before the frame is drawn.</summary>
    public class ChunkTesselatorManager : ClientSystem
    {
        const int NormalChunksPerFrame = 8;
        public bool processPrioQueue;
        public Queue<TesselatedChunk> tessChunksQueuePriority = new Queue<TesselatedChunk>();
        public object tessChunksQueuePriorityLock = new object();
        public Queue<TesselatedChunk> tessChunksQueue = new Queue<TesselatedChunk>();
        public int singleUploadDelayCounter;
        public Vec3i tmpPos = new Vec3i();
        public readonly ChunkTesselator tesselator;
        private readonly List<ClientChunk> dirtyPriority = new List<ClientChunk>();
        private readonly List<ClientChunk> dirty = new List<ClientChunk>();

        public ChunkTesselatorManager(ClientMain game) : base(game) { tesselator = new ChunkTesselator(game); }

        public override void OnBlockTexturesLoaded() => tesselator.LoadBlockShapes();

        public void MarkDirty(ClientChunk chunk, bool priority)
        {
            var list = priority ? dirtyPriority : dirty;
            if (!list.Contains(chunk)) list.Add(chunk);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnSeperateThreadGameTick(float dt)
        {
            var prio = dirtyPriority.ToArray();
            dirtyPriority.Clear();
            foreach (var chunk in prio)
            {
                dirty.Remove(chunk);
                TesselateChunk(chunk, true);
            }
            var some = dirty.Take(NormalChunksPerFrame).ToArray();
            dirty.RemoveRange(0, some.Length);
            foreach (var chunk in some) TesselateChunk(chunk, false);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void TesselateChunk(ClientChunk chunk, bool priority)
        {
            var tc = tesselator.NowProcessChunk(chunk);
            chunk.queuedForUpload = true;
            chunk.lastTesselationMs = game.ElapsedMilliseconds;
            if (!priority)
            {
                tessChunksQueue.Enqueue(tc);
                return;
            }
            lock (tessChunksQueuePriorityLock)
            {
                tessChunksQueuePriority.Enqueue(tc);
                processPrioQueue = true;
            }
        }

        /// <summary>Uploads every priority part; other parts a few per frame, paused for two frames after a priority upload.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnBeforeFrame(float dt)
        {
            if (processPrioQueue)
            {
                lock (tessChunksQueuePriorityLock)
                {
                    while (tessChunksQueuePriority.Count > 0) UploadTesselatedChunk(tessChunksQueuePriority.Dequeue());
                    processPrioQueue = false;
                }
                singleUploadDelayCounter = 2;
            }
            if (singleUploadDelayCounter > 0)
            {
                singleUploadDelayCounter--;
                return;
            }
            for (int i = 0; i < NormalChunksPerFrame && tessChunksQueue.Count > 0; i++) UploadTesselatedChunk(tessChunksQueue.Dequeue());
        }

        private void UploadTesselatedChunk(TesselatedChunk tc)
        {
            tc.chunk.queuedForUpload = false;
            if (game.WorldMap.GetChunkAtBlockPos(tc.positionX, tc.positionYAndDimension, tc.positionZ) is ClientChunk chunk)
            {
                game.chunkRenderer.AddTesselatedChunk(tc, chunk);
                tmpPos.Set(tc.positionX / 32, tc.positionYAndDimension / 32, tc.positionZ / 32);
                game.eventManager.TriggerChunkRetesselated(tmpPos, chunk);
            }
            else tc.UnusedDispose();
        }
    }

    /// <summary>Keeps each chunk's uploaded meshes and draws those of visible chunks in the opaque stage.</summary>
    public class ChunkRenderer
    {
        private readonly ClientMain game;

        public ChunkRenderer(ClientMain game) { this.game = game; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void AddTesselatedChunk(TesselatedChunk tesschunk, ClientChunk chunk)
        {
            var render = game.api.Render;
            foreach (var old in chunk.centerModelPoolLocations ?? new MeshRef[0]) render.DeleteMesh(old);
            // Each part is uploaded as its own mesh and the old meshes are deleted first. The game
            // places chunk parts into shared model pools instead of making one upload per part.
            chunk.centerModelPoolLocations = tesschunk.centerParts.Select(render.UploadMesh).ToArray();
            // Edge parts are always left empty here, unlike the game, which keeps separate edge
            // parts for each chunk.
            chunk.edgeModelPoolLocations = new MeshRef[0];
            tesschunk.UnusedDispose();
        }

        public void RenderOpaque(float dt)
        {
            foreach (var chunk in game.WorldMap.chunks)
            {
                if (chunk?.centerModelPoolLocations == null || !chunk.CullVisible[ClientChunk.bufIndex]) continue;
                // Every part of a visible chunk is drawn one mesh at a time, with no chunk shader
                // and no split by render pass, both of which the game's chunk renderer applies.
                foreach (var m in chunk.centerModelPoolLocations) game.api.Render.RenderMesh(m);
            }
        }
    }

    /// <summary>At the end of each frame: which non-empty chunks are in the view frustum, into the other buffer, which then becomes current.</summary>
    public class SystemChunkVisibilityCalc : ClientSystem
    {
        public SystemChunkVisibilityCalc(ClientMain game) : base(game) { }

        public override void OnFinalizeFrame(float dt)
        {
            int next = 1 - ClientChunk.bufIndex;
            var frustum = game.api.Render.DefaultFrustumCuller;
            foreach (var c in game.WorldMap.chunks)
            {
                if (c != null) c.CullVisible[next] = !c.Empty && frustum.SphereInFrustum(c.X * 32 + 16, c.Y * 32 + 16, c.Z * 32 + 16, 28);
            }
            ClientChunk.bufIndex = next;
        }
    }
}
