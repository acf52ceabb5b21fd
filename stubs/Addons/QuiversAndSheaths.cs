// Stand-in of the QuiversAndSheaths add-on: only the member CyriDex's patch names, written from that patch.
using System.Linq;
using System.Runtime.CompilerServices;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;

namespace QuiversAndSheaths
{
    // Each frame it copies every loaded entity into an array and draws the weapons on the players' backs.
    public class BackSlingStoredWeaponRenderer : IRenderer
    {
        public ICoreClientAPI capi;
        public BackSlingStoredWeaponRenderer(ICoreClientAPI capi) { this.capi = capi; }
        public double RenderOrder => 0.5;
        public int RenderRange => 24;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnRenderFrame(float deltaTime, EnumRenderStage stage)
        {
            Entity[] entities = capi.World.LoadedEntities.Values.ToArray();
            foreach (Entity e in entities)
            {
                if (!(e is EntityPlayer)) continue;
            }
        }

        public void Dispose() { }
    }
}
