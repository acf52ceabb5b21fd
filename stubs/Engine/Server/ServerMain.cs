// Stand-in of the game: the server, its systems, chunks, world map and client packets, written from the add-on's calls.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.Common;
using Vintagestory.GameContent;

namespace Vintagestory.Server
{
    public class ServerChunk : WorldChunk
    {
        public int X, Y, Z;
        public byte[] SavedData;
    }

    public class ServerWorldMap : WorldMap
    {
        private readonly ServerMain server;
        public readonly ServerChunk[] Chunks;

        public ServerWorldMap(ServerMain server, int sizeX, int sizeY, int sizeZ)
        {
            this.server = server;
            ChunkMapSizeX = sizeX; ChunkMapSizeY = sizeY; ChunkMapSizeZ = sizeZ;
            Chunks = new ServerChunk[sizeX * sizeY * sizeZ];
            for (int cy = 0; cy < sizeY; cy++)
                for (int cz = 0; cz < sizeZ; cz++)
                    for (int cx = 0; cx < sizeX; cx++)
                        Chunks[(cy * sizeZ + cz) * sizeX + cx] = new ServerChunk { X = cx, Y = cy, Z = cz, Empty = true };
        }

        public override IWorldAccessor World => server;

        public override WorldChunk GetChunk(int chunkX, int chunkY, int chunkZ)
        {
            if (chunkX < 0 || chunkY < 0 || chunkZ < 0 || chunkX >= ChunkMapSizeX || chunkY >= ChunkMapSizeY || chunkZ >= ChunkMapSizeZ) return null;
            return Chunks[(chunkY * ChunkMapSizeZ + chunkZ) * ChunkMapSizeX + chunkX];
        }

        public override void MarkBlockModified(BlockPos pos, Block oldBlock)
        {
            ((ServerChunk)GetChunkAtBlockPos(pos.X, pos.InternalY, pos.Z)).Empty = false;
            server.ModEventManager.TriggerBlockChanged(pos, oldBlock);
            server.DirtyBlocks.Add(pos.Copy());
        }

        public override void MarkBlockDirty(BlockPos pos) => server.DirtyBlocks.Add(pos.Copy());
        public override void MarkBlockEntityDirty(BlockPos pos) => server.DirtyBlocks.Add(pos.Copy());
    }

    public abstract class ServerSystem
    {
        protected ServerMain server;
        protected ServerSystem(ServerMain server) { this.server = server; }
        public virtual void OnServerTick(float dt) { }
    }

    /// <summary>Saves the world every AutoSaveIntervalSeconds; its chunk writer is a subscriber of the save event.</summary>
    public class ServerSystemAutoSave : ServerSystem
    {
        public int AutoSaveIntervalSeconds = 300;
        private long lastSaveMs;

        public ServerSystemAutoSave(ServerMain server) : base(server)
        {
            server.ModEventManager.OnGameWorldBeingSaved += SaveChunks;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnServerTick(float dt)
        {
            if (server.ElapsedMilliseconds - lastSaveMs < AutoSaveIntervalSeconds * 1000L) return;
            lastSaveMs = server.ElapsedMilliseconds;
            server.SaveGameWorld();
        }

        /// <summary>Writes every chunk, deflated, to Saves/world.bin; only chunks changed since the last save are compressed again.</summary>
        private void SaveChunks()
        {
            string dir = Path.Combine(GamePaths.DataPath, "Saves");
            Directory.CreateDirectory(dir);
            int packed = 0;
            // One flat file, Saves/world.bin, is rewritten on each save in place of the game's
            // savegame database. Each chunk record holds X, Y, Z, the byte length and then the
            // compressed data.
            using var w = new BinaryWriter(File.Create(Path.Combine(dir, "world.bin")));
            w.Write(server.WorldMap.Chunks.Length);
            foreach (var chunk in server.WorldMap.Chunks)
            {
                if (chunk.SavedData == null || chunk.DirtyForSaving)
                {
                    var ms = new MemoryStream();
                    chunk.Data.CompressInto(ms);
                    chunk.SavedData = ms.ToArray();
                    chunk.DirtyForSaving = false;
                    packed++;
                }
                w.Write(chunk.X); w.Write(chunk.Y); w.Write(chunk.Z);
                w.Write(chunk.SavedData.Length);
                w.Write(chunk.SavedData);
            }
            server.Logger.Notification("Saved {0} chunks ({1} changed) to Saves/world.bin", server.WorldMap.Chunks.Length, packed);
        }
    }

