// Stand-in of the ACulinaryArtillery add-on: only the members CyriDex's patch names, written from that patch.
using System.Runtime.CompilerServices;
using Vintagestory.API.Common;

namespace ACulinaryArtillery
{
    public class BlockEntityMixingBowl : BlockEntity
    {
        public float MixSpeed { get; set; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Every100ms(float dt)
        {
            if (MixSpeed > 0) MarkDirty();
        }
    }
}
