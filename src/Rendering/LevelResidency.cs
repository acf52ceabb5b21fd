/*
 * Tracks which detail level is recorded for each region and whether a merge is in flight for it.
 * Each frame it tells the caller what to drop and whether to request a merge. Step is called with
 * the current selection. OnParts clears the in-flight mark when a merge lands, while Cancel and
 * Forget discard the region's state entirely.
 */
namespace CyriDex.Rendering;

using System.Collections.Generic;

/// <summary>
/// Pure logic, no GPU types: the residency rules live in one place regardless of whether the
/// payload points at GPU buffers or a CPU snapshot,
/// and unit-testable.
/// </summary>
public sealed class LevelResidency {
  /// <summary>
  /// Stores a level per region. Step writes the selected level here before the merge lands, and
  /// OnParts later overwrites it with the merge's own level.
  /// </summary>
  private readonly Dictionary<ChunkRegionKey, int> _resident = new();
  private readonly HashSet<ChunkRegionKey> _inFlight = new();

  public int Count => _resident.Count;

  /// <summary>
  /// A merge completed and its buffers landed: the region is resident at
  /// the merge's own level whatever was selected by the time it returns,
  /// which is the whole point of the deferred step.
  /// </summary>
  public void OnParts(ChunkRegionKey region, int level) {
    _resident[region] = level;
    _inFlight.Remove(region);
  }

  public void Forget(ChunkRegionKey region) {
    _resident.Remove(region);
    _inFlight.Remove(region);
  }

  /// <summary>Every resident GPU snapshot has been dropped: the slate is clean.</summary>
  public void ForgetAll() {
    _resident.Clear();
    _inFlight.Clear();
  }

  /// <summary>
  /// An in-flight merge for a region whose selected level has changed is
  /// forgotten (a mesh at the wrong level would draw nothing).
  /// </summary>
  public void Cancel(ChunkRegionKey region) {
    Forget(region);
  }

  public ResidencyStep Step(ChunkRegionKey region, int selected) {
    if (_resident.TryGetValue(region, out int resident)) {
      // A payload at the selected level is actually resident.
      if (resident == selected) {
        return new ResidencyStep(false, -1, false, resident);
      }

      // Level changed: recompute as a full-buffer step, dropping the old level.
      _resident[region] = selected;
      // HashSet.Add returns false when a merge is already in flight. Repeated level changes
      // therefore request at most one merge until OnParts, Cancel or Forget clears the mark.
      bool merge = _inFlight.Add(region);
      return new ResidencyStep(true, resident, merge, selected);
    }

    // First time seen.
    _resident[region] = selected;
    bool needsMerge = _inFlight.Add(region);
    return new ResidencyStep(false, -1, needsMerge, selected);
  }
}

/// <summary>The side effects the caller must enact for one frame's selection of a region.</summary>
public readonly record struct ResidencyStep(
  bool DropResident,
  int DropLevel,
  bool RequestMerge,
  int ResidentLevel
);