    /// <summary>Loads the chunk columns ring by ring around the spawn, one ring a second, announcing each column as it loads.</summary>
    public class ServerSystemSupplyChunks : ServerSystem
    {
        public const int MsPerRing = 1000;
        private int ringsDone = -1;
        private long startMs = -1;

        public ServerSystemSupplyChunks(ServerMain server) : base(server) { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnServerTick(float dt)
        {
            var map = server.WorldMap;
            if (startMs < 0) startMs = server.ElapsedMilliseconds;
            // Columns load by their distance from the map's centre column, one ring per MsPerRing,
            // whatever the players' positions, while the game loads columns around each player. On
            // the 8x8 map the centre is column 4,4, so rings 0 to 4 cover every column and later
            // rings match none.
            int ring = (int)((server.ElapsedMilliseconds - startMs) / MsPerRing);
            int scx = map.ChunkMapSizeX / 2, scz = map.ChunkMapSizeZ / 2;
            while (ringsDone < ring && ringsDone < Math.Max(map.ChunkMapSizeX, map.ChunkMapSizeZ))
            {
                ringsDone++;
                for (int cx = 0; cx < map.ChunkMapSizeX; cx++)
                    for (int cz = 0; cz < map.ChunkMapSizeZ; cz++)
                    {
                        if (Math.Max(Math.Abs(cx - scx), Math.Abs(cz - scz)) != ringsDone) continue;
                        var column = new IWorldChunk[map.ChunkMapSizeY];
                        for (int cy = 0; cy < column.Length; cy++) column[cy] = map.GetChunk(cx, cy, cz);
                        server.ModEventManager.TriggerChunkColumnLoaded(new Vec2i(cx, cz), column);
                    }
            }
        }
    }

    public class Packet_ChatLine
    {
        public string Message;
        public int Groupid;
    }

    public class Packet_Client
    {
        public const int ChatLineId = 4;
        public int Id;
        public Packet_ChatLine Chatline;
    }

    public class ReceivedClientPacket
    {
        public ServerPlayer client;
        public Packet_Client packet;
    }

    /// <summary>A mod network channel: handlers indexed by message id.</summary>
    public class NetworkChannel
    {
        public string ChannelName;
        public Delegate[] handlers = new Delegate[0];

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnPacket(Packet_CustomPacket p, IServerPlayer player)
        {
            if (p.MessageId >= 0 && p.MessageId < handlers.Length) handlers[p.MessageId]?.DynamicInvoke(player, p.Data);
        }
    }

    /// <summary>The server: world, systems, event manager, chat commands, player and the per-tick work.</summary>
    public class ServerMain : IServerWorldAccessor
    {
        /// <summary>
        /// The world has a fixed size of 8x8 columns, 4 chunks high, which with 32-block chunks is
        /// 256x128x256 blocks. This size does not come from the world config as in the game.
        /// </summary>
        public const int ChunkColumnsX = 8, ChunkColumnsZ = 8, ChunksHigh = 4;
        public ServerCoreAPI api;
        public ServerEventManager ModEventManager;
        public ServerWorldMap WorldMap;
        public List<ServerSystem> Systems = new List<ServerSystem>();
        public Dictionary<string, ServerPlayer> PlayersByUid = new Dictionary<string, ServerPlayer>();
        public HashSet<BlockPos> DirtyBlocks = new HashSet<BlockPos>();
        public Dictionary<long, Entity> LoadedEntities = new Dictionary<long, Entity>();
        public List<Item> Items = new List<Item>();
        public bool Dedicated;
        public string AddonRoot;
        /// <summary>Set by the host: hands changed blocks and resent chunks to the client.</summary>
        public Action<BlockPos> BlockSent;
        public Action<int, int, int> ChunkSent;
        private readonly List<Block> blocks = new List<Block>();
        private readonly ConcurrentQueue<Action> mainThreadTasks = new ConcurrentQueue<Action>();
        private readonly Stopwatch totalTime = Stopwatch.StartNew();
        private long lastTickMs;
        private BlockAccessorBase blockAccessor;

