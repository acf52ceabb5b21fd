// Stand-in of the game: positions, vectors and boxes, written from the add-on's calls.
using System;

namespace Vintagestory.API.MathTools
{
    public class BlockPos : IEquatable<BlockPos>
    {
        public int X, Y, Z;
        public int dimension;

        public BlockPos() { }
        public BlockPos(int dim) { dimension = dim; }
        public BlockPos(int x, int y, int z) { X = x; Y = y; Z = z; }
        public BlockPos(int x, int y, int z, int dim) { X = x; Y = y; Z = z; dimension = dim; }

        public int InternalY => Y + dimension * 32768;

        public BlockPos Set(int x, int y, int z) { X = x; Y = y; Z = z; return this; }
        public BlockPos Copy() => new BlockPos(X, Y, Z, dimension);

        public bool Equals(BlockPos other) => other != null && X == other.X && Y == other.Y && Z == other.Z && dimension == other.dimension;
        public override bool Equals(object obj) => obj is BlockPos p && Equals(p);
        public override int GetHashCode() => HashCode.Combine(X, Y, Z, dimension);
        public override string ToString() => $"{X}, {Y}, {Z}";
        public static bool operator ==(BlockPos a, BlockPos b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(BlockPos a, BlockPos b) => !(a == b);
    }

    public class Vec3i : IEquatable<Vec3i>
    {
        public int X, Y, Z;
        public Vec3i() { }
        public Vec3i(int x, int y, int z) { X = x; Y = y; Z = z; }
        public Vec3i Set(int x, int y, int z) { X = x; Y = y; Z = z; return this; }
        public bool Equals(Vec3i other) => other != null && X == other.X && Y == other.Y && Z == other.Z;
        public override bool Equals(object obj) => obj is Vec3i v && Equals(v);
        public override int GetHashCode() => HashCode.Combine(X, Y, Z);
        public override string ToString() => $"{X}, {Y}, {Z}";
    }

    public class Vec2i : IEquatable<Vec2i>
    {
        public int X, Y;
        public Vec2i() { }
        public Vec2i(int x, int y) { X = x; Y = y; }
        public bool Equals(Vec2i other) => other != null && X == other.X && Y == other.Y;
        public override bool Equals(object obj) => obj is Vec2i v && Equals(v);
        public override int GetHashCode() => HashCode.Combine(X, Y);
        public override string ToString() => $"{X}, {Y}";
    }

    public class Vec3d
    {
        public double X, Y, Z;
        public static Vec3d Zero => new Vec3d();
        public Vec3d() { }
        public Vec3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public double DistanceTo(Vec3d o) => Math.Sqrt((X - o.X) * (X - o.X) + (Y - o.Y) * (Y - o.Y) + (Z - o.Z) * (Z - o.Z));
        public override string ToString() => $"{X}, {Y}, {Z}";
    }

    public class Vec3f
    {
        public float X, Y, Z;
        public Vec3f() { }
        public Vec3f(float x, float y, float z) { X = x; Y = y; Z = z; }
        public Vec3f Set(float x, float y, float z) { X = x; Y = y; Z = z; return this; }
        public override string ToString() => $"{X}, {Y}, {Z}";
    }

    public class Cuboidf
    {
        public float X1, Y1, Z1, X2, Y2, Z2;
        public Cuboidf() { }
        public float XSize => X2 - X1;
        public float YSize => Y2 - Y1;
        public float ZSize => Z2 - Z1;
        public Cuboidf(float x1, float y1, float z1, float x2, float y2, float z2) { X1 = x1; Y1 = y1; Z1 = z1; X2 = x2; Y2 = y2; Z2 = z2; }
    }

    public static class GameMath
    {
        public const float TWOPI = (float)(Math.PI * 2);
    }
}

namespace Vintagestory.API.MathTools
{
    public class BlockFacing
    {
        public static readonly BlockFacing NORTH = new BlockFacing(0, "north", new Vec3i(0, 0, -1));
        public static readonly BlockFacing EAST = new BlockFacing(1, "east", new Vec3i(1, 0, 0));
        public static readonly BlockFacing SOUTH = new BlockFacing(2, "south", new Vec3i(0, 0, 1));
        public static readonly BlockFacing WEST = new BlockFacing(3, "west", new Vec3i(-1, 0, 0));
        public static readonly BlockFacing UP = new BlockFacing(4, "up", new Vec3i(0, 1, 0));
        public static readonly BlockFacing DOWN = new BlockFacing(5, "down", new Vec3i(0, -1, 0));
        public static readonly BlockFacing[] ALLFACES = { NORTH, EAST, SOUTH, WEST, UP, DOWN };

        public readonly int Index;
        public readonly string Code;
        public readonly Vec3i Normali;

        private BlockFacing(int index, string code, Vec3i normal) { Index = index; Code = code; Normali = normal; }

        public BlockFacing Opposite => ALLFACES[Index < 4 ? (Index + 2) % 4 : 9 - Index];
        public override string ToString() => Code;
    }

    public static class Mat4f
    {
        public static float[] Mul(float[] output, float[] a, float[] b)
        {
            var r = new float[16];
            for (int c = 0; c < 4; c++)
                for (int row = 0; row < 4; row++)
                {
                    float s = 0;
                    for (int k = 0; k < 4; k++) s += a[k * 4 + row] * b[c * 4 + k];
                    r[c * 4 + row] = s;
                }
            Array.Copy(r, output, 16);
            return output;
        }
    }
}
