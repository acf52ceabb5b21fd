/*
 * Three-way result of the chunk visibility read; only Hidden stops a same-dimension region from
 * drawing.
 */
namespace CyriDex.Rendering;

/// <summary>
/// The game's own verdict for a region this client has actually tessellated, read from the
/// native chunk's CullVisible flag.
/// </summary>
public enum OcclusionVerdict {
  /// <summary>Not decided yet; the region keeps drawing on its per-sector signal.</summary>
  Unknown,
  Hidden,
  Shown,
}
