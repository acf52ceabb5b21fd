// Stand-in of the VSRoofing add-on: only the members CyriDex's patch names, written from that patch.
using System.Runtime.CompilerServices;
using Vintagestory.API.Client;

namespace VSRoofing
{
    // Each generator returns one quad in a buffer sized for a whole roof piece.
    public class AutoRoofData
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public MeshData GenerateRoofMesh(ITesselatorAPI tesselator) => Quad(0);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public MeshData GenerateFenceConnectMesh(ITesselatorAPI tesselator) => Quad(0.5f);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public MeshData GeneratePlantMesh(ITesselatorAPI tesselator) => Quad(1);

        static MeshData Quad(float y)
        {
            var m = new MeshData(64, 96);
            m.AddVertex(0, y, 0, 0, 0); m.AddVertex(1, y, 0, 1, 0); m.AddVertex(1, y, 1, 1, 1); m.AddVertex(0, y, 1, 0, 1);
            foreach (int i in new[] { 0, 1, 2, 0, 2, 3 }) m.AddIndex(i);
            return m;
        }
    }
}
