/*
 * Holds the tunable distance, grid, budget and timing settings. Validate repairs them in place so
 * every value stays in range and the thresholds stay ordered, near below medium below far. Clone
 * returns a shallow member-wise copy.
 */
using System;

namespace CyriDex;

public sealed class LodConfig
{
    /// <summary>
    /// Allowed grid sizes, the same four values that SnapGrid produces.
    /// </summary>
    public static readonly int[] Grids = [1, 2, 4, 8];

    public bool Enabled = true;
    public bool UseDedicatedRenderer = true;
    public bool ChiselOcclusion;
    public bool ChiselFrustumCulling = true;
    public bool LevelUsesHorizontalDistance;
    public bool UseMediumLevel;
    public bool SingleLevelGpu;
    public bool ForceLod;
    public bool DebugLog;
    public string AutoBenchPlan = "";

    public double NearDistance = 20.0;
    public double MediumDistance = 48.0;
    public double FarDistance = 96.0;
    public double Hysteresis = 4.0;

    public int MediumGrid = 8;
    public int FarGrid = 1;
    public int ScanBudget = 512;
    public int ChunkCap = 8;
    public int UrgentMultiplier = 2;
    public int MaxTracked = 16 * 1024;
    public int TickIntervalMs = 100;
    public int MeshCacheSize = 2048;
    public int DebugIntervalMs = 10 * 1000;
    public int AutoDeepSec;

    public void Validate()
    {
        NearDistance = double.IsFinite(NearDistance) ? Math.Clamp(NearDistance, 4.0, 1024.0) : 20.0;
        // Each threshold is clamped after the one below it, so this order matters. For example,
        // Near 20 and Medium 10 give Medium 22, and then Far is at least 26. A non-finite value
        // falls back to its default, raised to at least the lower bound.
        MediumDistance = double.IsFinite(MediumDistance) ? Math.Clamp(MediumDistance, NearDistance + 2.0, 4096.0) : Math.Max(48.0, NearDistance + 2.0);
        FarDistance = double.IsFinite(FarDistance) ? Math.Clamp(FarDistance, MediumDistance + 4.0, 8192.0) : Math.Max(96.0, MediumDistance + 4.0);
        // Hysteresis is capped at half the near distance and at half the near-to-medium gap. With
        // 20 and 48 the cap is min(10, 14) = 10, so the default of 4 is kept.
        Hysteresis = double.IsFinite(Hysteresis) ? Math.Clamp(Hysteresis, 0.0, Math.Min(NearDistance / 2.0, (MediumDistance - NearDistance) / 2.0)) : 0.0;
        MediumGrid = SnapGrid(MediumGrid);
        // The far grid never exceeds the medium grid. For example, Medium 3 snaps to 4, which
        // forces Far 8 down to 4.
        FarGrid = Math.Min(SnapGrid(FarGrid), MediumGrid);
        ScanBudget = Math.Clamp(ScanBudget, 1, 8192);
        ChunkCap = Math.Clamp(ChunkCap, 1, 128);
        UrgentMultiplier = Math.Clamp(UrgentMultiplier, 1, 8);
        MaxTracked = Math.Clamp(MaxTracked, 64, 262144);
        TickIntervalMs = Math.Clamp(TickIntervalMs, 50, 2000);
        MeshCacheSize = Math.Clamp(MeshCacheSize, 0, 65536);
        DebugIntervalMs = Math.Clamp(DebugIntervalMs, 1000, 600000);
        AutoDeepSec = Math.Clamp(AutoDeepSec, 0, 300);
    }

    /// <summary>
    /// Rounds up to the next of 1, 2, 4 or 8. Zero or a negative value gives 1, anything above 4
    /// gives 8, and 3 gives 4.
    /// </summary>
    private static int SnapGrid(int grid) => grid <= 1 ? 1 : grid <= 2 ? 2 : grid <= 4 ? 4 : 8;

    public LodConfig Clone() => (LodConfig)MemberwiseClone();
}
