// Stand-in of the Portcullis add-on: only the members CyriDex's patch names, written from that patch.
using System.Runtime.CompilerServices;
using Vintagestory.API.Common;

namespace Portcullis
{
    public class BlockEntityLampHolder : BlockEntity
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void Initialize(ICoreAPI api) { base.Initialize(api); api.Event.RegisterGameTickListener(dt => { }, 1000); }
    }
}
