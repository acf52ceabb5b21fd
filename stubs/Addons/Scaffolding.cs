// Stand-in of the Scaffolding add-on: only the member CyriDex's patch names, written from that patch.
using System.Runtime.CompilerServices;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;

namespace Scaffolding.Patches
{
    public static class PlayerPatches
    {
        // Gives every entity the boxes of the scaffolding blocks around it.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void InjectCustomTerrainCollisionBoxes(IBlockAccessor blockAccessor, CollisionTester tester, Entity entity)
        {
            blockAccessor.WalkBlocks(tester.minPos, tester.maxPos, (block, x, y, z) =>
            {
                if (block != null && block.WildCardMatch("scaffolding-*-*")) tester.CollisionBoxList.Add(block.CollisionBoxes, x, y, z, block);
            }, true);
        }
    }
}
