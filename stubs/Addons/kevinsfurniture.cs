// Stand-in of the kevinsfurniture add-on: only the members CyriDex's patch names, written from that patch.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Vintagestory.API.Common;
using Vintagestory.GameContent;

namespace kevinsfurniture
{
    // Searches the recipe list for the pot's contents on every burn tick.
    public class BlockEntityStove : BlockEntity
    {
        public IEnumerable<CookingRecipe> recipes;
        public ItemSlot[] potSlots = { new ItemSlot(), new ItemSlot() };
        public CookingRecipe currentRecipe;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnBurnTick(float dt)
        {
            ItemStack[] inputs = new ItemStack[potSlots.Length];
            for (int i = 0; i < inputs.Length; i++) inputs[i] = potSlots[i].Itemstack;
            currentRecipe = recipes.FirstOrDefault(r => r.Matches(inputs));
        }
    }
}
