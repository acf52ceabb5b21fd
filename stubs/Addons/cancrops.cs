// Stand-in of the cancrops add-on: only the member CyriDex's patch names, written from that patch.
using System.Runtime.CompilerServices;
using Vintagestory.API.Common;

namespace cancrops.src.BE
{
    // Parses its three shapes from their assets on every call.
    public class CANBECrop : BlockEntity
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public Shape[] GenRightMesh()
        {
            Shape crop = Api.Assets.TryGet(new AssetLocation("cancrops", "shapes/block/crop.json")).ToObject<Shape>();
            Shape weeds = Api.Assets.TryGet(new AssetLocation("cancrops", "shapes/block/weeds.json")).ToObject<Shape>();
            Shape sticks = Api.Assets.TryGet(new AssetLocation("cancrops", "shapes/block/sticks.json")).ToObject<Shape>();
            return new[] { crop, weeds, sticks };
        }
    }
}
