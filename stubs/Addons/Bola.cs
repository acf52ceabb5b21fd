// Stand-in of the Bola add-on: only the members CyriDex's patches name, written from those patches.
using System.Runtime.CompilerServices;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;

namespace Bola
{
    public class BehaviorImmobilized : EntityBehavior
    {
        public BehaviorImmobilized(Entity entity) : base(entity) { }

        public int Bolaed { [MethodImpl(MethodImplOptions.NoInlining)] get; [MethodImpl(MethodImplOptions.NoInlining)] set; }

        public override string PropertyName() => "immobilized";

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnGameTick(float deltaTime)
        {
            if (Bolaed > 0) Bolaed--;
        }
    }
}
