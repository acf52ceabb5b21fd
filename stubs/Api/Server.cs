// Stand-in of the game: the server api, written from the add-on's calls.
using System;
using Vintagestory.API.Common;

namespace Vintagestory.API.Server
{
    public enum EnumServerRunPhase { Start, Initialization, WorldReady, GameReady, RunGame, Shutdown }

    public delegate void PlayerDelegate(IServerPlayer byPlayer);

    public interface IServerPlayer : IPlayer
    {
        void SendMessage(int groupId, string message, EnumChatType chatType, string data = null);
        bool HasPrivilege(string privilegeCode);
    }

    public interface IServerEventAPI : IEventAPI
    {
        event PlayerDelegate PlayerJoin;
        event ChunkColumnLoadedDelegate ChunkColumnLoaded;
        void ServerRunPhase(EnumServerRunPhase runPhase, Action handler);
        event Func<Vintagestory.API.Common.Entities.Entity, bool> OnTrySpawnEntity;
        event Action<Vintagestory.API.Common.Entities.Entity> OnEntitySpawn;
    }

    public interface IWorldManagerAPI
    {
        void BroadcastChunk(int chunkX, int chunkY, int chunkZ, bool onlyIfInRange = true);
    }

    public interface IServerWorldAccessor : IWorldAccessor { }

    public interface ICoreServerAPI : ICoreAPI
    {
        new IServerEventAPI Event { get; }
        new IServerWorldAccessor World { get; }
        IWorldManagerAPI WorldManager { get; }
    }
}

namespace Vintagestory.API.Common
{
    public enum EnumChatType { Notification, CommandSuccess, CommandError, OwnMessage, OthersMessage }
}
