// Stand-in of the game: the client event manager, the client event api and the client core api, written from the add-on's calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.API.Util;
using Vintagestory.Common;

namespace Vintagestory.Client.NoObf
{
    public class RenderHandler
    {
        public IRenderer Renderer;
        public string ProfilingName;
    }

    /// <summary>The client's listeners: tick listeners and callbacks (base), renderers per stage, event delegates.</summary>
    public class ClientEventManager : EventManager
    {
        private readonly ClientMain game;
        public List<RenderHandler>[] renderersByStage;
        public Action OnLevelFinalize;
        public Action OnReloadShapes;
        public BlockChangedDelegate OnBlockChanged;
        public ActionBoolReturn OnReloadShader;

        public ClientEventManager(ClientMain game)
        {
            this.game = game;
            renderersByStage = new List<RenderHandler>[Enum.GetValues(typeof(EnumRenderStage)).Length];
            for (int i = 0; i < renderersByStage.Length; i++) renderersByStage[i] = new List<RenderHandler>();
        }

        public override ILogger Logger => game.Logger;
        public override long InWorldEllapsedMs => game.ElapsedMilliseconds;

        /// <summary>Keeps the stage's list sorted by RenderOrder.</summary>
        public void RegisterRenderer(IRenderer renderer, EnumRenderStage stage, string profilingName)
        {
            var list = renderersByStage[(int)stage];
            int i = 0;
            while (i < list.Count && list[i].Renderer.RenderOrder <= renderer.RenderOrder) i++;
            list.Insert(i, new RenderHandler { Renderer = renderer, ProfilingName = profilingName });
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UnregisterRenderer(IRenderer handler, EnumRenderStage stage)
        {
            var list = renderersByStage[(int)stage];
            int i = list.FindIndex(h => h.Renderer == handler);
            if (i >= 0) list.RemoveAt(i);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void TriggerRenderStage(EnumRenderStage stage, float dt)
        {
            foreach (var h in renderersByStage[(int)stage].ToArray())
            {
                try { h.Renderer.OnRenderFrame(dt, stage); }
                catch (Exception e) { Logger.Error("Exception in renderer {0} ({1}): {2}", h.ProfilingName, h.Renderer.GetType().Name, e); }
            }
        }

        public void TriggerLevelFinalize() => Each(OnLevelFinalize, "LevelFinalize", d => d());

        public void TriggerBlockChanged(BlockPos pos, Block oldBlock) => Each(OnBlockChanged, "BlockChanged", d => d(pos, oldBlock));

        /// <summary>A chunk's new meshes are uploaded: runs the callbacks given to MarkChunkDirty for it.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void TriggerChunkRetesselated(Vec3i chunkCoord, ClientChunk chunk)
        {
            var callbacks = chunk.onRetesselated;
            chunk.onRetesselated = null;
            Each(callbacks, "ChunkRetesselated " + chunkCoord, d => d());
        }
    }

    /// <summary>The client's IClientEventAPI: forwards to the client event manager.</summary>
    public class ClientEventAPI : IClientEventAPI
    {
        private readonly ClientMain game;
        private readonly ClientEventManager eventManager;

        public ClientEventAPI(ClientMain game)
        {
            this.game = game;
            eventManager = game.eventManager;
        }

        public event Action LevelFinalize { add => eventManager.OnLevelFinalize += value; remove => eventManager.OnLevelFinalize -= value; }
        public event Action ReloadShapes { add => eventManager.OnReloadShapes += value; remove => eventManager.OnReloadShapes -= value; }
        public event BlockChangedDelegate BlockChanged { add => eventManager.OnBlockChanged += value; remove => eventManager.OnBlockChanged -= value; }
        public event ActionBoolReturn ReloadShader { add => eventManager.OnReloadShader += value; remove => eventManager.OnReloadShader -= value; }

        public void RegisterRenderer(IRenderer renderer, EnumRenderStage stage, string profilingName = null)
            => eventManager.RegisterRenderer(renderer, stage, profilingName);

        public void UnregisterRenderer(IRenderer renderer, EnumRenderStage renderStage) => eventManager.UnregisterRenderer(renderer, renderStage);

        public long RegisterGameTickListener(Action<float> onGameTick, int millisecondInterval, int initialDelayOffsetMs = 0)
            => eventManager.AddGameTickListener(onGameTick, millisecondInterval, initialDelayOffsetMs);

        public void UnregisterGameTickListener(long listenerId) => eventManager.RemoveGameTickListener(listenerId);

        public long RegisterCallback(Action<float> onDelayedCallback, int millisecondDelay) => eventManager.AddDelayedCallback(onDelayedCallback, millisecondDelay);

        public void UnregisterCallback(long listenerId) => eventManager.RemoveDelayedCallback(listenerId);
    }

    public class ClientCoreAPI : ICoreClientAPI
    {
        private readonly ClientMain game;

        public ClientCoreAPI(ClientMain game, string addonRoot)
        {
            this.game = game;
            Event = new ClientEventAPI(game);
            ModLoader = new ModLoader(this, EnumAppSide.Client);
            Assets = new AssetManager(Path.Combine(addonRoot, "assets"));
            Shader = new ShaderAPI(Assets);
            Render = new RenderAPIGame(this);
        }

        public EnumAppSide Side => EnumAppSide.Client;
        public ILogger Logger => game.Logger;
        public IClientWorldAccessor World => game;
        IWorldAccessor ICoreAPI.World => game;
        public IClientEventAPI Event { get; }
        IEventAPI ICoreAPI.Event => Event;
        public ModLoader ModLoader { get; }
        IModLoader ICoreAPI.ModLoader => ModLoader;
        public ChatCommandApi ChatCommands { get; } = new ChatCommandApi();
        IChatCommandApi ICoreAPI.ChatCommands => ChatCommands;
        public IClassRegistryAPI ClassRegistry { get; } = new ClassRegistryAPI();
        public IAssetManager Assets { get; }
        /// <summary>
        /// IsSinglePlayer is fixed at true in this stub, whereas the game's ICoreClientAPI reports
        /// whether the client is running a single-player world.
        /// </summary>
        public bool IsSinglePlayer => true;
        public RenderAPIGame Render { get; }
        IRenderAPI ICoreClientAPI.Render => Render;
        public IShaderAPI Shader { get; }
        public IInputAPI Input { get; } = new InputAPI();
        public IGuiAPI Gui => GuiAPI.Current;
        public ISettings Settings => ClientSettings.Inst;
        public ITextureAtlasAPI BlockTextureAtlas => game.BlockAtlas;
        public long ElapsedMilliseconds => game.ElapsedMilliseconds;
        public int TesselationThreadId => game.GameThreadId;

        public T LoadModConfig<T>(string jsonfilename) => ModConfigFiles.Load<T>(jsonfilename);
        public void StoreModConfig<T>(T jsonSerializeableData, string filename) => ModConfigFiles.Store(jsonSerializeableData, filename);

        /// <summary>Chat shown to the player is printed.</summary>
        public void ShowChatMessage(string message) => Console.WriteLine(message);
    }
}
