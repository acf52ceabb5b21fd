/*
 * Holds the chisel group's switches and the survey behind .cyridex chisel: the chiseled blocks the
 * client holds in the chunk columns around the player, with their boxes and materials, and what the
 * LOD renderer captured of them. Report tells about the last survey since ResetCounters, and says
 * nothing before one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Client;
using Vintagestory.GameContent;

namespace CyriDex;

public static class LHChiselPerfSystem
{
    public static bool Beam = true, Neighbors = true, Load = true, Edge = true, MatCache = true, Free = true, Compact = true, Majority = true, Coll = true, Sys = true;

    static int surveys, lastBlocks, lastBoxes;

    public static void ResetCounters() { surveys = lastBlocks = lastBoxes = 0; }

    public static string Report()
    {
        if (surveys == 0) return null;
        return $"Резные блоки: сводок {surveys}, в последней блоков {lastBlocks}, коробок {lastBoxes}. Вкл: beam {Yes(Beam)}, chnb {Yes(Neighbors)}, chload {Yes(Load)}, chedge {Yes(Edge)}, chmat {Yes(MatCache)}, chfree {Yes(Free)}, chcompact {Yes(Compact)}, chmaj {Yes(Majority)}, chcoll {Yes(Coll)}, chsys {Yes(Sys)}\n";
    }

    static string Yes(bool v) => v ? "да" : "нет";

    // Scans the 5×5 chunk columns around the player, as .lhchunk does at its widest.
    public static string Survey(ICoreClientAPI capi)
    {
        var ba = capi.World.BlockAccessor;
        var pos = capi.World.Player.Entity.Pos;
        int cx = (int)pos.X / 32, cz = (int)pos.Z / 32, sy = Math.Max(1, ba.MapSizeY / 32);
        int blocks = 0, boxes = 0, chunks = 0;
        var materials = new Dictionary<int, int>();
        for (int dx = -2; dx <= 2; dx++)
            for (int dz = -2; dz <= 2; dz++)
                for (int cy = 0; cy < sy; cy++)
                {
                    var bes = ba.GetChunk(cx + dx, cy, cz + dz)?.BlockEntities;
                    if (bes == null) continue;
                    int before = blocks;
                    foreach (var be in bes.Values)
                    {
                        if (be is not BlockEntityMicroBlock m) continue;
                        blocks++;
                        boxes += m.VoxelCuboids?.Count ?? 0;
                        foreach (int id in m.BlockIds ?? Array.Empty<int>()) materials[id] = materials.GetValueOrDefault(id) + 1;
                    }
                    if (blocks > before) chunks++;
                }
        surveys++;
        lastBlocks = blocks;
        lastBoxes = boxes;
        string mats = string.Join(", ", materials.OrderByDescending(kv => kv.Value).Take(8).Select(kv => $"{capi.World.GetBlock(kv.Key)?.Code?.ToShortString() ?? "#" + kv.Key} ×{kv.Value}"));
        string text = $"Резные блоки вокруг игрока: {blocks} в {chunks} частях чанков, коробок {boxes}, материалов {materials.Count}{(materials.Count > 0 ? " (" + mats + ")" : "")}";
        var lod = CyriDexClientSystem.Instance;
        if (lod == null) return text + "\nLOD-рендерер не поднят\n";
        var s = lod.GetStats();
        return text + $"\nLOD захватил: вблизи {s.Near}, средних {s.Medium}, дальних {s.Far}; частей на GPU {s.GpuParts} (уровни {s.GpuParts0}/{s.GpuParts1}/{s.GpuParts2}), нарисовано {s.DrawnParts}, в очереди {s.QueuedParts}; отказов {s.Unsupported}, ошибок {s.Exceptions}\n";
    }
}