        public ServerMain(string addonRoot, bool dedicated)
        {
            Dedicated = dedicated;
            AddonRoot = addonRoot;
            string logFile = Path.Combine(GamePaths.Logs, "server-main.log");
            if (File.Exists(logFile)) File.Delete(logFile);
            Logger = new FileLogger(logFile, "Server");
            ModEventManager = new ServerEventManager(this);
            api = new ServerCoreAPI(this, Path.Combine(addonRoot, "assets"));
            WorldMap = new ServerWorldMap(this, ChunkColumnsX, ChunksHigh, ChunkColumnsZ);
            blockAccessor = new BlockAccessorBase(WorldMap, this);
            Systems.Add(new ServerSystemSupplyChunks(this));
            Systems.Add(new ServerSystemAutoSave(this));
        }

        public ICoreAPI Api => api;
        public EnumAppSide Side => EnumAppSide.Server;
        public ILogger Logger { get; }
        public IBlockAccessor BlockAccessor => blockAccessor;
        public IList<Block> Blocks => blocks;
        public long ElapsedMilliseconds => totalTime.ElapsedMilliseconds;
        public IEnumerable<ServerPlayer> Players => PlayersByUid.Values;

        public Block GetBlock(int blockId) => blockId >= 0 && blockId < blocks.Count ? blocks[blockId] : null;
        public Block GetBlock(AssetLocation blockCode) => blocks.FirstOrDefault(b => b.Code == blockCode);
        public IPlayer PlayerByUid(string playerUid) => playerUid != null && PlayersByUid.TryGetValue(playerUid, out var p) ? p : null;
        public void UnregisterGameTickListener(long listenerId) => ModEventManager.RemoveGameTickListener(listenerId);

        /// <summary>Builds the world (full-cube blocks, ground, the chiseled blocks of the world lines) and starts the server mod systems.</summary>
        public void Start(IEnumerable<string> worldLines)
        {
            Logger.Notification("Starting server{0}", Dedicated ? " (dedicated)" : "");
            ClassRegistryAPI.RegisterBlockEntityType("Chisel", typeof(BlockEntityChisel));
            ClassRegistryAPI.RegisterBlockEntityType("MicroBlock", typeof(BlockEntityMicroBlock));
            ClassRegistryAPI.RegisterBlockEntityType("Firepit", typeof(BlockEntityFirepit));
            ClassRegistryAPI.RegisterBlockEntityType("Barrel", typeof(BlockEntityBarrel));
            ClassRegistryAPI.RegisterBlockEntityType("HenBox", typeof(BlockEntityHenBox));
            ClassRegistryAPI.RegisterBlockEntityType("GenericTypedContainer", typeof(BlockEntityGenericTypedContainer));
            ClassRegistryAPI.RegisterBlockEntityType("FastForwardGrowth", typeof(BlockEntityFastForwardGrowth));
            ClassRegistryAPI.RegisterBlockEntityType("Generic", typeof(BlockEntityGeneric));
            ClassRegistryAPI.RegisterBlockEntityBehaviorClass("FruitingBush", typeof(BEBehaviorFruitingBush));
            ClassRegistryAPI.RegisterBlockEntityBehaviorClass("Animatable", typeof(BEBehaviorAnimatable));
            ClassRegistryAPI.RegisterBlockEntityBehaviorClass("MPAxle", typeof(Vintagestory.GameContent.Mechanics.BEBehaviorMPAxle));
            CreateBlocks();
            GenerateWorld();
            Furnish();
            foreach (var line in worldLines) Logger.Notification(Chisel(line));
            DirtyBlocks.Clear();
            ModEventManager.TriggerServerRunPhase(EnumServerRunPhase.Start);
            api.ModLoader.LoadMods(ModLoader.FindModAssemblies(AddonRoot), AddonRoot);
            api.ModLoader.StartMods();
            api.ModLoader.OnAssetsLoaded();
            ModEventManager.TriggerServerRunPhase(EnumServerRunPhase.Initialization);
            api.ModLoader.StartSided();
            ModEventManager.TriggerServerRunPhase(EnumServerRunPhase.WorldReady);
            ModEventManager.TriggerServerRunPhase(EnumServerRunPhase.GameReady);
            RegisterBuiltinCommands();
            ModEventManager.TriggerServerRunPhase(EnumServerRunPhase.RunGame);
            Logger.Notification("Server running, world {0}x{1}x{2} blocks", WorldMap.MapSizeX, WorldMap.MapSizeY, WorldMap.MapSizeZ);
        }

        /// <summary>The materials of chiseled blocks: the full-cube blocks, ids 1..N.</summary>
        public List<Block> FullCubeBlocks => blocks.Where(b => b.BlockId > 0 && b.DrawType == EnumDrawType.Cube).ToList();

