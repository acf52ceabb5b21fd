// Stand-in of the game: block and item type packets, mod channel packets and the creative inventory tabs, written from the add-on's calls.
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;

namespace Vintagestory.Common
{
    public class Packet_BlockType
    {
        public string Code;
        public int BlockId;
        public string EntityClass;
        public string Attributes;
    }

    public class Packet_ItemType
    {
        public string Code;
        public int ItemId;
        public string Attributes;
    }

    /// <summary>Block types as the server sends them to a client.</summary>
    public static class BlockTypeNet
    {
        public static Block ReadBlockTypePacket(Packet_BlockType packet)
        {
            return new Block
            {
                Code = new AssetLocation(packet.Code),
                BlockId = packet.BlockId,
                EntityClass = packet.EntityClass,
                Attributes = packet.Attributes == null ? null : new JsonObject(JToken.Parse(packet.Attributes))
            };
        }
    }

    public static class ItemTypeNet
    {
        public static Item ReadItemTypePacket(Packet_ItemType packet)
        {
            return new Item
            {
                Code = new AssetLocation(packet.Code),
                Id = packet.ItemId,
                Attributes = packet.Attributes == null ? null : new JsonObject(JToken.Parse(packet.Attributes))
            };
        }
    }

    /// <summary>One tab of the creative inventory; its search cache maps a stack index to its searchable text.</summary>
    public class CreativeTab
    {
        public string Code;
        public List<CollectibleObject> Collectibles = new List<CollectibleObject>();
        public Dictionary<int, string> SearchCache { get; private set; }

        public CreativeTab(string code, IEnumerable<CollectibleObject> collectibles)
        {
            Code = code;
            Collectibles.AddRange(collectibles);
        }

        public Dictionary<int, string> CreateSearchCache(IWorldAccessor world)
        {
            var cache = new Dictionary<int, string>();
            for (int i = 0; i < Collectibles.Count; i++) cache[i] = Collectibles[i].Code?.ToString().ToLowerInvariant() ?? "";
            SearchCache = cache;
            return cache;
        }
    }

    public class CreativeTabsConfig
    {
        public List<CreativeTab> Tabs = new List<CreativeTab>();

        public void CreateSearchCache(IWorldAccessor world)
        {
            foreach (var tab in Tabs) tab.CreateSearchCache(world);
        }
    }

    /// <summary>The creative inventory of a player: its tabs and the tab shown.</summary>
    public class CreativeInventoryTab
    {
        public CreativeTabsConfig CreativeTabs { get; } = new CreativeTabsConfig();
        public CreativeTab CurrentTab { get; set; }

        public CreativeInventoryTab(IWorldAccessor world)
        {
            CreativeTabs.Tabs.Add(new CreativeTab("general", world.Blocks.Where(b => b.BlockId != 0)));
            CurrentTab = CreativeTabs.Tabs[0];
        }
    }

    /// <summary>A message on a mod network channel.</summary>
    public class Packet_CustomPacket
    {
        public int ChannelId;
        public int MessageId;
        public byte[] Data;
    }
}
