// Stand-in of the RPVoiceChat add-on: only the members CyriDex's patches name, written from those patches.
using System.Runtime.CompilerServices;
using Vintagestory.API.Client;
using Vintagestory.API.Common;

namespace RPVoiceChat.GameContent.BlockEntity
{
    // Each one registers a timer in Initialize without keeping its id, and never unregisters it.
    public class BlockEntityBellHammer : Vintagestory.API.Common.BlockEntity
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void Initialize(ICoreAPI api) { base.Initialize(api); api.Event.RegisterGameTickListener(dt => { }, 1000); }
    }

    public class BlockEntityRadioEmitter : Vintagestory.API.Common.BlockEntity
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void Initialize(ICoreAPI api) { base.Initialize(api); api.Event.RegisterGameTickListener(dt => { }, 1000); }
    }

    public class BlockEntitySwitchboard : Vintagestory.API.Common.BlockEntity
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void Initialize(ICoreAPI api) { base.Initialize(api); api.Event.RegisterGameTickListener(dt => { }, 1000); }
    }

    public class BlockEntityTelegraph : Vintagestory.API.Common.BlockEntity
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void Initialize(ICoreAPI api) { base.Initialize(api); api.Event.RegisterGameTickListener(dt => { }, 1000); }
    }

    public class BlockEntityLucerne : Vintagestory.API.Common.BlockEntity
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void Initialize(ICoreAPI api) { base.Initialize(api); api.Event.RegisterGameTickListener(dt => { }, 1000); }
    }
}

namespace RPVoiceChat.GameContent.Renderers
{
    using RPVoiceChat.GameContent.BlockEntity;

    /// <summary>
    /// Draws nothing in this stub, while the add-on's renderer draws meshes each frame.
    /// </summary>
    public class WarningBeaconBonfireRenderer : IRenderer
    {
        public BlockEntityLucerne lucerne;
        public WarningBeaconBonfireRenderer(BlockEntityLucerne lucerne) { this.lucerne = lucerne; }
        public double RenderOrder => 0.5;
        public int RenderRange => 24;
        [MethodImpl(MethodImplOptions.NoInlining)] public void OnRenderFrame(float deltaTime, EnumRenderStage stage) { }
        public void Dispose() { }
    }
}