        private void CreateBlocks()
        {
            blocks.Add(new Block { Code = new AssetLocation("game:air"), BlockId = 0, DrawType = EnumDrawType.Empty, BlockMaterial = EnumBlockMaterial.Air, SideSolid = new SmallBoolArray(0), SideOpaque = new SmallBoolArray(0) });
            AddCube("game:rock-granite", EnumBlockMaterial.Stone);
            AddCube("game:soil-medium-normal", EnumBlockMaterial.Soil);
            AddCube("game:planks-oak-ud", EnumBlockMaterial.Wood);
            AddCube("game:cobblestone-granite", EnumBlockMaterial.Stone);
            blocks.Add(new BlockMicroBlock
            {
                Code = new AssetLocation("game:chiseledblock"), BlockId = blocks.Count, EntityClass = "Chisel", DrawType = EnumDrawType.JSON,
                SideSolid = new SmallBoolArray(0), SideOpaque = new SmallBoolArray(0)
            });
            AddShaped("game:firepit-extinct", "Firepit");
            AddShaped("game:barrel", "Barrel");
            AddShaped("game:henbox", "HenBox");
            AddShaped("game:chest-east", "GenericTypedContainer");
            AddShaped("game:bigberrybush-blueberry-ripe", "FastForwardGrowth", "FruitingBush");
            AddShaped("game:quern-granite", "Generic", "Animatable");
            AddShaped("game:woodenaxle-ns", "Generic", "MPAxle");
            Items.Add(new Item { Code = new AssetLocation("game:ingot-copper"), Id = 1 });
        }

        /// <summary>A block drawn from a shape (not a cube), with its block entity and the behaviours that block entity gets.</summary>
        private void AddShaped(string code, string entityClass, params string[] behaviors)
        {
            blocks.Add(new Block
            {
                Code = new AssetLocation(code), BlockId = blocks.Count, EntityClass = entityClass, DrawType = EnumDrawType.JSON, BlockMaterial = EnumBlockMaterial.Wood,
                SideSolid = new SmallBoolArray(0), SideOpaque = new SmallBoolArray(0),
                BlockEntityBehaviors = behaviors.Select(b => new BlockEntityBehaviorType { Name = b }).ToArray()
            });
            attributesJson[blocks.Count - 1] = ShapedAttributes;
            blocks[blocks.Count - 1].Attributes = new JsonObject(Newtonsoft.Json.Linq.JToken.Parse(ShapedAttributes));
        }

        private const string ShapedAttributes = "{ \"handbook\": { \"groupBy\": [\"shaped\"] }, \"rightClickPickup\": false }";

        private readonly Dictionary<int, string> attributesJson = new Dictionary<int, string>();

        /// <summary>The block types as they go to a joining client, attributes as JSON text.</summary>
        public IEnumerable<Packet_BlockType> BlockTypePackets()
            => blocks.Select(b => new Packet_BlockType { Code = b.Code.ToString(), BlockId = b.BlockId, EntityClass = b.EntityClass, Attributes = attributesJson.GetValueOrDefault(b.BlockId) });

        /// <summary>A few things in front of the player (who looks toward -Z) and a few behind, and three creatures.</summary>
        private void Furnish()
        {
            void Place(string code, int x, int z) => blockAccessor.SetBlock(GetBlock(new AssetLocation(code)).BlockId, new BlockPos(x, 64, z));
            Place("game:firepit-extinct", 127, 122);
            Place("game:firepit-extinct", 128, 136);
            foreach (var pos in new[] { new BlockPos(127, 64, 122), new BlockPos(128, 64, 136) })
                ((BlockEntityFirepit)blockAccessor.GetBlockEntity(pos)).Inventory[1].Itemstack = new ItemStack(Items[0]);
            Place("game:barrel", 129, 122);
            Place("game:henbox", 125, 122);
            Place("game:chest-east", 131, 122);
            Place("game:bigberrybush-blueberry-ripe", 133, 122);
            Place("game:quern-granite", 123, 122);
            Place("game:quern-granite", 126, 136);
            Place("game:woodenaxle-ns", 130, 120);
            Place("game:woodenaxle-ns", 130, 136);
            Spawn(new EntityTrader { Code = new AssetLocation("game:humanoid-trader-commodities") }, 128.5, 120.5);
            Spawn(new EntityTrader { Code = new AssetLocation("game:humanoid-trader-foods") }, 128.5, 96.5);
            var boat = new EntityBoat { Code = new AssetLocation("game:boat-raft") };
            boat.SidedBehaviors.Add(new EntityBehaviorPassivePhysicsMultiBox(boat));
            Spawn(boat, 133.5, 118.5);
        }

