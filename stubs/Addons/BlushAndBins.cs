// Stand-in of the BlushAndBins add-on: only the members CyriDex's patches name, written from those patches.
using System.Runtime.CompilerServices;
using Vintagestory.API.Client;
using Vintagestory.API.Common;

namespace BlushAndBins.Features.ChefsCounter
{
    public class BlockEntityChefsCounter : BlockEntity, ISlotProvider
    {
        public ItemSlot[] Slots { get; } = { new ItemSlot(), new ItemSlot() };

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool CanSmeltInput()
        {
            ItemStack input = Slots[0].Itemstack;
            return input != null && input.Collectible.CanSmelt(Api.World, this, input, Slots[1].Itemstack);
        }
    }

    public class ChefsCounterBurnerRenderer : IRenderer
    {
        public BlockEntityChefsCounter owner;
        public ChefsCounterBurnerRenderer(BlockEntityChefsCounter owner) { this.owner = owner; }
        public double RenderOrder => 0.5;
        public int RenderRange => 24;
        [MethodImpl(MethodImplOptions.NoInlining)] public void OnRenderFrame(float deltaTime, EnumRenderStage stage) { }
        public void Dispose() { }
    }
}
