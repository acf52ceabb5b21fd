/*
 * Client-only mod system that loads the stored settings at client start, registers the panel
 * hotkey and opens or closes one settings dialog that is reused.
 */
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;

namespace CyriDex;

// Opens and closes the optimization settings dialog on Ctrl+F9.
public class CyriDexUiSystem : ModSystem
{
    private const string HotKey = "cyridex-ui";
    private ICoreClientAPI capi;
    private LodSettingsDialog dlg;

    public override bool ShouldLoad(EnumAppSide side) => side == EnumAppSide.Client;
    public override double ExecuteOrder() => 0.06;

    public override void StartClientSide(ICoreClientAPI api)
    {
        capi = api;
        CyriDexOpts.Load(api);
        api.Input.RegisterHotKey(HotKey, Lang.Get("cyridex:perfui-hotkey"), GlKeys.F9, HotkeyType.CharacterControls, false, true, false);
        api.Input.SetHotKeyHandler(HotKey, _ => { Toggle(); return true; });
    }

    public void Toggle()
    {
        if (dlg != null && dlg.IsOpened()) { dlg.TryClose(); return; }
        CyriDexClientSystem client = CyriDexClientSystem.Instance;
        // Without CyriDexClientSystem.Instance the hotkey does nothing. Once created, the dialog
        // is kept and reopened rather than rebuilt.
        if (client == null) return;
        dlg ??= new LodSettingsDialog(capi, client);
        dlg.TryOpen();
    }

    public override void Dispose()
    {
        dlg?.TryClose(); dlg = null;
    }
}
