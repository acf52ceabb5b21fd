// Stand-in of the game: the server event manager, the server api and the server player, written from the add-on's calls.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.API.Util;
using Vintagestory.Common;

namespace Vintagestory.Server
{
    public class ServerEventManager : EventManager
    {
        private readonly ServerMain server;
        public Action OnGameWorldBeingSaved;
        public PlayerDelegate OnPlayerJoin;
        public ChunkColumnLoadedDelegate OnChunkColumnLoaded;
        public BlockChangedDelegate OnBlockChanged;
        public Action OnLevelFinalize;
        public Action OnReloadShapes;
        public Dictionary<EnumServerRunPhase, List<Action>> serverRunPhaseDelegates = new Dictionary<EnumServerRunPhase, List<Action>>();

        public ServerEventManager(ServerMain server) { this.server = server; }

        public override ILogger Logger => server.Logger;
        public override long InWorldEllapsedMs => server.ElapsedMilliseconds;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void TriggerGameWorldBeingSaved() => Each(OnGameWorldBeingSaved, "OnGameWorldBeingSaved", d => d());

        public void TriggerPlayerJoin(IServerPlayer player) => Each(OnPlayerJoin, "PlayerJoin", d => d(player));

        public void TriggerChunkColumnLoaded(Vec2i chunkCoord, IWorldChunk[] chunks) => Each(OnChunkColumnLoaded, "ChunkColumnLoaded", d => d(chunkCoord, chunks));

        public void TriggerBlockChanged(BlockPos pos, Block oldBlock) => Each(OnBlockChanged, "BlockChanged", d => d(pos, oldBlock));

        public void TriggerServerRunPhase(EnumServerRunPhase phase)
        {
            if (!serverRunPhaseDelegates.TryGetValue(phase, out var list)) return;
            foreach (var d in list.ToArray()) Each(d, "ServerRunPhase " + phase, h => h());
        }
    }

    /// <summary>The server's IServerEventAPI: forwards to the server event manager.</summary>
    public class ServerEventAPI : IServerEventAPI
    {
        private readonly ServerMain server;
        private readonly ServerEventManager eventManager;

        public ServerEventAPI(ServerMain server)
        {
            this.server = server;
            eventManager = server.ModEventManager;
        }

        public event PlayerDelegate PlayerJoin { add => eventManager.OnPlayerJoin += value; remove => eventManager.OnPlayerJoin -= value; }
        public event ChunkColumnLoadedDelegate ChunkColumnLoaded { add => eventManager.OnChunkColumnLoaded += value; remove => eventManager.OnChunkColumnLoaded -= value; }
        public event BlockChangedDelegate BlockChanged { add => eventManager.OnBlockChanged += value; remove => eventManager.OnBlockChanged -= value; }
        public event Action LevelFinalize { add => eventManager.OnLevelFinalize += value; remove => eventManager.OnLevelFinalize -= value; }
        public event Action ReloadShapes { add => eventManager.OnReloadShapes += value; remove => eventManager.OnReloadShapes -= value; }
        /// <summary>
        /// This stub never raises OnTrySpawnEntity or OnEntitySpawn, not even when ServerMain
        /// spawns its entities, while the game raises them when an entity spawns.
        /// </summary>
        public event Func<Entity, bool> OnTrySpawnEntity;
        public event Action<Entity> OnEntitySpawn;

        public void ServerRunPhase(EnumServerRunPhase runPhase, Action handler)
        {
            if (!eventManager.serverRunPhaseDelegates.TryGetValue(runPhase, out var list)) eventManager.serverRunPhaseDelegates[runPhase] = list = new List<Action>();
            list.Add(handler);
        }

        public long RegisterGameTickListener(Action<float> onGameTick, int millisecondInterval, int initialDelayOffsetMs = 0)
            => eventManager.AddGameTickListener(onGameTick, millisecondInterval, initialDelayOffsetMs);

        public long RegisterGameTickListener(Action<IWorldAccessor, BlockPos, float> onGameTick, BlockPos pos, int millisecondInterval, int initialDelayOffsetMs = 0)
            => eventManager.AddGameTickListener(onGameTick, server, pos, millisecondInterval, initialDelayOffsetMs);

