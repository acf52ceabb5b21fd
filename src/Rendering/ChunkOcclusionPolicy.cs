/*
 * Combines the dimension check with the verdict. For example, Unknown in the same dimension draws,
 * Hidden never draws, and a region in any other dimension never draws.
 */
namespace CyriDex.Rendering;

using System.Runtime.CompilerServices;

/// <summary>
/// Only regions of the same dimension are drawn, and an
/// Unknown region keeps frustum-only drawing rather than vanishing.
/// </summary>
public static class ChunkOcclusionPolicy {
  [MethodImpl(MethodImplOptions.AggressiveInlining)]
  public static bool ShouldDraw(OcclusionVerdict verdict, bool sameDimension) {
    return sameDimension && verdict != OcclusionVerdict.Hidden;
  }
}
