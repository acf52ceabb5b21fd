/*
 * Carries what a settings view works with: a draft config, the selected tab, a version number,
 * statistics, the config path and the current time. It also holds callbacks for committing,
 * switching tabs, resetting, performance changes and measuring. Bench builds a filled instance
 * with fixed sample statistics and no-op callbacks.
 */
using System;

namespace CyriDex;

public sealed class LodSettingsView
{
    /// <summary>
    /// The null-forgiving initializers mean the draft and every callback must be set before use, as
    /// Bench does.
    /// </summary>
    public LodConfig Draft = null!;
    public int Tab;
    public int Version;
    public CyriDexClientSystem.LodStats Stats;
    public string ConfigPath = "";
    public bool SinglePlayer;
    public long Now;
    public Action<LodConfig, bool> Commit = null!;
    public Action<int> OnTab = null!;
    public Action Reset = null!;
    public Action PerfChanged = null!;
    public Action Measure = null!;

    /// <summary>
    /// The draft uses the config's default distances, and Now defaults to a fixed value.
    /// </summary>
    public static LodSettingsView Bench(int tab, bool singlePlayer = true, long now = 100000L)
    {
        return new LodSettingsView
        {
            Draft = new LodConfig { NearDistance = 20.0, MediumDistance = 48.0, FarDistance = 96.0, Hysteresis = 4.0 },
            Tab = tab,
            SinglePlayer = singlePlayer,
            Now = now,
            Stats = new CyriDexClientSystem.LodStats(8192, 16384, 41207L, 5484L, 2710L, 5231L, 13225L, 97L, 12L, 3L, 441L, 0L, 9903L, 3322L, 512, 8, 4L, 33L, 148L, 1271L, 335L, 1912004L, 3L, 121L, 984211L, 96L, 4L, 60L, 12L, 24L, 61L, 11L, 22L),
            ConfigPath = "ModConfig/cyridex.json",
            Commit = (_, _) => { },
            OnTab = _ => { },
            Reset = () => { },
            PerfChanged = () => { },
            Measure = () => { }
        };
    }
}
