// Stand-in of the game: inventories and containers, written from the add-on's calls.
using System.Collections;
using System.Collections.Generic;
using Vintagestory.API.Datastructures;

namespace Vintagestory.API.Common
{
    public enum EnumItemClass { Block, Item }

    public interface ISlotProvider
    {
        ItemSlot[] Slots { get; }
    }

    public interface IInventory : IEnumerable<ItemSlot>
    {
        int Count { get; }
        ItemSlot this[int slotId] { get; set; }
    }

    public abstract class InventoryBase : IInventory
    {
        protected ItemSlot[] slots = new ItemSlot[0];
        public virtual int Count => slots.Length;
        public virtual ItemSlot this[int slotId] { get => slots[slotId]; set => slots[slotId] = value; }
        public IEnumerator<ItemSlot> GetEnumerator() => ((IEnumerable<ItemSlot>)slots).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class InWorldContainer
    {
        public InventoryBase Inventory;
        public virtual void OnTick(float dt) { }
        public virtual void FromTreeAttributes(ITreeAttribute tree, IWorldAccessor worldAccessForResolve) { }
    }

    public enum EnumBlockMaterial { Air, Soil, Gravel, Sand, Wood, Leaves, Stone, Ore, Liquid, Snow, Ice, Metal, Mantle, Plant, Glass, Ceramic, Cloth, Lava, Brick, Fire, Meta, Other }
}
