/*
 * Asks the game world for the native chunk at a region's coordinates and turns its CullVisible
 * flag into a verdict. It falls back to Unknown whenever the chunk is not a ClientChunk or the
 * lookup throws.
 */
namespace CyriDex.Rendering;

using HarmonyLib;
using OpenTK.Mathematics;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.Client.NoObf;

/// <summary>
/// Reads the native chunk's <c>CullVisible</c> flag for a region.
/// </summary>
internal static class ChunkOcclusion {
  /// <summary>
  /// Has no opinion for non-native or absent chunks; they keep frustum-only.
  /// </summary>
  public static OcclusionVerdict Read(ICoreClientAPI api, ChunkRegionKey region) {
    try {
      if (
        api.World.BlockAccessor.GetChunk(region.X, region.Y, region.Z) is not ClientChunk
        native
      ) {
        return OcclusionVerdict.Unknown;
      }

      // Reads only the flag in the slot that ClientChunk.bufIndex selects.
      return native.CullVisible[ClientChunk.bufIndex]
        ? OcclusionVerdict.Shown
        : OcclusionVerdict.Hidden;
    } catch {
      // Main-thread state; never let a render hook throw.
      return OcclusionVerdict.Unknown;
    }
  }
}
