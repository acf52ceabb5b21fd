// Stand-in of the game: the client (world accessor, startup, frame loop, commands), its player and world copy, written from the add-on's calls.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.Common;
using Vintagestory.Server;

namespace Vintagestory.Client.NoObf
{
    public class ClientWorldPlayerData : IWorldPlayerData
    {
        public EnumGameMode CurrentGameMode { get; set; } = EnumGameMode.Survival;
        public float PickingRange { get; set; } = 4.5f;
    }

    public class ClientPlayer : IPlayer
    {
        public string PlayerUID { get; set; }
        public string PlayerName { get; set; }
        public EntityPlayer Entity { get; set; }
        public IWorldPlayerData WorldData { get; } = new ClientWorldPlayerData();
        /// <summary>
        /// In this stub InventoryManager is always null, whereas the game's player returns its
        /// inventory manager here.
        /// </summary>
        public IPlayerInventoryManager InventoryManager => null;
        /// <summary>
        /// In this stub CurrentEntitySelection is always null, whereas in the game it holds the
        /// entity the player is looking at, if there is one.
        /// </summary>
        public EntitySelection CurrentEntitySelection => null;
    }

    /// <summary>The client side of the single-player game: its world copy, systems, event manager and the frame.</summary>
    public class ClientMain : IClientWorldAccessor
    {
        private readonly GameHost host;
        public ClientCoreAPI api;
        public ClientEventManager eventManager;
        public ClientWorldMap WorldMap;
        public ChunkRenderer chunkRenderer;
        public ChunkTesselatorManager tesselatorManager;
        public ShapeTesselatorManager shapeTesselatorManager;
        public ClientChunkDataPool chunkDataPool = new ClientChunkDataPool();
        public ClientPlatformWindows Platform;
        public TextureAtlasManager BlockAtlas = new TextureAtlasManager();
        public List<ClientSystem> clientSystems = new List<ClientSystem>();
        public Dictionary<long, EntityRenderer> EntityRenderers = new Dictionary<long, EntityRenderer>();
        public Dictionary<long, Entity> LoadedEntities { get; } = new Dictionary<long, Entity>();
        public List<Item> Items = new List<Item>();
        public ClientPlayer player;
        public GuiDialogInventory inventoryDialog;
        public bool disposed;
        public int GameThreadId;
        private readonly List<Block> blocks = new List<Block>();
        private readonly BlockAccessorBase blockAccessor;
        private readonly ConcurrentQueue<(Action action, string code)> mainThreadTasks = new ConcurrentQueue<(Action, string)>();
        private readonly Stopwatch totalTime = Stopwatch.StartNew();

        public ClientMain(GameHost host)
        {
            this.host = host;
            string logFile = Path.Combine(GamePaths.Logs, "client-main.log");
            if (File.Exists(logFile)) File.Delete(logFile);
            Logger = new FileLogger(logFile, "Client");
            eventManager = new ClientEventManager(this);
            api = new ClientCoreAPI(this, AddonRoot);
            GuiAPI.Current = new GuiAPI(api);
            var smap = host.Server.WorldMap;
            WorldMap = new ClientWorldMap(this, smap.ChunkMapSizeX, smap.ChunkMapSizeY, smap.ChunkMapSizeZ);
            for (int cy = 0; cy < smap.ChunkMapSizeY; cy++)
                for (int cz = 0; cz < smap.ChunkMapSizeZ; cz++)
                    for (int cx = 0; cx < smap.ChunkMapSizeX; cx++)
                        WorldMap.SetChunk(cx, cy, cz, new ClientChunk { Data = chunkDataPool.Request(), Empty = true });
            blockAccessor = new BlockAccessorBase(WorldMap, this);
            chunkRenderer = new ChunkRenderer(this);
            Platform = new ClientPlatformWindows(this);
            clientSystems.Add(new ClientSystemStartup(this));
            clientSystems.Add(tesselatorManager = new ChunkTesselatorManager(this));
            clientSystems.Add(shapeTesselatorManager = new ShapeTesselatorManager(this));
            clientSystems.Add(new SystemRenderEntities(this));
            clientSystems.Add(new SystemChunkVisibilityCalc(this));
            clientSystems.Add(new SystemRainExposure(this));
            clientSystems.Add(new SystemNetworkProcess(this));
        }

