// Stand-in of the GlassMaking add-on: only the members CyriDex's patch names, written from that patch.
using System.Runtime.CompilerServices;
using Vintagestory.API.Client;
using Vintagestory.API.MathTools;

namespace GlassMaking.Blocks
{
    /// <summary>
    /// Every renderer here draws nothing in OnRenderFrame, while the add-on's renderers draw meshes
    /// each frame.
    /// </summary>
    public abstract class PosRenderer : IRenderer
    {
        public BlockPos pos;
        public double RenderOrder => 0.5;
        public int RenderRange => 24;
        public abstract void OnRenderFrame(float deltaTime, EnumRenderStage stage);
        public void Dispose() { }
    }

    public class BlockRendererFirebox : PosRenderer { [MethodImpl(MethodImplOptions.NoInlining)] public override void OnRenderFrame(float deltaTime, EnumRenderStage stage) { } }
    public class BlockRendererGlassSmeltery : PosRenderer { [MethodImpl(MethodImplOptions.NoInlining)] public override void OnRenderFrame(float deltaTime, EnumRenderStage stage) { } }
    public class CastingMoldRenderer : PosRenderer { [MethodImpl(MethodImplOptions.NoInlining)] public override void OnRenderFrame(float deltaTime, EnumRenderStage stage) { } }
}

namespace GlassMaking.Blocks.Renderer
{
    public class WorkbenchWorkpieceRenderer : PosRenderer { [MethodImpl(MethodImplOptions.NoInlining)] public override void OnRenderFrame(float deltaTime, EnumRenderStage stage) { } }
}
