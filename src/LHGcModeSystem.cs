/*
 * Switches the garbage collector to SustainedLowLatency once the client world has loaded. It
 * restores the earlier mode when the toggle is turned off or the system is disposed. Apply is the
 * only place that changes the mode, driven by the On toggle and the inWorld flag.
 */
using System;
using System.Runtime;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;

namespace CyriDex {
    // Режим сборщика мусора: в мире — SustainedLowLatency, при отключении — возврат прежнего.
    public class LHGcModeSystem : ModSystem {
        public static bool On = true;
        /// <summary>
        /// applied stays true while the low-latency mode is in force, so prev is captured only on
        /// the first switch and repeated calls never overwrite it with the low-latency value.
        /// </summary>
        static bool inWorld, applied;
        static GCLatencyMode prev;
        static ILogger log;

        public override bool ShouldLoad(EnumAppSide side) => PerfGate.Load(side) && side == EnumAppSide.Client;
        public override double ExecuteOrder() => 0.05;

        public override void StartClientSide(ICoreClientAPI api) {
            log = api.Logger;
            api.Event.LevelFinalize += () => { inWorld = true; Apply(); };   // мир загружен
        }

        public static void SetOn(bool v) { On = v; Apply(); }

        static void Apply() {
            try {
                if (On && inWorld) {
                    if (!applied) { prev = GCSettings.LatencyMode; applied = true; }   // для возврата — то, что было, а не GCLatencyMode.Interactive
                    GCSettings.LatencyMode = GCLatencyMode.SustainedLowLatency;
                    log?.Notification("[cyridex] сборщик мусора: {0} (было {1})", GCSettings.LatencyMode, prev);
                } else if (applied) {
                    GCSettings.LatencyMode = prev;
                    applied = false;
                    log?.Notification("[cyridex] сборщик мусора: возвращён {0}", prev);
                }
            } catch (Exception e) { log?.Warning("[cyridex] режим сборщика мусора: {0}", e.Message); }
        }

        /// <summary>
        /// Null whenever the mode is not currently switched.
        /// </summary>
        public static string Report() => applied ? $"Сборщик мусора: {GCSettings.LatencyMode}." : null;

        public override void Dispose() {
            inWorld = false;
            bool keepOn = On;
            On = false; Apply();
            On = keepOn;   // переключатель остаётся как был — следующее вхождение в мир включит заново
        }
    }
}
