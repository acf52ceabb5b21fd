// Stand-in of the chiseltools add-on: only the members CyriDex's patches name, written from those patches.
using System;
using System.Runtime.CompilerServices;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;

namespace chiseltools.src
{
    // Holds resources released through IDisposable; nothing calls Dispose when the entity despawns.
    public class EntityDecoBehavior : EntityBehavior, IDisposable
    {
        public EntityDecoBehavior(Entity entity) : base(entity) { }
        public override string PropertyName() => "chiseltoolsdeco";
        public void Dispose() { }
    }

    // Its renderer stays registered when the block unloads; on removal it is disposed but not unregistered.
    public class BEChiselProjector : BlockEntity
    {
        public IRenderer renderer;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnBlockRemoved()
        {
            base.OnBlockRemoved();
            renderer?.Dispose();
        }
    }
}
