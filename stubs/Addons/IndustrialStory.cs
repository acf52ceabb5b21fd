// Stand-in of the IndustrialStory add-on: only the members CyriDex's patches name, written from those patches.
using System.Runtime.CompilerServices;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace IndustrialStory
{
    // Its renderer stays registered when the block unloads.
    public class ApparatusReceivingFlaskEntity : BlockEntity
    {
        public IRenderer renderer;
    }

    // Disposes its renderer on unload and removal without unregistering it.
    public class BlockEntityStove : BlockEntity
    {
        public IRenderer contentsRenderer;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnBlockUnloaded() { base.OnBlockUnloaded(); contentsRenderer?.Dispose(); }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnBlockRemoved() { base.OnBlockRemoved(); contentsRenderer?.Dispose(); }
    }

    /// <summary>
    /// These renderers draw nothing per frame and free nothing on Dispose, while the add-on's
    /// renderers draw meshes and release them.
    /// </summary>
    public abstract class PosRenderer : IRenderer
    {
        public BlockPos pos;
        public double RenderOrder => 0.5;
        public int RenderRange => 24;
        public abstract void OnRenderFrame(float deltaTime, EnumRenderStage stage);
        public void Dispose() { }
    }

    public class OreCoalMixRenderer : PosRenderer { [MethodImpl(MethodImplOptions.NoInlining)] public override void OnRenderFrame(float deltaTime, EnumRenderStage stage) { } }
    public class ReceivingFlaskRenderer : PosRenderer { [MethodImpl(MethodImplOptions.NoInlining)] public override void OnRenderFrame(float deltaTime, EnumRenderStage stage) { } }
    public class WindFurnaceContentsRenderer : PosRenderer { [MethodImpl(MethodImplOptions.NoInlining)] public override void OnRenderFrame(float deltaTime, EnumRenderStage stage) { } }
    public class PlateGlassTableRenderer : PosRenderer { [MethodImpl(MethodImplOptions.NoInlining)] public override void OnRenderFrame(float deltaTime, EnumRenderStage stage) { } }
    public class CastingSandRenderer : PosRenderer { [MethodImpl(MethodImplOptions.NoInlining)] public override void OnRenderFrame(float deltaTime, EnumRenderStage stage) { } }
    public class HearthHeapRenderer : PosRenderer { [MethodImpl(MethodImplOptions.NoInlining)] public override void OnRenderFrame(float deltaTime, EnumRenderStage stage) { } }
    public class BrazierFireRenderer : PosRenderer { [MethodImpl(MethodImplOptions.NoInlining)] public override void OnRenderFrame(float deltaTime, EnumRenderStage stage) { } }
    public class ReactionVesselRenderer : PosRenderer { [MethodImpl(MethodImplOptions.NoInlining)] public override void OnRenderFrame(float deltaTime, EnumRenderStage stage) { } }
    public class StackKilnFuelRenderer : PosRenderer { [MethodImpl(MethodImplOptions.NoInlining)] public override void OnRenderFrame(float deltaTime, EnumRenderStage stage) { } }

    /// <summary>
    /// Draws nothing here, while the add-on's renderer draws meshes each frame.
    /// </summary>
    public class ReverbMoltenRenderer : IRenderer
    {
        public BlockEntity furnace;
        public double RenderOrder => 0.5;
        public int RenderRange => 24;
        [MethodImpl(MethodImplOptions.NoInlining)] public void OnRenderFrame(float deltaTime, EnumRenderStage stage) { }
        public void Dispose() { }
    }
}
