/*
 * Holds process-wide rendering counters and first-drawn sample values as public static fields that
 * other code writes and reads directly. Reset zeroes only a subset of the long counters, using
 * Interlocked.Exchange. Every other field keeps its value across a Reset.
 */
namespace CyriDex.Rendering;

using System.Threading;

/// <summary>
/// Store: atomic stats.
/// </summary>
public static class ChiselRenderStats {
  public static long UploadedMeshes;
  public static long DeletedMeshes;
  public static long VisibleDraws;
  public static long UploadMsTotal;
  public static long MergeMsTotal;
  public static long Builds;
  public static long MergeSkipped;
  public static long UploadVerticesMax;
  public static long FrameUploadMsMax;
  public static long Invalidated;
  public static long WorkerFailures;
  public static long DrawnParts;
  public static long DrawnVertices;
  public static long GpuParts;
  public static long QueuedParts;
  /// <summary>
  /// Fixed at three slots. The readonly modifier only fixes the array reference, so the elements
  /// themselves stay writable.
  /// </summary>
  public static readonly long[] GpuPartsByLevel = new long[3];
  public static readonly long[] DrawnPartsByLevel = new long[3];
  public static long LevelSkip;
  public static long FrustumSkip;
  public static long Selected0;
  public static long Selected1;
  public static long Selected2;
  public static long RegionCount;
  public static long OcclusionSkip;
  public static long OcclusionSkipLogged;
  public static long UploadedIndices;
  public static long EmptyIndexMeshes;
  public static long MultiPageSnapshots;
  public static long LeakWitness;
  public static float ClipW;
  public static float ClipNdcX;
  public static float ClipNdcY;
  public static float ClipNdcZ;
  public static float ClipCameraRelative;
  public static int FirstTextureId;
  public static long FirstRgba;
  public static float FirstUvU;
  public static float FirstUvV;
  public static int LayoutBits;
  public static double FirstSphereX;
  public static double FirstSphereY;
  public static double FirstSphereZ;
  public static long FirstDrawnVertices;
  public static long FirstDrawnIndices;
  public static bool DebugLog;

  /// <summary>
  /// Interlocked.Exchange makes each 64-bit store atomic even where a plain long write could tear,
  /// so a concurrent reader sees either the old total or zero. The ten counters are cleared one at
  /// a time rather than as one snapshot, so a reader between two calls can see some already zeroed
  /// and some not.
  /// </summary>
  public static void Reset() {
    Interlocked.Exchange(ref UploadedMeshes, 0);
    Interlocked.Exchange(ref DeletedMeshes, 0);
    Interlocked.Exchange(ref VisibleDraws, 0);
    Interlocked.Exchange(ref UploadMsTotal, 0);
    Interlocked.Exchange(ref MergeMsTotal, 0);
    Interlocked.Exchange(ref Builds, 0);
    Interlocked.Exchange(ref UploadVerticesMax, 0);
    Interlocked.Exchange(ref FrameUploadMsMax, 0);
    Interlocked.Exchange(ref Invalidated, 0);
    Interlocked.Exchange(ref WorkerFailures, 0);
  }
}
