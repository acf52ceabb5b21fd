// Stand-in of the game: chiseled blocks (microblocks) built from voxel boxes, written from the add-on's calls.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;

namespace Vintagestory.GameContent
{
    public interface IMicroblockBehavior { }

    public class CuboidWithMaterial
    {
        public int X1, Y1, Z1, X2, Y2, Z2;
        public byte Material;
    }

    public class BlockMicroBlock : Block { }

    public class BlockEntityMicroBlock : BlockEntity
    {
        public List<uint> VoxelCuboids = new List<uint>();
        public int[] BlockIds = new int[0];
        public int[] DecorIds;
        public int DecorRotations;
        public int rotated;
        public string BlockName;
        public float VolumeRel;
        public MeshData Mesh;
        protected short rotationY;
        protected uint[] originalCuboids;

        public uint[] OriginalVoxelCuboids => originalCuboids ?? VoxelCuboids.ToArray();

        // Packing: x1 | y1<<4 | z1<<8 | (x2-1)<<12 | (y2-1)<<16 | (z2-1)<<20 | material<<24.
        public static void FromUint(uint val, CuboidWithMaterial tocuboid)
        {
            tocuboid.X1 = (int)(val & 15); tocuboid.Y1 = (int)(val >> 4 & 15); tocuboid.Z1 = (int)(val >> 8 & 15);
            tocuboid.X2 = (int)(val >> 12 & 15) + 1; tocuboid.Y2 = (int)(val >> 16 & 15) + 1; tocuboid.Z2 = (int)(val >> 20 & 15) + 1;
            tocuboid.Material = (byte)(val >> 24);
        }

        static uint ToUint(int x1, int y1, int z1, int x2, int y2, int z2, int material)
            => (uint)(x1 | y1 << 4 | z1 << 8 | (x2 - 1) << 12 | (y2 - 1) << 16 | (z2 - 1) << 20 | material << 24);

        /// <summary>Called by the host: boxes in 0..16 (x2/y2/z2 exclusive), mat indexes blockIds.</summary>
        public void SetVoxels(IList<(int x1, int y1, int z1, int x2, int y2, int z2, int mat)> boxes, int[] blockIds)
        {
            VoxelCuboids = boxes.Select(b => ToUint(b.x1, b.y1, b.z1, b.x2, b.y2, b.z2, b.mat)).ToList();
            BlockIds = (int[])blockIds.Clone();
            originalCuboids = null;
            Mesh = null;
            var grid = Occupancy(VoxelCuboids);
            VolumeRel = grid.Count(v => v) / 4096f;
        }

        public override void ToTreeAttributes(ITreeAttribute tree)
        {
            base.ToTreeAttributes(tree);
            tree.SetString("materials", string.Join(",", BlockIds));
            tree.SetString("cuboids", string.Join(",", VoxelCuboids));
            tree.SetInt("rotation", (rotationY + 360) << 10);
            if (originalCuboids != null) tree.SetString("originalCuboids", string.Join(",", originalCuboids));
            if (BlockName != null) tree.SetString("blockName", BlockName);
        }

        public override void FromTreeAttributes(ITreeAttribute tree, IWorldAccessor worldAccessForResolve)
        {
            base.FromTreeAttributes(tree, worldAccessForResolve);
            BlockIds = Split(tree.GetString("materials")).Select(int.Parse).ToArray();
            VoxelCuboids = Split(tree.GetString("cuboids")).Select(uint.Parse).ToList();
            rotationY = (short)((tree.GetInt("rotation", 368640) >> 10 & 1023) - 360);
            originalCuboids = tree.HasAttribute("originalCuboids") ? Split(tree.GetString("originalCuboids")).Select(uint.Parse).ToArray() : null;
            BlockName = tree.GetString("blockName");
            Mesh = null;
        }

        static string[] Split(string s) => string.IsNullOrEmpty(s) ? new string[0] : s.Split(',');

        public MeshData GenMesh() => CreateMesh(Api as ICoreClientAPI, VoxelCuboids, BlockIds, DecorIds, DecorRotations, OriginalVoxelCuboids, Pos);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override bool OnTesselation(ITerrainMeshPool mesher, ITesselatorAPI tesselator)
        {
            if (Mesh == null) Mesh = GenMesh();
            if (Mesh != null && Mesh.VerticesCount > 0) mesher.AddMeshData(Mesh);
            base.OnTesselation(mesher, tesselator);
            return true;
        }

