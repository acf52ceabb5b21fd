/*
 * Decides once per process whether the Perf layer loads. The first Load reads the mod config and
 * caches the answer in _off, and later calls reuse it for any side.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using Vintagestory.API.Common;
using Vintagestory.API.Config;

namespace CyriDex;

// Весь слой Perf выключается строкой "PerfOff": true в конфиге мода.
public static class PerfGate {
    static bool? _off;

    public static bool Load(EnumAppSide side) {
        // A missing file, a read error or no match all leave the layer on.
        _off ??= ReadOff();
        return !_off.Value;
    }

    static bool ReadOff() {
        try {
            string path = Path.Combine(GamePaths.ModConfig, "cyridex-perf.json");
            if (!File.Exists(path)) return false;
            // Searches the raw text case-insensitively instead of parsing JSON, so the key matches
            // at any nesting depth.
            return Regex.IsMatch(File.ReadAllText(path), "\"PerfOff\"\\s*:\\s*true", RegexOptions.IgnoreCase);
        } catch (Exception e) {
            Console.WriteLine("[cyridex] cannot read cyridex-perf.json, Perf layer stays on: " + e.Message);
            return false;
        }
    }
}
