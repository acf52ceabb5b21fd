// Stand-in of the MultiSignpost add-on: only the members CyriDex's patch names, written from that patch.
using System.Runtime.CompilerServices;
using Vintagestory.API.Client;
using Vintagestory.API.MathTools;

namespace MultiSignpost.Blocks
{
    public class BlockEntityMultiSignPostRenderer : IRenderer
    {
        public BlockPos pos;
        public double RenderOrder => 0.5;
        public int RenderRange => 24;
        [MethodImpl(MethodImplOptions.NoInlining)] public void OnRenderFrame(float deltaTime, EnumRenderStage stage) { }
        public void Dispose() { }
    }
}
