// Stand-in of the game: the inventory dialog whose creative search the add-on patches, written from the add-on's calls.
using System.Runtime.CompilerServices;
using Vintagestory.API.Client;
using Vintagestory.Common;

namespace Vintagestory.Client.NoObf
{
    public class GuiDialogInventory : GuiDialog
    {
        CreativeInventoryTab creativeInv;

        /// <summary>Made once the world is loaded; like the game it builds the creative search caches at once.</summary>
        public GuiDialogInventory(ICoreClientAPI capi) : base(capi)
        {
            creativeInv = new CreativeInventoryTab(capi.World);
            creativeInv.CreativeTabs.CreateSearchCache(capi.World);
        }

        public override string ToggleKeyCombinationCode => "inventory";

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnPlayerModeChanged() { }

        /// <summary>Typing into the creative search: the shown tab needs its search cache.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnTextChanged(string text)
        {
            if (creativeInv.CurrentTab.SearchCache == null) creativeInv.CurrentTab.CreateSearchCache(capi.World);
        }
    }
}