        private void Spawn(Entity entity, double x, double z)
        {
            entity.EntityId = 100 + LoadedEntities.Count;
            entity.Api = api;
            entity.World = this;
            entity.Pos.X = x; entity.Pos.Y = 64; entity.Pos.Z = z;
            // Every spawned entity gets the same 0.6 by 1.8 selection box, whereas the game takes
            // it from the entity's type.
            entity.SelectionBox = new Cuboidf(-0.3f, 0, -0.3f, 0.3f, 1.8f, 0.3f);
            if (entity is EntityAgent)
            {
                var anim = new AnimationManager();
                anim.Init(api, entity);
                entity.AnimManager = anim;
                entity.SidedBehaviors.Add(new EntityBehaviorSelectionBoxes(entity));
            }
            LoadedEntities[entity.EntityId] = entity;
        }

        private void AddCube(string code, EnumBlockMaterial material)
            => blocks.Add(new Block { Code = new AssetLocation(code), BlockId = blocks.Count, BlockMaterial = material });

        private void GenerateWorld()
        {
            int rock = GetBlock(new AssetLocation("game:rock-granite")).BlockId, soil = GetBlock(new AssetLocation("game:soil-medium-normal")).BlockId;
            foreach (var chunk in WorldMap.Chunks)
            {
                // Flat terrain stands in for world generation, and i / 1024 is the height within a
                // chunk of 32x32 layers. So y 0 to 60 is granite and y 61 to 63 is soil, while
                // chunks from y 64 up (Y 2 and 3) stay air.
                if (chunk.Y * 32 >= 64) continue;
                for (int i = 0; i < ChunkData.Size; i++)
                {
                    int y = chunk.Y * 32 + i / 1024;
                    chunk.Data[i] = y < 61 ? rock : soil;
                }
                chunk.Empty = false;
            }
        }

        /// <summary>"chisel X Y Z x1 y1 z1 x2 y2 z2 m ...": a chiseled block at X Y Z of voxel boxes (0-16), m an index into the full-cube blocks.</summary>
        public string Chisel(string line)
        {
            var w = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            if (w.Length < 11 || w[0] != "chisel" || (w.Length - 4) % 7 != 0) return "usage: chisel X Y Z x1 y1 z1 x2 y2 z2 m [x1 y1 z1 x2 y2 z2 m ...]";
            var n = w.Skip(1).Select(s => int.Parse(s, CultureInfo.InvariantCulture)).ToArray();
            var pos = new BlockPos(n[0], n[1], n[2]);
            if (WorldMap.GetChunkAtBlockPos(pos.X, pos.Y, pos.Z) == null) return "outside the world: " + pos;
            var cubes = FullCubeBlocks;
            var ids = new List<int>();
            var boxes = new List<(int, int, int, int, int, int, int)>();
            for (int i = 3; i < n.Length; i += 7)
            {
                if (n[i + 6] < 0 || n[i + 6] >= cubes.Count) return $"material {n[i + 6]} is not 0..{cubes.Count - 1}";
                if (n[i] >= n[i + 3] || n[i + 1] >= n[i + 4] || n[i + 2] >= n[i + 5]) return $"empty box {n[i]} {n[i + 1]} {n[i + 2]} {n[i + 3]} {n[i + 4]} {n[i + 5]}";
                int id = cubes[n[i + 6]].BlockId;
                if (!ids.Contains(id)) ids.Add(id);
                boxes.Add((Math.Clamp(n[i], 0, 16), Math.Clamp(n[i + 1], 0, 16), Math.Clamp(n[i + 2], 0, 16),
                           Math.Clamp(n[i + 3], 0, 16), Math.Clamp(n[i + 4], 0, 16), Math.Clamp(n[i + 5], 0, 16), ids.IndexOf(id)));
            }
            blockAccessor.SetBlock(GetBlock(new AssetLocation("game:chiseledblock")).BlockId, pos);
            var be = (BlockEntityMicroBlock)blockAccessor.GetBlockEntity(pos);
            be.SetVoxels(boxes, ids.ToArray());
            be.MarkDirty(true);
            return $"chiseled block at {pos}: {boxes.Count} boxes";
        }

        private void RegisterBuiltinCommands()
        {
            api.ChatCommands.Create("autosavenow").WithDescription("Saves the world now").RequiresPrivilege(Privilege.controlserver)
                .HandleWith(_ => { SaveGameWorld(); return TextCommandResult.Success("Autosave completed"); });
        }