        public ClientCoreAPI Api => api;
        ICoreAPI IWorldAccessor.Api => api;
        public EnumAppSide Side => EnumAppSide.Client;
        public ILogger Logger { get; }
        public IBlockAccessor BlockAccessor => blockAccessor;
        public BlockAccessorBase BlockAccessorBase => blockAccessor;
        public IList<Block> Blocks => blocks;
        public long ElapsedMilliseconds => totalTime.ElapsedMilliseconds;
        public IPlayer Player => player;
        public IEnumerable<Block> HostBlocks => host.Server.Blocks;
        public IEnumerable<Packet_BlockType> HostBlockTypePackets => host.Server.BlockTypePackets();
        public string AddonRoot => host.Server.AddonRoot;

        public Block GetBlock(int blockId) => blockId >= 0 && blockId < blocks.Count ? blocks[blockId] : null;
        public Block GetBlock(AssetLocation blockCode) => blocks.FirstOrDefault(b => b.Code == blockCode);
        /// <summary>
        /// This stub finds only the local player and returns null for any other uid, whereas the
        /// game's client world accessor looks among every player it knows of.
        /// </summary>
        public IPlayer PlayerByUid(string playerUid) => player != null && player.PlayerUID == playerUid ? player : null;
        public void UnregisterGameTickListener(long listenerId) => eventManager.RemoveGameTickListener(listenerId);

        /// <summary>
        /// The position is ignored here: every block with a resolved climate color map gets a
        /// ColorMapData built from the same two numbers, whereas the game derives the values from
        /// the climate at that position.
        /// </summary>
        public ColorMapData GetColorMapData(Block block, int posX, int posY, int posZ)
            => block?.ClimateColorMapResolved == null ? null : new ColorMapData(1, 0);

        /// <summary>Joins the local player: loads and starts the client mod systems, then runs the startup steps on the game thread.</summary>
        public void Start()
        {
            GameThreadId = Environment.CurrentManagedThreadId;
            Logger.Notification("Starting client");
            // The spawn point is fixed here at the map's horizontal centre at height 64, whereas
            // in the game the player's position comes from the server.
            var pos = new EntityPos { X = WorldMap.MapSizeX / 2 + 0.5, Y = 64, Z = WorldMap.MapSizeZ / 2 + 0.5 };
            player = new ClientPlayer { PlayerUID = GameHost.PlayerUid, PlayerName = GameHost.PlayerName };
            player.Entity = new EntityPlayer { PlayerUID = player.PlayerUID, Player = player, Api = api, World = this, EntityId = 1, Code = new AssetLocation("game:player"), Pos = pos };
            UpdateCamera();
            api.ModLoader.LoadMods(ModLoader.FindModAssemblies(AddonRoot), AddonRoot);
            api.ModLoader.StartMods();
            api.ModLoader.StartSided();
            ((ClientSystemStartup)clientSystems[0]).Run();
            Logger.Notification("Client running");
        }

        /// <summary>The server sent a changed block: its id and block entity are copied, then the chunk is redrawn.</summary>
        public void CopyBlockFromServer(BlockPos pos)
        {
            var p = pos.Copy();
            EnqueueMainThreadTask(() => ApplyBlock(p), "blockupdate");
        }

        /// <summary>The server sent a whole chunk again.</summary>
        public void CopyChunkFromServer(int cx, int cy, int cz)
            => EnqueueMainThreadTask(() => ApplyChunk(cx, cy, cz, true), "chunkupdate");

        private void ApplyBlock(BlockPos pos)
        {
            var schunk = host.Server.WorldMap.GetChunkAtBlockPos(pos.X, pos.InternalY, pos.Z);
            var chunk = WorldMap.GetChunkAtBlockPos(pos.X, pos.InternalY, pos.Z) as ClientChunk;
            if (schunk == null || chunk == null) return;
            int index = WorldChunk.Index3d(pos.X, pos.InternalY, pos.Z);
            int oldId = chunk.Data[index], newId = schunk.Data[index];
            schunk.BlockEntities.TryGetValue(pos, out var sbe);
            chunk.BlockEntities.TryGetValue(pos, out var be);
            if (oldId == newId && be != null && sbe != null && be.GetType() == sbe.GetType())
            {
                var tree = new TreeAttribute();
                sbe.ToTreeAttributes(tree);
                be.FromTreeAttributes(tree, this);
                WorldMap.MarkBlockDirty(pos);
                return;
            }
            if (be != null)
            {
                be.OnBlockRemoved();
                chunk.BlockEntities.Remove(pos);
            }
            chunk.Data[index] = newId;
            if (sbe != null) CopyBlockEntity(chunk, sbe);
            WorldMap.MarkBlockModified(pos, GetBlock(oldId));
        }