        // Corner bits per face (bit0 = x2, bit1 = y2, bit2 = z2), counter-clockwise seen from outside,
        // in face order north, east, south, west, up, down (XyzFaces code = index + 1).
        static readonly int[][] FaceCorners =
        {
            new[] { 1, 0, 2, 3 }, new[] { 5, 1, 3, 7 }, new[] { 4, 5, 7, 6 },
            new[] { 0, 4, 6, 2 }, new[] { 6, 7, 3, 2 }, new[] { 0, 1, 5, 4 },
        };
        static readonly float[] QuadU = { 0, 1, 1, 0 }, QuadV = { 0, 0, 1, 1 };

        static bool[] Occupancy(IEnumerable<uint> cuboids)
        {
            var grid = new bool[4096];
            var c = new CuboidWithMaterial();
            foreach (uint packed in cuboids)
            {
                FromUint(packed, c);
                for (int x = c.X1; x < c.X2; x++)
                    for (int y = c.Y1; y < c.Y2; y++)
                        for (int z = c.Z1; z < c.Z2; z++) grid[x << 8 | y << 4 | z] = true;
            }
            return grid;
        }

        /// <summary>One quad per visible box face (faces fully covered by other voxels of the block are left out).</summary>
        public static MeshData CreateMesh(ICoreClientAPI capi, List<uint> voxelCuboids, int[] blockIds, int[] decorIds, int decorRotations, uint[] originalVoxelCuboids, BlockPos pos)
        {
            if (voxelCuboids == null) return null;
            var grid = Occupancy(voxelCuboids);
            var quads = new List<(CuboidWithMaterial box, int face)>();
            foreach (uint packed in voxelCuboids)
            {
                var c = new CuboidWithMaterial();
                FromUint(packed, c);
                for (int f = 0; f < 6; f++) if (!Covered(grid, c, f)) quads.Add((c, f));
            }
            var mesh = new MeshData(quads.Count * 4, quads.Count * 6, false, true, true, true).WithXyzFaces();
            // Every quad gets the first atlas page's texture id and whole-face 0..1 UVs, and
            // blockIds, decorIds, decorRotations, originalVoxelCuboids and pos go unused, whereas
            // the game's mesh textures each face from the block of its material.
            int atlasPage = capi?.BlockTextureAtlas?.AtlasTextures?.FirstOrDefault()?.TextureId ?? 0;
            foreach (var (c, f) in quads)
            {
                int first = mesh.VerticesCount;
                var corners = FaceCorners[f];
                for (int i = 0; i < 4; i++)
                {
                    int k = corners[i];
                    float x = ((k & 1) != 0 ? c.X2 : c.X1) / 16f, y = ((k & 2) != 0 ? c.Y2 : c.Y1) / 16f, z = ((k & 4) != 0 ? c.Z2 : c.Z1) / 16f;
                    mesh.AddVertex(x, y, z, QuadU[i], QuadV[i]);
                }
                foreach (int i in new[] { 0, 1, 2, 0, 2, 3 }) mesh.AddIndex(first + i);
                mesh.AddXyzFace((byte)(f + 1));
                mesh.AddTextureId(atlasPage);
            }
            return mesh;
        }

        // True when every voxel just outside the face, inside this block, is filled.
        static bool Covered(bool[] grid, CuboidWithMaterial c, int face)
        {
            int x1 = c.X1, x2 = c.X2, y1 = c.Y1, y2 = c.Y2, z1 = c.Z1, z2 = c.Z2;
            switch (face)
            {
                case 0: if (z1 == 0) return false; z2 = z1; z1--; break;
                case 1: if (x2 == 16) return false; x1 = x2; x2++; break;
                case 2: if (z2 == 16) return false; z1 = z2; z2++; break;
                case 3: if (x1 == 0) return false; x2 = x1; x1--; break;
                case 4: if (y2 == 16) return false; y1 = y2; y2++; break;
                default: if (y1 == 0) return false; y2 = y1; y1--; break;
            }
            for (int x = x1; x < x2; x++)
                for (int y = y1; y < y2; y++)
                    for (int z = z1; z < z2; z++) if (!grid[x << 8 | y << 4 | z]) return false;
            return true;
        }
    }

    public class BlockEntityChisel : BlockEntityMicroBlock { }

    public class BEBehaviorMicroblockSnowCover : BlockEntityBehavior
    {
        public int SnowLevel;
        public MeshData SnowMesh;
        public BEBehaviorMicroblockSnowCover(BlockEntity blockentity) : base(blockentity) { }
    }

    public class PlacedBeam { }

    public class BEBehaviorSupportBeam : BlockEntityBehavior
    {
        public PlacedBeam[] Beams;
        public BEBehaviorSupportBeam(BlockEntity blockentity) : base(blockentity) { }
    }
}
