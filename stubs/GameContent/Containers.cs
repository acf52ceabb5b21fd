// Stand-in of the game: container block entities (barrel, firepit, displays, hen box) and fast-forward growth, written from the add-on's calls.
using System.Linq;
using System.Runtime.CompilerServices;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;

namespace Vintagestory.GameContent
{
    internal class SlotInventory : InventoryBase
    {
        public SlotInventory(int count) { slots = Enumerable.Range(0, count).Select(_ => new ItemSlot()).ToArray(); }
    }

    public class ConstantPerishRateContainer : InWorldContainer { }

    public abstract class BlockEntityContainer : BlockEntity
    {
        protected InWorldContainer container = new InWorldContainer();
        public abstract InventoryBase Inventory { get; }

        public override void Initialize(ICoreAPI api)
        {
            base.Initialize(api);
            container.Inventory = Inventory;
            RegisterGameTickListener(OnTick, 10000);
        }

        protected virtual void OnTick(float dt) => container.OnTick(dt);
    }

    public class BarrelRecipe { }

    public class BlockEntityBarrel : BlockEntityContainer
    {
        readonly InventoryBase inventory = new SlotInventory(2);
        public BarrelRecipe CurrentRecipe;
        public override InventoryBase Inventory => inventory;

        public override void Initialize(ICoreAPI api)
        {
            base.Initialize(api);
            RegisterGameTickListener(_ => FindMatchingRecipe(null), 3000);
        }

        // The stand-in has no barrel recipes, so a scan never matches.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void FindMatchingRecipe(IPlayer byPlayer) { CurrentRecipe = null; }
    }

    public class BlockEntityFirepit : BlockEntityContainer, ISlotProvider
    {
        readonly InventoryBase inventory = new SlotInventory(3);
        public override InventoryBase Inventory => inventory;
        public ItemSlot[] Slots => new[] { inventory[1] };
        ItemStack inputStack => inventory[1].Itemstack;
        ItemStack outputStack => inventory[2].Itemstack;

        public override void Initialize(ICoreAPI api)
        {
            base.Initialize(api);
            RegisterGameTickListener(OnBurnTick, 100);
        }

        void OnBurnTick(float dt) { canSmeltInput(); }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool canSmeltInput()
        {
            return inputStack != null && inputStack.Collectible.CanSmelt(Api.World, this, inputStack, outputStack);
        }
    }

    public class BlockEntityDisplay : BlockEntityContainer
    {
        readonly InventoryBase inventory = new SlotInventory(4);
        protected float[][] tfMatrices;
        public override InventoryBase Inventory => inventory;
        public virtual int DisplayedItems => Inventory.Count;

        protected virtual string getMeshCacheKey(ItemSlot slot) => slot.Itemstack?.Collectible?.Code?.ToString() ?? "";

        public override void FromTreeAttributes(ITreeAttribute tree, IWorldAccessor worldForResolving)
        {
            base.FromTreeAttributes(tree, worldForResolving);
            if (Api != null && Api.Side == EnumAppSide.Client) RedrawAfterReceivingTreeAttributes(worldForResolving);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected virtual void RedrawAfterReceivingTreeAttributes(IWorldAccessor worldForResolving)
        {
            tfMatrices = new float[DisplayedItems][];
            for (int i = 0; i < tfMatrices.Length; i++) tfMatrices[i] = new float[16];
            MarkDirty(true);
        }
    }

    public class BlockEntityHenBox : BlockEntityDisplay
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void FromTreeAttributes(ITreeAttribute tree, IWorldAccessor worldForResolving)
        {
            base.FromTreeAttributes(tree, worldForResolving);
        }
    }

    public enum EnumFruitingBushGrowthState { Young, Flowering, Ripe, Dormant }
    public enum EnumFruitingBushWildState { Normal, Wild }
    public enum EnumFruitingBushHealthState { Healthy, Struggling, Dying, Dead }

    public class FruitingBushState
    {
        public EnumFruitingBushGrowthState Growthstate;
        public EnumFruitingBushWildState? WildBushState;
    }

    public class BEBehaviorFruitingBush : BlockEntityBehavior
    {
        public FruitingBushState BState = new FruitingBushState();
        public BEBehaviorFruitingBush(BlockEntity blockentity) : base(blockentity) { }
        public EnumFruitingBushHealthState GetHealthState() => EnumFruitingBushHealthState.Healthy;
    }

    public class BlockEntityFastForwardGrowth : BlockEntity
    {
        public override void Initialize(ICoreAPI api)
        {
            base.Initialize(api);
            if (api.Side == EnumAppSide.Server) RegisterGameTickListener(Update, 3300);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Update(float dt)
        {
            var bush = GetBehavior<BEBehaviorFruitingBush>();
            if (bush?.BState == null) return;
            MarkDirty(true);
        }
    }
}
