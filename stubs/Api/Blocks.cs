// Stand-in of the game: collectibles, blocks, block entities and item stacks, written from the add-on's calls.
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Vintagestory.API.Client;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;

namespace Vintagestory.API.Common
{
    public enum EnumRetentionType { Heat, Sound, Sunlight }

    public abstract class RegistryObject
    {
        public AssetLocation Code;

        public bool WildCardMatch(string wildCard)
        {
            if (Code == null) return false;
            string pattern = "^" + Regex.Escape(wildCard).Replace("\\*", ".*") + "$";
            return Regex.IsMatch(wildCard.Contains(':') ? Code.ToString() : Code.Path, pattern);
        }
    }

    public abstract class CollectibleBehavior
    {
        public CollectibleObject collObj;
        protected CollectibleBehavior(CollectibleObject collObj) { this.collObj = collObj; }
    }

    public class CollectibleObject : RegistryObject
    {
        public int Id;
        public JsonObject Attributes;

        /// <summary>
        /// Always false in this stub, whatever the stacks; the game's version checks the
        /// collectible's combustible properties for a smelted output.
        /// </summary>
        public virtual bool CanSmelt(IWorldAccessor world, ISlotProvider cookingSlotsProvider, ItemStack inputStack, ItemStack outputStack) => false;
    }

    public class Item : CollectibleObject
    {
        public CompositeShape Shape;
    }

    public abstract class BlockBehavior
    {
        public Block block;
        protected BlockBehavior(Block block) { this.block = block; }
    }

    public class BlockEntityBehaviorType
    {
        public string Name;
    }

    public class ColorMap
    {
    }

    public class Block : CollectibleObject
    {
        public int BlockId { get => Id; set => Id = value; }
        public string EntityClass;
        public float snowLevel;
        public EnumDrawType DrawType = EnumDrawType.Cube;
        public EnumChunkRenderPass RenderPass = EnumChunkRenderPass.Opaque;
        public EnumBlockMaterial BlockMaterial = EnumBlockMaterial.Stone;
        public ColorMap ClimateColorMapResolved;
        public Cuboidf[] CollisionBoxes = { new Cuboidf(0, 0, 0, 1, 1, 1) };
        public Cuboidf[] SelectionBoxes = { new Cuboidf(0, 0, 0, 1, 1, 1) };
        public SmallBoolArray SideSolid = new SmallBoolArray(0x3f);
        public SmallBoolArray SideOpaque = new SmallBoolArray(0x3f);
        public BlockBehavior[] BlockBehaviors = new BlockBehavior[0];
        public BlockEntityBehaviorType[] BlockEntityBehaviors = new BlockEntityBehaviorType[0];

        public virtual bool IsLiquid() => false;

        /// <summary>
        /// Ignores pos and type here, giving 1 for a solid side and 0 otherwise; the game's result
        /// also depends on the retention type.
        /// </summary>
        public virtual int GetRetention(BlockPos pos, BlockFacing facing, EnumRetentionType type)
            => SideSolid[facing.Index] ? 1 : 0;

        public virtual AssetLocation GetRotatedBlockCode(int angle) => Code;
    }

    public abstract class BlockEntityBehavior
    {
        public BlockEntity Blockentity;
        public ICoreAPI Api;

        protected BlockEntityBehavior(BlockEntity blockentity) { Blockentity = blockentity; }

        public virtual void Initialize(ICoreAPI api) { Api = api; }

        public virtual bool OnTesselation(ITerrainMeshPool mesher, ITesselatorAPI tessThreadTesselator) => false;
    }

    public abstract class BlockEntity
    {
        public ICoreAPI Api;
        public BlockPos Pos;
        public Block Block;
        public List<BlockEntityBehavior> Behaviors = new List<BlockEntityBehavior>();
        private readonly List<long> TickHandlers = new List<long>();

        public virtual void Initialize(ICoreAPI api)
        {
            Api = api;
            foreach (var b in Behaviors) b.Initialize(api);
        }

