// Stand-in of the game: container block entities (chest, barrel, firepit, displays, hen box) and fast-forward growth, written from the add-on's calls.
using System.Linq;
using System.Runtime.CompilerServices;
using Vintagestory.API.Client;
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

    public class BlockEntityGenericTypedContainer : BlockEntityContainer
    {
        /// <summary>
        /// Fixed at 16 slots, whereas the game's typed container takes its slot count from the
        /// block type's attributes.
        /// </summary>
        readonly InventoryBase inventory = new SlotInventory(16);
        public override InventoryBase Inventory => inventory;
    }

    /// <summary>A block entity whose work is done by the behaviours its block type names.</summary>
    public class BlockEntityGeneric : BlockEntity
    {
        public override void Initialize(ICoreAPI api)
        {
            Vintagestory.Common.ClassRegistryAPI.CreateBehaviors(this);
            base.Initialize(api);
        }

        public override void OnBlockRemoved() { base.OnBlockRemoved(); Gone(); }
        public override void OnBlockUnloaded() { base.OnBlockUnloaded(); Gone(); }

        void Gone()
        {
            GetBehavior<Mechanics.BEBehaviorMPAxle>()?.OnBlockGone();
            GetBehavior<BEBehaviorAnimatable>()?.OnBlockGone();
        }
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

    /// <summary>Burns every 100 ms; once a second its state goes to the clients, whose renderer shows the input stack.</summary>
    public class BlockEntityFirepit : BlockEntityContainer, ISlotProvider
    {
        readonly InventoryBase inventory = new SlotInventory(3);
        FirepitContentsRenderer renderer;
        float sinceSent;
        public override InventoryBase Inventory => inventory;
        public ItemSlot[] Slots => new[] { inventory[1] };
        ItemStack inputStack => inventory[1].Itemstack;
        ItemStack outputStack => inventory[2].Itemstack;

        public override void Initialize(ICoreAPI api)
        {
            base.Initialize(api);
            RegisterGameTickListener(OnBurnTick, 100);
            if (api is ICoreClientAPI capi)
            {
                renderer = new FirepitContentsRenderer(capi, Pos);
                capi.Event.RegisterRenderer(renderer, EnumRenderStage.Opaque, "firepit");
                renderer.SetContents(inputStack, null);
            }
        }

        void OnBurnTick(float dt)
        {
            canSmeltInput();
            if (Api.Side != EnumAppSide.Server || (sinceSent += dt) < 1) return;
            sinceSent = 0;
            MarkDirty(true);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool canSmeltInput()
        {
            return inputStack != null && inputStack.Collectible.CanSmelt(Api.World, this, inputStack, outputStack);
        }

        public override void ToTreeAttributes(ITreeAttribute tree)
        {
            base.ToTreeAttributes(tree);
            // Only the input stack is written here, and FromTreeAttributes reads back only that
            // slot, so fuel, output and temperatures never reach a client or a save; the game's
            // firepit stores its whole inventory and its furnace state.
            tree.SetItemstack("input", inputStack);
        }

        public override void FromTreeAttributes(ITreeAttribute tree, IWorldAccessor worldForResolving)
        {
            base.FromTreeAttributes(tree, worldForResolving);
            inventory[1].Itemstack = tree.GetItemstack("input");
            renderer?.SetContents(inputStack, null);
        }

        public override void OnBlockRemoved() { base.OnBlockRemoved(); DisposeRenderer(); }
        public override void OnBlockUnloaded() { base.OnBlockUnloaded(); DisposeRenderer(); }

        void DisposeRenderer()
        {
            if (renderer == null) return;
            ((ICoreClientAPI)Api).Event.UnregisterRenderer(renderer, EnumRenderStage.Opaque);
            renderer.Dispose();
            renderer = null;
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
            // Each matrix stays all zeros, whereas the game's display computes a placement
            // transform for every displayed item at this point.
            tfMatrices = new float[DisplayedItems][];
            for (int i = 0; i < tfMatrices.Length; i++) tfMatrices[i] = new float[16];
            MarkDirty(true);
        }
    }

    /// <summary>On the server a sitting hen warms the eggs; each 1.5 s the nest's state goes to the clients.</summary>
    public class BlockEntityHenBox : BlockEntityDisplay
    {
        double occupiedTime;

        public override void Initialize(ICoreAPI api)
        {
            base.Initialize(api);
            if (api.Side == EnumAppSide.Server) RegisterGameTickListener(dt => { occupiedTime += dt; MarkDirty(true); }, 1500);
        }

        public override void ToTreeAttributes(ITreeAttribute tree)
        {
            base.ToTreeAttributes(tree);
            tree.SetInt("occupiedTime", (int)occupiedTime);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void FromTreeAttributes(ITreeAttribute tree, IWorldAccessor worldForResolving)
        {
            occupiedTime = tree.GetInt("occupiedTime");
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
            Vintagestory.Common.ClassRegistryAPI.CreateBehaviors(this);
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
