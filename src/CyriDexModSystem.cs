/*
 * Starts a client-side system when the client starts, only logs a notice on the server, and
 * disposes the client system when this mod system is disposed.
 */
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Server;

namespace CyriDex;

public sealed class CyriDexModSystem : ModSystem
{
    private CyriDexClientSystem? _client;

    public override void StartClientSide(ICoreClientAPI api)
    {
        _client = new CyriDexClientSystem();
        _client.StartClientSide(api);
    }

    public override void StartServerSide(ICoreServerAPI api)
    {
        api.Logger.Notification("CyriDex initialized without server synchronization.");
    }

    public override void Dispose()
    {
        _client?.Dispose();
        // Clearing the reference makes a repeated Dispose do nothing.
        _client = null;
        base.Dispose();
    }
}