        public void UnregisterGameTickListener(long listenerId) => eventManager.RemoveGameTickListener(listenerId);

        public long RegisterCallback(Action<float> onDelayedCallback, int millisecondDelay) => eventManager.AddDelayedCallback(onDelayedCallback, millisecondDelay);

        public void UnregisterCallback(long listenerId) => eventManager.RemoveDelayedCallback(listenerId);
    }

    public class ServerCoreAPI : ICoreServerAPI, IWorldManagerAPI
    {
        private readonly ServerMain server;

        public ServerCoreAPI(ServerMain server, string assetsFolder)
        {
            this.server = server;
            Event = new ServerEventAPI(server);
            ModLoader = new ModLoader(this, EnumAppSide.Server);
            Assets = new AssetManager(assetsFolder);
        }

        public EnumAppSide Side => EnumAppSide.Server;
        public ILogger Logger => server.Logger;
        public IServerWorldAccessor World => server;
        IWorldAccessor ICoreAPI.World => server;
        public IServerEventAPI Event { get; }
        IEventAPI ICoreAPI.Event => Event;
        public ModLoader ModLoader { get; }
        IModLoader ICoreAPI.ModLoader => ModLoader;
        public ChatCommandApi ChatCommands { get; } = new ChatCommandApi();
        IChatCommandApi ICoreAPI.ChatCommands => ChatCommands;
        public IClassRegistryAPI ClassRegistry { get; } = new ClassRegistryAPI();
        public IAssetManager Assets { get; }
        public bool IsSinglePlayer => !server.Dedicated;
        public IWorldManagerAPI WorldManager => this;

        public T LoadModConfig<T>(string jsonfilename) => ModConfigFiles.Load<T>(jsonfilename);
        public void StoreModConfig<T>(T jsonSerializeableData, string filename) => ModConfigFiles.Store(jsonSerializeableData, filename);

        /// <summary>
        /// onlyIfInRange is ignored and the chunk always goes to the host's ChunkSent. The game
        /// limits the send to players in range when that flag is set.
        /// </summary>
        public void BroadcastChunk(int chunkX, int chunkY, int chunkZ, bool onlyIfInRange = true) => server.SendChunk(chunkX, chunkY, chunkZ);
    }

    public class ServerWorldPlayerData : IWorldPlayerData
    {
        public EnumGameMode CurrentGameMode { get; set; } = EnumGameMode.Survival;
        public float PickingRange { get; set; } = 4.5f;
    }

    /// <summary>The one player; holds every privilege; chat sent to it is printed, or captured while a command of it runs.</summary>
    public class ServerPlayer : IServerPlayer
    {
        public string PlayerUID { get; }
        public string PlayerName { get; }
        public EntityPlayer Entity { get; set; }
        public IWorldPlayerData WorldData { get; } = new ServerWorldPlayerData();
        /// <summary>
        /// In this stub, InventoryManager and CurrentEntitySelection are always null, while the
        /// game gives the player's inventories and the entity the player is looking at.
        /// </summary>
        public IPlayerInventoryManager InventoryManager => null;
        public EntitySelection CurrentEntitySelection => null;
        public string[] Privileges = { "*" };
        private StringBuilder capture;

        public ServerPlayer(string uid, string name) { PlayerUID = uid; PlayerName = name; }

        /// <summary>
        /// This stub returns true for any privilege code. The game checks the privileges that the
        /// player's role and grants give.
        /// </summary>
        public bool HasPrivilege(string privilegeCode) => true;

        public void SendMessage(int groupId, string message, EnumChatType chatType, string data = null)
        {
            if (capture != null) capture.Append(capture.Length > 0 ? "\n" : "").Append(message);
            else Console.WriteLine(message);
        }

        public void BeginCapture() => capture = new StringBuilder();

        public string EndCapture()
        {
            string text = capture?.ToString() ?? "";
            capture = null;
            return text;
        }
    }
}
