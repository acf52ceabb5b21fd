// Stand-in of the game: client startup steps, inventory meshes, entity rendering, platform, settings, texture atlas and sounds, written from the add-on's calls.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.Common;
using Vintagestory.Client;

namespace Vintagestory.Client.NoObf
{
    /// <summary>The steps of joining the world, each loading step done in 60 ms slices.</summary>
    public class ClientSystemStartup : ClientSystem
    {
        private int systemsDone, blocksDone, itemsDone;

        public ClientSystemStartup(ClientMain game) : base(game) { }

        public void Run()
        {
            HandleServerAssets_Step1();
            while (!OnAllAssetsLoaded_ClientSystems()) { }
            while (!OnAllAssetsLoaded_Blocks()) { }
            while (!OnAllAssetsLoaded_Items()) { }
            while (!WaitForBlockTesselation()) { }
            OnAllAssetsLoadedAndClientJoined();
            HandleServerReady();
            HandleLevelFinalize();
        }

        /// <summary>The block types from the server's packets (in single player the client keeps the server's block objects and reads their attributes) and the sound assets.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void HandleServerAssets_Step1()
        {
            var shared = game.HostBlocks.ToList();
            foreach (var packet in game.HostBlockTypePackets)
            {
                var block = shared[packet.BlockId];
                block.Attributes = BlockTypeNet.ReadBlockTypePacket(packet).Attributes;
                game.Blocks.Add(block);
            }
            string assets = Path.Combine(game.AddonRoot, "assets");
            if (!Directory.Exists(assets)) return;
            foreach (var domainDir in Directory.GetDirectories(assets))
            {
                string sounds = Path.Combine(domainDir, "sounds");
                if (!Directory.Exists(sounds)) continue;
                foreach (var file in Directory.GetFiles(sounds, "*.ogg", SearchOption.AllDirectories))
                {
                    var loc = new AssetLocation(Path.GetFileName(domainDir), Path.GetRelativePath(domainDir, file).Replace('\\', '/'));
                    ScreenManager.soundAudioDataAsyncLoadTemp[loc] = new AudioData { FilePath = file };
                }
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool OnAllAssetsLoaded_ClientSystems()
        {
            var sw = Stopwatch.StartNew();
            while (systemsDone < game.clientSystems.Count)
            {
                game.clientSystems[systemsDone++].OnBlockTexturesLoaded();
                if (sw.ElapsedMilliseconds > 60) return false;
            }
            return true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool OnAllAssetsLoaded_Blocks()
        {
            var sw = Stopwatch.StartNew();
            while (blocksDone < game.Blocks.Count)
            {
                var block = game.Blocks[blocksDone++];
                // Only cube-drawn blocks reach the atlas here, and only by their code; no texture
                // image is read, whereas the game inserts each block's own textures.
                if (block.DrawType == EnumDrawType.Cube) game.BlockAtlas.InsertTexture(block.Code);
                if (sw.ElapsedMilliseconds > 60) return false;
            }
            return true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool OnAllAssetsLoaded_Items()
        {
            var sw = Stopwatch.StartNew();
            while (itemsDone < game.Items.Count)
            {
                game.BlockAtlas.InsertTexture(game.Items[itemsDone++].Code);
                if (sw.ElapsedMilliseconds > 60) return false;
            }
            return true;
        }

        /// <summary>One loading frame spent on the inventory meshes; true once they are all made.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool WaitForBlockTesselation()
            => game.shapeTesselatorManager.FinishInventoryMeshes() & game.shapeTesselatorManager.TesselateItems();

        /// <summary>Assets are loaded and the player has joined: the mod systems, whose client sides started before the server's assets came, get their AssetsLoaded and AssetsFinalize.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnAllAssetsLoadedAndClientJoined() => game.api.ModLoader.OnAssetsLoaded();

        /// <summary>The server is ready: the player's entity is loaded and the world's chunks arrive.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void HandleServerReady()
        {
            game.LoadedEntities[game.player.Entity.EntityId] = game.player.Entity;
            var map = game.WorldMap;
            for (int cy = 0; cy < map.ChunkMapSizeY; cy++)
                for (int cz = 0; cz < map.ChunkMapSizeZ; cz++)
                    for (int cx = 0; cx < map.ChunkMapSizeX; cx++)
                        game.ApplyChunk(cx, cy, cz, false);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void HandleLevelFinalize()
        {
            game.eventManager.TriggerLevelFinalize();
            game.inventoryDialog = new GuiDialogInventory(game.api);
            ScreenManager.LoadSoundsSlow(game);
        }
    }

    /// <summary>The inventory meshes of blocks and items, made in 60 ms slices.</summary>
    public class ShapeTesselatorManager : ClientSystem
    {
        public MeshRef[] blockModelRefsInventory = new MeshRef[0];
        public MeshRef[] itemModelRefsInventory = new MeshRef[0];
        private int blocksDone, itemsDone;

        public ShapeTesselatorManager(ClientMain game) : base(game) { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool FinishInventoryMeshes()
        {
            if (blockModelRefsInventory.Length < game.Blocks.Count) Array.Resize(ref blockModelRefsInventory, game.Blocks.Count);
            var sw = Stopwatch.StartNew();
            while (blocksDone < game.Blocks.Count)
            {
                var block = game.Blocks[blocksDone];
                // In this stub only cube-drawn blocks get an inventory mesh, and each is the same
                // unit cube; every other block keeps a null entry. The game tesselates each
                // block's own shape.
                if (block.DrawType == EnumDrawType.Cube)
                {
                    var mesh = new MeshData(24, 36);
                    for (int face = 0; face < 6; face++) ChunkTesselator.AddCubeFace(mesh, 0, 0, 0, face);
                    blockModelRefsInventory[blocksDone] = game.api.Render.UploadMesh(mesh);
                }
                blocksDone++;
                if (sw.ElapsedMilliseconds > 60) return false;
            }
            return true;
        }

        /// <summary>Items are drawn in the inventory as one flat quad.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool TesselateItems()
        {
            if (itemModelRefsInventory.Length < game.Items.Count) Array.Resize(ref itemModelRefsInventory, game.Items.Count);
            var sw = Stopwatch.StartNew();
            while (itemsDone < game.Items.Count)
            {
                var mesh = new MeshData(4, 6);
                ChunkTesselator.AddCubeFace(mesh, 0, 0, 0, 2);
                itemModelRefsInventory[itemsDone++] = game.api.Render.UploadMesh(mesh);
                if (sw.ElapsedMilliseconds > 60) return false;
            }
            return true;
        }
    }

    /// <summary>Draws the entity renderers in the opaque and after-OIT stages.</summary>
    public class SystemRenderEntities : ClientSystem
    {
        public SystemRenderEntities(ClientMain game) : base(game)
        {
            game.eventManager.RegisterRenderer(new DummyRenderer { action = OnRenderOpaque3D, RenderOrder = 0.4 }, EnumRenderStage.Opaque, "entities");
            game.eventManager.RegisterRenderer(new DummyRenderer { action = OnRenderAfterOIT, RenderOrder = 0.7 }, EnumRenderStage.AfterOIT, "entities-oit");
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnRenderOpaque3D(float deltaTime)
        {
            foreach (var renderer in game.EntityRenderers.Values)
            {
                renderer.DoRender3DOpaque(deltaTime, false);
                renderer.DoRender3DOpaqueBatched(deltaTime, false);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnRenderAfterOIT(float deltaTime)
        {
            foreach (var renderer in game.EntityRenderers.Values) renderer.DoRender3DAfterOIT(deltaTime, false);
        }
    }

    /// <summary>Once a second: how far the player is from a spot open to rain.</summary>
    public class SystemRainExposure : ClientSystem
    {
        public int DistanceToRainFall = 99;
        private long lastCheckMs = -1000;

        public SystemRainExposure(ClientMain game) : base(game) { }

        public override void OnNewFrameReadOnlyMainThread(float dt)
        {
            var entity = game.player?.Entity;
            if (entity == null || game.ElapsedMilliseconds - lastCheckMs < 1000) return;
            lastCheckMs = game.ElapsedMilliseconds;
            DistanceToRainFall = game.BlockAccessorBase.GetDistanceToRainFall(entity.Pos.AsBlockPos, 4, 1);
        }
    }

    /// <summary>The window side: the world is drawn offscreen into the primary frame buffer (SSAA-scaled) and blitted to the screen.</summary>
    public class ClientPlatformWindows
    {
        private readonly ClientMain game;
        public bool OffscreenBuffer = true;
        private MeshRef screenQuad;

        public ClientPlatformWindows(ClientMain game) { this.game = game; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void LoadFrameBuffer(EnumFrameBuffer framebuffer)
        {
            var render = game.api.Render;
            if (framebuffer == EnumFrameBuffer.Default)
            {
                render.CurrentFrameBuffer = null;
                return;
            }
            var primary = render.FrameBuffers[0];
            primary.Width = Math.Max(1, (int)(render.FrameWidth * ClientSettings.SSAA));
            primary.Height = Math.Max(1, (int)(render.FrameHeight * ClientSettings.SSAA));
            render.CurrentFrameBuffer = primary;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void BlitPrimaryToDefault()
        {
            LoadFrameBuffer(EnumFrameBuffer.Default);
            if (screenQuad == null)
            {
                var mesh = new MeshData(4, 6);
                ChunkTesselator.AddCubeFace(mesh, 0, 0, 0, 2);
                screenQuad = game.api.Render.UploadMesh(mesh);
            }
            game.api.Render.RenderMesh(screenQuad);
        }
    }

    public class SettingsClass<T> : ISettingsClass<T>
    {
        private readonly Dictionary<string, T> values = new Dictionary<string, T>();

        public T this[string key]
        {
            get => values.TryGetValue(key, out var v) ? v : default;
            set => values[key] = value;
        }
    }

    public class ClientSettings : ISettings
    {
        public static ClientSettings Inst = new ClientSettings();
        private readonly SettingsClass<int> ints = new SettingsClass<int> { ["viewDistance"] = 128, ["optimizeRamMode"] = 1 };

        public ISettingsClass<int> Int => ints;

        public static float SSAA { get; set; } = 1f;

        public static int OptimizeRamMode => Inst.ints["optimizeRamMode"];
    }

    /// <summary>One atlas page; each inserted texture gets the next sub id.</summary>
    public class TextureAtlasManager : ITextureAtlasAPI
    {
        public List<LoadedTexture> AtlasTextures { get; } = new List<LoadedTexture> { new LoadedTexture { TextureId = 1000 } };
        public float SubPixelPaddingX => 1f / 2048;
        public float SubPixelPaddingY => 1f / 2048;
        public readonly Dictionary<string, int> TextureSubIds = new Dictionary<string, int>();

        /// <summary>
        /// This stub only hands out sub ids, starting at 0 and growing by one for each new code,
        /// and stores no pixels, whereas the game's atlas loads the texture into an atlas page. A
        /// code inserted again gets its earlier id back.
        /// </summary>
        public int InsertTexture(AssetLocation code)
        {
            string key = code.ToString();
            if (!TextureSubIds.TryGetValue(key, out int id)) TextureSubIds[key] = id = TextureSubIds.Count;
            return id;
        }
    }
}

namespace Vintagestory.Client
{
    using Vintagestory.Client.NoObf;

    /// <summary>A sound asset; Load reads it once (threads may race for it).</summary>
    public class AudioData
    {
        public string FilePath;
        public byte[] Data;
        public int Loaded;

        public bool Load()
        {
            if (Interlocked.CompareExchange(ref Loaded, 1, 0) != 0) return false;
            Data = File.ReadAllBytes(FilePath);
            Loaded = 2;
            return true;
        }
    }

    public class ScreenManager
    {
        public static Dictionary<AssetLocation, AudioData> soundAudioDataAsyncLoadTemp = new Dictionary<AssetLocation, AudioData>();

        /// <summary>Loads the sounds one after another, unless the game is closing.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void LoadSoundsSlow(ClientMain game)
        {
            foreach (var data in soundAudioDataAsyncLoadTemp.Values.ToArray())
            {
                if (game.disposed) return;
                if (data.Loaded == 0) data.Load();
            }
        }
    }
}
