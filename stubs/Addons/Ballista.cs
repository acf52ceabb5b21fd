// Stand-in of the Ballista add-on: only the members CyriDex's patch names, written from that patch.
using System.Runtime.CompilerServices;
using Vintagestory.API.Client;
using Vintagestory.API.Common.Entities;

namespace Ballista.Entities
{
    // Disposes its GUI renderer on despawn without unregistering it.
    public class EntityBallista : Entity
    {
        public IRenderer rendererGUI;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnEntityDespawn(EntityDespawnData despawn)
        {
            base.OnEntityDespawn(despawn);
            rendererGUI?.Dispose();
        }
    }
}
