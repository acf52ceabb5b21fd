// Stand-in of the NightWatcher add-on: only the members CyriDex's patch names, written from that patch.
using System.Runtime.CompilerServices;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

namespace NightWatcher
{
    // Subscribes its handlers on every Initialize and never unsubscribes them.
    public class NightWatcherEntity : Entity
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Initialize(ICoreAPI api)
        {
            Api = api;
            if (!(api is ICoreServerAPI sapi)) return;
            sapi.Event.OnTrySpawnEntity += SpawnInterceptor;
            sapi.Event.OnEntitySpawn += Event_EntitySpawn;
            ModSystemRifts rifts = api.ModLoader.GetModSystem<ModSystemRifts>();
            if (rifts != null) rifts.OnTrySpawnRift += OnRiftSpawn;
        }

        public bool SpawnInterceptor(Entity entity) => true;
        public void Event_EntitySpawn(Entity entity) { }
        public bool OnRiftSpawn(Vec3d pos) => true;
    }
}
