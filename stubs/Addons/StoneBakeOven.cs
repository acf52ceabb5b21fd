// Stand-in of the StoneBakeOven add-on: only the members CyriDex's patch names, written from that patch.
using System.Runtime.CompilerServices;
using Vintagestory.API.Client;
using Vintagestory.API.MathTools;

namespace StoneBakeOven
{
    /// <summary>
    /// Both renderers draw nothing here, while the add-on's draw meshes each frame.
    /// </summary>
    public class CookingTopPotRenderer : IRenderer
    {
        public BlockPos pos;
        public double RenderOrder => 0.5;
        public int RenderRange => 24;
        [MethodImpl(MethodImplOptions.NoInlining)] public void OnRenderFrame(float deltaTime, EnumRenderStage stage) { }
        public void Dispose() { }
    }

    public class GenericBlockInCookingTopRenderer : IRenderer
    {
        public BlockPos pos;
        public double RenderOrder => 0.5;
        public int RenderRange => 24;
        [MethodImpl(MethodImplOptions.NoInlining)] public void OnRenderFrame(float deltaTime, EnumRenderStage stage) { }
        public void Dispose() { }
    }
}
