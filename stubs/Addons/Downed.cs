// Stand-in of the Downed add-on: only the member CyriDex's patch names, written from that patch.
using System.Runtime.CompilerServices;
using Vintagestory.API.Common;

namespace Downed
{
    // A Harmony prefix of the add-on: monsters ignore a downed player.
    public static class MonsterAggroPatch
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool Prefix(EntityPlayer player, ref bool __result)
        {
            if (!player.WatchedAttributes.GetBool("downed", false)) return true;
            __result = false;
            return false;
        }
    }
}
