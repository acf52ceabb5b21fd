// Stand-in of the Butchering add-on: only the member CyriDex's patch reads, written from that patch.
using Vintagestory.API.Common;

namespace Butchering.src.common.blockentity
{
    // Keeps the id of its timer but does not unregister it when the block unloads.
    public class BlockEntityMeatHook : BlockEntity
    {
        public long listenerId;
    }
}