        /// <summary>A chunk from the server: block ids travel compressed, block entities as trees.</summary>
        public void ApplyChunk(int cx, int cy, int cz, bool priority)
        {
            var schunk = host.Server.WorldMap.GetChunk(cx, cy, cz);
            var ms = new MemoryStream();
            schunk.Data.CompressInto(ms);
            var chunk = ClientChunk.CreateNewCompressed(chunkDataPool, ms.ToArray());
            chunk.Empty = schunk.Empty;
            WorldMap.SetChunk(cx, cy, cz, chunk);
            foreach (var sbe in schunk.BlockEntities.Values) CopyBlockEntity(chunk, sbe);
            WorldMap.MarkChunkDirty(cx, cy, cz, priority);
        }

        private void CopyBlockEntity(ClientChunk chunk, BlockEntity sbe)
        {
            var block = GetBlock(chunk.Data[WorldChunk.Index3d(sbe.Pos.X, sbe.Pos.InternalY, sbe.Pos.Z)]);
            var be = block?.EntityClass == null ? null : ClassRegistryAPI.CreateBlockEntity(block.EntityClass);
            if (be == null) return;
            var tree = new TreeAttribute();
            sbe.ToTreeAttributes(tree);
            be.Pos = sbe.Pos.Copy();
            be.Block = block;
            be.FromTreeAttributes(tree, this);
            chunk.BlockEntities[be.Pos] = be;
            be.Initialize(api);
        }

        /// <summary>Runs a ".cmd args" line as a client chat command of the player (who holds every privilege); returns the reply.</summary>
        public string ExecuteCommand(string line)
        {
            string text = line.TrimStart('.');
            var caller = new Caller { Player = player, CallerPrivileges = new[] { "*" }, FromChatGroupId = GlobalConstants.GeneralChatGroup };
            try
            {
                var result = api.ChatCommands.Execute(text, caller);
                return result.StatusMessage ?? "";
            }
            catch (Exception e)
            {
                Logger.Error("Exception in command .{0}: {1}", text, e);
                return "Command failed: " + e.Message;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void EnqueueMainThreadTask(Action action, string code) => mainThreadTasks.Enqueue((action, code));

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ExecuteMainThreadTasks(float deltaTime)
        {
            int n = mainThreadTasks.Count;
            while (n-- > 0 && mainThreadTasks.TryDequeue(out var task))
            {
                try { task.action(); }
                catch (Exception e) { Logger.Error("Exception in main thread task {0}: {1}", task.code, e); }
            }
        }

        /// <summary>Called by the host every ~16 ms on the game thread.</summary>
        public void Frame(float dt) => MainRenderLoop(dt);

        /// <summary>One frame: tasks, tick listeners, tessellation, uploads, the render stages, the blit, the GUI.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void MainRenderLoop(float dt)
        {
            if (disposed) return;
            long now = ElapsedMilliseconds;
            ExecuteMainThreadTasks(dt);
            foreach (var s in clientSystems) s.OnNewFrameReadOnlyMainThread(dt);
            eventManager.TriggerGameTick(now, this);
            foreach (var e in LoadedEntities.Values.ToArray()) e.OnGameTick(dt);
            // In this stub OnSeperateThreadGameTick runs on the game thread once per frame, in
            // list order, whereas the game calls it from separate client threads.
            foreach (var s in clientSystems) s.OnSeperateThreadGameTick(dt);
            UpdateCamera();
            foreach (var s in clientSystems) s.OnBeforeFrame(dt);
            Platform.LoadFrameBuffer(EnumFrameBuffer.Primary);
            foreach (var stage in new[] { EnumRenderStage.Before, EnumRenderStage.ShadowFar, EnumRenderStage.ShadowNear, EnumRenderStage.Opaque, EnumRenderStage.OIT, EnumRenderStage.AfterOIT })
                TriggerRenderStage(stage, dt);
            Platform.BlitPrimaryToDefault();
            GuiAPI.Current.RenderFrame(dt);
            TriggerRenderStage(EnumRenderStage.Done, dt);
            foreach (var s in clientSystems) s.OnFinalizeFrame(dt);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void TriggerRenderStage(EnumRenderStage stage, float dt)
        {
            if (stage == EnumRenderStage.Opaque) chunkRenderer.RenderOpaque(dt);
            eventManager.TriggerRenderStage(stage, dt);
        }

        /// <summary>The camera sits at the player's eyes; the render stand-in takes its matrices and frustum from there.</summary>
        private void UpdateCamera()
        {
            var e = player.Entity;
            e.CameraPos.X = e.Pos.X; e.CameraPos.Y = e.Pos.Y + 1.62; e.CameraPos.Z = e.Pos.Z;
            api.Render.BeginFrame();
        }

        public void Dispose()
        {
            api.ModLoader.Dispose();
            disposed = true;
            Logger.Notification("Client stopped");
        }
    }
}
