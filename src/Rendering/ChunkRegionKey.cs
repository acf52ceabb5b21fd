/*
 * Maps a block position to the chunk-sized region that holds it.
 */
namespace CyriDex.Rendering;


/// <summary>One chunk across (32 voxels); ClientChunk covers the same footprint.</summary>
public readonly record struct ChunkRegionKey(int X, int Y, int Z, int Dimension) {
  public static ChunkRegionKey Of(PositionKey p) {
    // The arithmetic shift floors, so 33 maps to 1 and -1 maps to -1.
    return new ChunkRegionKey(
      p.X >> 5,
      p.Y >> 5,
      p.Z >> 5,
      p.Dimension
    );
  }
}
