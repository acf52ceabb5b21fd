// Stand-in of the FACore add-on: only the members CyriDex's patch names, written from that patch.
using System.Runtime.CompilerServices;
using Vintagestory.API.Common;

namespace FACore
{
    public static class JoustingHelmetHeadLock
    {
        // The add-on's Harmony prefix on ShapeElement.GetLocalTransformMatrix: holds the head still.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void BeforeTransform(ref ElementPose tf)
        {
            if (tf == null) return;
            tf.translateX = tf.translateY = tf.translateZ = 0;
        }

        public static bool HasLockingHelmet(IInventory inventory)
        {
            if (inventory == null) return false;
            foreach (ItemSlot slot in inventory)
                if (slot.Itemstack?.Collectible?.Code?.Path.StartsWith("jousting") == true) return true;
            return false;
        }
    }
}
