// Stand-in of the Carried add-on: only the members CyriDex's patch names, written from that patch.
using System.Runtime.CompilerServices;
using Vintagestory.API.Client;
using Vintagestory.API.Common;

namespace Carried
{
    public class CarriedModSystem : ModSystem
    {
        public bool HideNameTags { get; set; }
    }

    public static class NameTagPatch
    {
        // Looks the mod system up on every call.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool Hidden(ICoreClientAPI capi)
        {
            foreach (ModSystem s in capi.ModLoader.Systems)
                if (s is CarriedModSystem c) return c.HideNameTags;
            return false;
        }
    }
}
