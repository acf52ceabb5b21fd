// Stand-in of the HydrateOrDiedrate add-on: only the members CyriDex's patches name, written from those patches.
using System.Runtime.CompilerServices;
using Vintagestory.API.Client;
using Vintagestory.API.Common;

namespace HydrateOrDiedrate.Piping.ShutoffValve
{
    // Its handle renderer is neither unregistered nor disposed when the block unloads.
    public class BlockEntityShutoffValve : BlockEntity
    {
        public IRenderer HandleRenderer { get; set; }
    }
}

namespace HydrateOrDiedrate.Piping.HandPump
{
    public class HandPumpContainerRenderer : IRenderer
    {
        public BlockEntity be;
        public double RenderOrder => 0.5;
        public int RenderRange => 24;
        [MethodImpl(MethodImplOptions.NoInlining)] public void OnRenderFrame(float deltaTime, EnumRenderStage stage) { }
        public void Dispose() { }
    }
}

namespace HydrateOrDiedrate.Wells.Winch
{
    public class WinchTopRenderer : IRenderer
    {
        public BlockEntity Winch;
        public float lastBucketDepth;
        public double RenderOrder => 0.5;
        public int RenderRange => 24;
        [MethodImpl(MethodImplOptions.NoInlining)] public void OnRenderFrame(float deltaTime, EnumRenderStage stage) { }
        public void Dispose() { }
    }
}
