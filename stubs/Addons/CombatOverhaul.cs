// Stand-in of the CombatOverhaul add-on: only the member CyriDex's patch names, written from that patch.
using System.Runtime.CompilerServices;
using Vintagestory.API.Common;

namespace CombatOverhaul.Utils
{
    public static class QuenchableStateUtil
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool IsArmorOrArmorComponent(ItemStack stack)
            => stack?.Collectible?.Code?.Path.StartsWith("armor") == true;
    }
}
