// Stand-in of the HorsePlowMod add-on: only the member CyriDex's patch names, written from that patch.
using System.Runtime.CompilerServices;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;

namespace HorsePlowMod
{
    public class HorsePlowModSystem : ModSystem
    {
        // Stops the eating animation of an entity that wears a work collar.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SuppressWorkCollarEatAnimation(Entity entity)
        {
            if (entity.WatchedAttributes.GetBool("workcollar", false)) entity.WatchedAttributes.SetBool("eating", false);
        }
    }
}