        public T GetBehavior<T>() where T : class
        {
            foreach (var b in Behaviors) if (b is T t) return t;
            return null;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public virtual long RegisterGameTickListener(Action<float> onGameTick, int millisecondInterval, int initialDelayOffsetMs = 0)
        {
            long id = Api.Event.RegisterGameTickListener(onGameTick, millisecondInterval, initialDelayOffsetMs);
            TickHandlers.Add(id);
            return id;
        }

        public virtual void UnregisterAllTickListeners()
        {
            foreach (var id in TickHandlers) Api?.Event.UnregisterGameTickListener(id);
            TickHandlers.Clear();
        }

        /// <summary>
        /// skipPlayer is ignored here, whereas the game passes it on so that player is left out of
        /// the redraw.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public virtual void MarkDirty(bool redrawOnClient = false, IPlayer skipPlayer = null)
        {
            if (Api?.World?.BlockAccessor == null || Pos == null) return;
            Api.World.BlockAccessor.GetChunk(Pos.X / 32, Pos.InternalY / 32, Pos.Z / 32)?.MarkModified();
            if (redrawOnClient) Api.World.BlockAccessor.MarkBlockDirty(Pos);
        }

        /// <summary>
        /// Unlike the game, which first calls each behavior's OnBlockRemoved or OnBlockUnloaded,
        /// these only drop the tick listeners kept by RegisterGameTickListener.
        /// </summary>
        public virtual void OnBlockRemoved() => UnregisterAllTickListeners();

        public virtual void OnBlockUnloaded() => UnregisterAllTickListeners();

        /// <summary>
        /// Writes only the position here; the game's version also lets each behavior write its own
        /// attributes.
        /// </summary>
        public virtual void ToTreeAttributes(ITreeAttribute tree)
        {
            tree.SetInt("posx", Pos.X);
            tree.SetInt("posy", Pos.InternalY);
            tree.SetInt("posz", Pos.Z);
        }

        /// <summary>
        /// Reads nothing in this stub, whereas the game's restores the position and lets each
        /// behavior read its attributes.
        /// </summary>
        public virtual void FromTreeAttributes(ITreeAttribute tree, IWorldAccessor worldAccessForResolve) { }

        public virtual bool OnTesselation(ITerrainMeshPool mesher, ITesselatorAPI tessThreadTesselator)
        {
            bool skip = false;
            foreach (var b in Behaviors) skip |= b.OnTesselation(mesher, tessThreadTesselator);
            return skip;
        }
    }

    public class ItemStack
    {
        public CollectibleObject Collectible;
        public EnumItemClass Class;
        public int StackSize = 1;
        public ITreeAttribute Attributes = new TreeAttribute();

        public ItemStack() { }
        public ItemStack(CollectibleObject collectible, int stacksize = 1)
        {
            Collectible = collectible;
            Class = collectible is Block ? EnumItemClass.Block : EnumItemClass.Item;
            StackSize = stacksize;
        }

        public int Id => Collectible?.Id ?? 0;
        public Item Item => Collectible as Item;
        public Block Block => Collectible as Block;

        /// <summary>
        /// Attribute values are copied one level deep here, so nested trees are shared, whereas the
        /// game clones the whole attribute tree.
        /// </summary>
        public ItemStack Clone()
        {
            var copy = new ItemStack { Collectible = Collectible, Class = Class, StackSize = StackSize };
            foreach (var kv in Attributes) copy.Attributes[kv.Key] = kv.Value;
            return copy;
        }

        public bool Equals(IWorldAccessor worldForResolve, ItemStack sourceStack, params string[] ignoreAttributeSubTrees)
        {
            if (sourceStack == null || sourceStack.Collectible != Collectible || sourceStack.Class != Class) return false;
            var ignored = new HashSet<string>(ignoreAttributeSubTrees ?? new string[0]);
            foreach (var kv in Attributes)
            {
                if (ignored.Contains(kv.Key)) continue;
                var other = sourceStack.Attributes[kv.Key];
                if (other == null || !Equals(other.GetValue(), kv.Value.GetValue())) return false;
            }
            foreach (var kv in sourceStack.Attributes)
                if (!ignored.Contains(kv.Key) && Attributes[kv.Key] == null) return false;
            return true;
        }
    }

    public class ItemSlot
    {
        public ItemStack Itemstack;
        public virtual bool Empty => Itemstack == null;
    }

    public class AssetLocation
    {
        public string Domain;
        public string Path;

        public AssetLocation(string domainAndPath)
        {
            int i = domainAndPath.IndexOf(':');
            Domain = i < 0 ? "game" : domainAndPath.Substring(0, i);
            Path = i < 0 ? domainAndPath : domainAndPath.Substring(i + 1);
        }

        public AssetLocation(string domain, string path) { Domain = domain; Path = path; }

        public static AssetLocation Create(string domainAndPath, string defaultDomain = "game")
            => domainAndPath.Contains(':') ? new AssetLocation(domainAndPath) : new AssetLocation(defaultDomain, domainAndPath);

        public AssetLocation Clone() => new AssetLocation(Domain, Path);

        public AssetLocation WithPathPrefixOnce(string prefix)
        {
            if (!Path.StartsWith(prefix)) Path = prefix + Path;
            return this;
        }

        public AssetLocation WithPathAppendixOnce(string appendix)
        {
            if (!Path.EndsWith(appendix)) Path += appendix;
            return this;
        }

        public string ToShortString() => Domain == "game" ? Path : ToString();
        public override string ToString() => Domain + ":" + Path;
        public override bool Equals(object obj) => obj is AssetLocation a && a.Domain == Domain && a.Path == Path;
        public override int GetHashCode() => HashCode.Combine(Domain, Path);
        public static bool operator ==(AssetLocation a, AssetLocation b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(AssetLocation a, AssetLocation b) => !(a == b);
    }

    public class RetryTesselationException : Exception { }
}