        public ServerPlayer JoinPlayer(string uid, string name)
        {
            var player = new ServerPlayer(uid, name);
            player.Entity = new EntityPlayer { PlayerUID = uid, Player = player, Api = api, World = this, EntityId = PlayersByUid.Count + 1, Code = new AssetLocation("game:player") };
            // Every player is placed at the map's centre, 128.5, 64, 128.5, rather than at the
            // world's spawn point as in the game.
            player.Entity.Pos.X = WorldMap.MapSizeX / 2 + 0.5;
            player.Entity.Pos.Y = 64;
            player.Entity.Pos.Z = WorldMap.MapSizeZ / 2 + 0.5;
            PlayersByUid[uid] = player;
            Logger.Notification("{0} joined", name);
            ModEventManager.TriggerPlayerJoin(player);
            return player;
        }

        public void SaveGameWorld()
        {
            var sw = Stopwatch.StartNew();
            Logger.Notification("Autosaving game world...");
            ModEventManager.TriggerGameWorldBeingSaved();
            Logger.Notification("Game world saved in {0} ms", sw.ElapsedMilliseconds);
        }

        /// <summary>One server tick: main-thread tasks, systems, tick listeners, then changed blocks go out.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Process()
        {
            long now = ElapsedMilliseconds;
            float dt = (now - lastTickMs) / 1000f;
            lastTickMs = now;
            ProcessMainThreadTasks();
            foreach (var s in Systems) s.OnServerTick(dt);
            ModEventManager.TriggerGameTick(now, this);
            foreach (var e in LoadedEntities.Values.ToArray()) e.OnGameTick(dt);
            SendDirtyBlocks();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ProcessMainThreadTasks()
        {
            while (mainThreadTasks.TryDequeue(out var task))
            {
                try { task(); }
                catch (Exception e) { Logger.Error("Exception in main thread task: {0}", e); }
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void EnqueueMainThreadTask(Action action) => mainThreadTasks.Enqueue(action);

        public void SendDirtyBlocks()
        {
            if (DirtyBlocks.Count == 0) return;
            var list = DirtyBlocks.ToArray();
            DirtyBlocks.Clear();
            foreach (var pos in list) BlockSent?.Invoke(pos);
        }

        public void SendChunk(int chunkX, int chunkY, int chunkZ) => ChunkSent?.Invoke(chunkX, chunkY, chunkZ);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void HandleClientPacket_mainthread(ReceivedClientPacket cpk)
        {
            // Only chat-line packets are handled here and any other packet id is dropped, while
            // the game handles many kinds of client packet.
            if (cpk.packet.Id == Packet_Client.ChatLineId) HandleChatLine(cpk.client, cpk.packet.Chatline.Message);
        }

        /// <summary>A "/cmd" line runs as a chat command of the player; the result is sent to the player as chat.</summary>
        private void HandleChatLine(ServerPlayer player, string message)
        {
            if (!message.StartsWith("/"))
            {
                foreach (var p in Players) p.SendMessage(GlobalConstants.GeneralChatGroup, player.PlayerName + ": " + message, EnumChatType.OthersMessage);
                return;
            }
            var result = ExecuteCommand(message.Substring(1), player);
            if (!string.IsNullOrEmpty(result.StatusMessage))
                player.SendMessage(GlobalConstants.GeneralChatGroup, result.StatusMessage, result.Status == EnumCommandStatus.Success ? EnumChatType.CommandSuccess : EnumChatType.CommandError);
        }

        /// <summary>Runs a command line without its "/"; a null player is the server console.</summary>
        public TextCommandResult ExecuteCommand(string lineWithoutPrefix, ServerPlayer player)
        {
            var caller = new Caller { Player = player, CallerPrivileges = player?.Privileges ?? new[] { "*" }, FromChatGroupId = GlobalConstants.GeneralChatGroup };
            try { return api.ChatCommands.Execute(lineWithoutPrefix, caller); }
            catch (Exception e)
            {
                Logger.Error("Exception in command /{0}: {1}", lineWithoutPrefix, e);
                return TextCommandResult.Error("Command failed: " + e.Message);
            }
        }

        public void Dispose()
        {
            ModEventManager.TriggerServerRunPhase(EnumServerRunPhase.Shutdown);
            api.ModLoader.Dispose();
            Logger.Notification("Server stopped");
        }
    }
}
