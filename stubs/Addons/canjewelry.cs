// Stand-in of the canjewelry add-on: only the members CyriDex's patches name, written from those patches.
using System.Runtime.CompilerServices;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace canjewelry.src.jewelry
{
    // Disposes its renderer on unload and removal without unregistering it from the shadow stages.
    public class BEJewelGrinder : BlockEntity
    {
        public IRenderer renderer;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnBlockUnloaded() { base.OnBlockUnloaded(); renderer?.Dispose(); }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnBlockRemoved() { base.OnBlockRemoved(); renderer?.Dispose(); }
    }

    public class JewelGrinderTopRenderer : IRenderer
    {
        public BlockPos pos;
        public double RenderOrder => 0.5;
        public int RenderRange => 24;
        [MethodImpl(MethodImplOptions.NoInlining)] public void OnRenderFrame(float deltaTime, EnumRenderStage stage) { }
        public void Dispose() { }
    }

    public class GemCuttingWorkItemRenderer : IRenderer
    {
        public BlockPos pos;
        public double RenderOrder => 0.5;
        public int RenderRange => 24;
        [MethodImpl(MethodImplOptions.NoInlining)] public void OnRenderFrame(float deltaTime, EnumRenderStage stage) { }
        public void Dispose() { }
    }
}
