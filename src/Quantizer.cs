/*
 * Packs microblock cuboids into 32-bit words, hashes a shape's cuboid, block id and original
 * cuboid lists, and simplifies a shape. Build with size 1 returns one bounding cuboid per material
 * through Hulls. For sizes 2, 4 and 8 it fills a 16³ voxel grid, gives each cell of a size³ grid
 * its most frequent material, then greedily merges equal cells into boxes that it packs again with
 * Pack. Its working buffers are thread-static and reused across calls.
 */
using System;
using System.Collections.Generic;

namespace CyriDex
{
    /// <summary>
    /// Упаковка кубоидов микроблока в uint, хэш формы и огрубление формы до сетки 2/4/8
    /// (1 — по одной оболочке на материал).
    /// Формат кубоида: x, y, z, x2-1, y2-1, z2-1 по 4 бита, материал — старшие 8 бит.
    /// </summary>
    public static class Quantizer
    {
        /// <summary>
        /// These are the standard 64-bit FNV constants, but Mix adds a shift step, so hashes differ
        /// from plain FNV-1a.
        /// </summary>
        private const ulong FnvOffset = 14695981039346656037UL;
        private const ulong FnvPrime = 1099511628211UL;

        /// <summary>
        /// Упаковывает кубоид [x..x2) × [y..y2) × [z..z2) в сетке 16 с материалом 0-255.
        /// </summary>
        public static uint Pack(int x, int y, int z, int x2, int y2, int z2, int material)
        {
            // The ranges are half-open, so x < x2 and x2 ≤ 16 keep the stored x2-1 within 0..15,
            // the same for y and z.
            if (x < 0 || y < 0 || z < 0 || x2 > 16 || y2 > 16 || z2 > 16 || x >= x2 || y >= y2 || z >= z2
                || material < 0 || material > 255)
            {
                throw new ArgumentOutOfRangeException(nameof(x));
            }

            // For example, Pack(0,0,0,16,16,16,3) gives 0xF000 | 0xF0000 | 0xF00000 | 0x03000000 =
            // 0x03FFF000; material 255 makes the int negative, and the cast to uint keeps the
            // bits.
            return (uint)(x | (y << 4) | (z << 8) | ((x2 - 1) << 12) | ((y2 - 1) << 16) | ((z2 - 1) << 20)
                | (material << 24));
        }

        /// <summary>
        /// The grid is mixed in first, so the same lists hash differently for different grids; each
        /// list then adds a length marker followed by its elements.
        /// </summary>
        public static ulong Hash(IReadOnlyList<uint>? cuboids, int[]? blockIds, uint[]? originalCuboids, int grid)
        {
            // Длина каждого списка (или её отсутствие) входит в хэш, чтобы null и пустой список различались.
            ulong hash = MixLength(Mix(FnvOffset, (ulong)grid), cuboids?.Count);
            if (cuboids is not null)
            {
                for (var index = 0; index < cuboids.Count; index++)
                {
                    hash = Mix(hash, cuboids[index]);
                }
            }

            hash = MixLength(hash, blockIds?.Length);
            if (blockIds is not null)
            {
                foreach (int blockId in blockIds)
                {
                    // Negative block ids are cast to uint, which keeps their bits.
                    hash = Mix(hash, (uint)blockId);
                }
            }

            hash = MixLength(hash, originalCuboids?.Length);
            if (originalCuboids is not null)
            {
                foreach (uint value in originalCuboids)
                {
                    hash = Mix(hash, value);
                }
            }

            return hash;
        }

        /// <summary>
        /// A null list adds ulong.MaxValue, which no int length can equal, so a null list and an
        /// empty one hash differently.
        /// </summary>
        private static ulong MixLength(ulong hash, int? length) => length.HasValue
            ? Mix(hash, (ulong)length.Value)
            : Mix(hash, ulong.MaxValue);

        private static ulong Mix(ulong hash, ulong value)
        {
            // The multiply wraps modulo 2^64 in the default unchecked context.
            hash = (hash ^ value) * FnvPrime;
            // Folding the high bits down lets the next Mix see bits that the multiply pushed
            // upward.
            return hash ^ (hash >> 31);
        }

        /// <summary>
        /// Рабочие буферы Build, свои у каждого потока.
        /// </summary>
        [ThreadStatic]
        private static int[]? _voxels, _cells, _counts, _distinct;

        /// <summary>
        /// По одному охватывающему кубоиду на каждый встреченный материал.
        /// </summary>
        public static List<uint> Hulls(IReadOnlyList<uint> cuboids, int materialCount)
        {
            ArgumentNullException.ThrowIfNull(cuboids);

            var min = new int[materialCount, 3];
            var max = new int[materialCount, 3];
            var seen = new bool[materialCount];
            for (var material = 0; material < materialCount; material++)
            {
                // These start values only matter for materials never seen; the first cuboid of a
                // material overwrites them.
                min[material, 0] = min[material, 1] = min[material, 2] = 16;
                max[material, 0] = max[material, 1] = max[material, 2] = 0;
            }

            for (var index = 0; index < cuboids.Count; index++)
            {
                var cuboid = cuboids[index];
                // The unsigned shift puts the top byte, the material, in 0..255, so it is never
                // negative.
                var material = (int)(cuboid >>> 24);
                if (material >= materialCount)
                {
                    throw new ArgumentException("Invalid microblock cuboid.", nameof(cuboids));
                }

                var x1 = (int)(cuboid & 15U);
                var y1 = (int)((cuboid >>> 4) & 15U);
                var z1 = (int)((cuboid >>> 8) & 15U);
                // Adding 1 turns the stored inclusive end back into an exclusive end.
                var x2 = (int)((cuboid >>> 12) & 15U) + 1;
                var y2 = (int)((cuboid >>> 16) & 15U) + 1;
                var z2 = (int)((cuboid >>> 20) & 15U) + 1;
                if (!seen[material])
                {
                    seen[material] = true;
                    min[material, 0] = x1;
                    min[material, 1] = y1;
                    min[material, 2] = z1;
                    max[material, 0] = x2;
                    max[material, 1] = y2;
                    max[material, 2] = z2;
                }
                else
                {
                    if (x1 < min[material, 0])
                    {
                        min[material, 0] = x1;
                    }

                    if (y1 < min[material, 1])
                    {
                        min[material, 1] = y1;
                    }

                    if (z1 < min[material, 2])
                    {
                        min[material, 2] = z1;
                    }

                    if (x2 > max[material, 0])
                    {
                        max[material, 0] = x2;
                    }

                    if (y2 > max[material, 1])
                    {
                        max[material, 1] = y2;
                    }

                    if (z2 > max[material, 2])
                    {
                        max[material, 2] = z2;
                    }
                }
            }

            // The result is ordered by material index, not by input order, and empty input gives
            // an empty list.
            var result = new List<uint>();
            for (var material = 0; material < materialCount; material++)
            {
                if (seen[material])
                {
                    // For example, material 1 cuboids (0,0,0)-(2,2,2) and (4,4,4)-(6,6,6) give the
                    // single hull (0,0,0)-(6,6,6).
                    result.Add(Pack(
                        min[material, 0], min[material, 1], min[material, 2],
                        max[material, 0], max[material, 1], max[material, 2], material));
                }
            }

            return result;
        }

        public static List<uint> Build(IReadOnlyList<uint> cuboids, int materialCount, int size)
        {
            ArgumentNullException.ThrowIfNull(cuboids);
            if (size == 1)
            {
                // This path returns before the materialCount check below.
                return Hulls(cuboids, materialCount);
            }

            if (size != 2 && size != 4 && size != 8)
            {
                throw new ArgumentOutOfRangeException(nameof(size));
            }

            if (materialCount < 1 || materialCount > 256)
            {
                throw new ArgumentOutOfRangeException(nameof(materialCount));
            }

            // Вокселы 16³ хранят материал + 1 (0 — пусто).
            var voxel = _voxels ?? (_voxels = new int[16 * 16 * 16]);
            var cells = _cells ?? (_cells = new int[8 * 8 * 8]);
            // 257 entries cover slots 1..256 for materials 0..255.
            var counts = _counts ?? (_counts = new int[257]);
            var distinct = _distinct ?? (_distinct = new int[257]);
            // Only the voxels need clearing each call: cells is fully overwritten, and counts are
            // reset to zero cell by cell.
            Array.Clear(voxel);
            for (var index = 0; index < cuboids.Count; index++)
            {
                uint c = cuboids[index];
                var x1 = (int)(c & 15U);
                var y1 = (int)((c >>> 4) & 15U);
                var z1 = (int)((c >>> 8) & 15U);
                var x2 = (int)((c >>> 12) & 15U) + 1;
                var y2 = (int)((c >>> 16) & 15U) + 1;
                var z2 = (int)((c >>> 20) & 15U) + 1;
                int material = (int)(c >>> 24);
                // The end check catches words not made by Pack whose stored end is below the
                // start.
                if (x1 >= x2 || y1 >= y2 || z1 >= z2 || material >= materialCount)
                {
                    throw new ArgumentException("Invalid microblock cuboid.", nameof(cuboids));
                }

                var slot = material + 1;
                for (var x = x1; x < x2; x++)
                {
                    for (var y = y1; y < y2; y++)
                    {
                        var row = (x << 8) | (y << 4);
                        for (var z = z1; z < z2; z++)
                        {
                            // Where cuboids overlap, the later one wins.
                            voxel[row | z] = slot;
                        }
                    }
                }
            }

            // This is the number of voxels along each cell edge: 8, 4 or 2 for sizes 2, 4 and 8.
            var cellEdge = 16 / size;
            for (var cx = 0; cx < size; cx++)
            {
                for (var cy = 0; cy < size; cy++)
                {
                    for (var cz = 0; cz < size; cz++)
                    {
                        // Клетка получает самый частый материал; при равенстве — меньший.
                        var distinctCount = 0;
                        for (var x = cx * cellEdge; x < (cx + 1) * cellEdge; x++)
                        {
                            for (var y = cy * cellEdge; y < (cy + 1) * cellEdge; y++)
                            {
                                var row = (x << 8) | (y << 4);
                                for (var z = cz * cellEdge; z < (cz + 1) * cellEdge; z++)
                                {
                                    var material = voxel[row | z];
                                    if (material != 0)
                                    {
                                        if (counts[material] == 0)
                                        {
                                            distinct[distinctCount++] = material;
                                        }

                                        counts[material]++;
                                    }
                                }
                            }
                        }

                        // Sorting makes the outcome independent of scan order: the strict > keeps
                        // the smallest slot among equal counts, so slot 2 with 4 voxels beats slot
                        // 5 with 4 voxels.
                        SortAscending(distinct, distinctCount);
                        // If a cell has no voxels, best stays 0 and the cell is empty.
                        int best = 0;
                        var bestCount = 0;
                        for (var i = 0; i < distinctCount; i++)
                        {
                            int material = distinct[i];
                            if (counts[material] > bestCount)
                            {
                                best = material;
                                bestCount = counts[material];
                            }

                            counts[material] = 0; // очистка без Array.Clear
                        }

                        // Cells use the index (cx*size+cy)*size+cz, not the bit layout of the
                        // voxel grid.
                        cells[(cx * size + cy) * size + cz] = best;
                    }
                }
            }

            var result = new List<uint>();
            for (var cx = 0; cx < size; cx++)
            {
                for (var cy = 0; cy < size; cy++)
                {
                    for (var cz = 0; cz < size; cz++)
                    {
                        int material = cells[(cx * size + cy) * size + cz];
                        // Tests whether every cell in [a,d)×[b,e)×[c,f) holds the current
                        // material.
                        bool Matches(int a, int b, int c, int d, int e, int f)
                        {
                            for (var i = a; i < d; i++)
                            {
                                for (var j = b; j < e; j++)
                                {
                                    for (var l = c; l < f; l++)
                                    {
                                        if (cells[(i * size + j) * size + l] != material)
                                        {
                                            return false;
                                        }
                                    }
                                }
                            }

                            return true;
                        }

                        // Empty cells and cells already taken by an earlier box are both 0 and are
                        // skipped.
                        if (material == 0)
                        {
                            continue;
                        }

                        // Жадное расширение прямоугольника: сначала по X, затем по Y, затем по Z.
                        var x2 = cx + 1;
                        var y2 = cy + 1;
                        var z2 = cz + 1;
                        while (x2 < size && cells[(x2 * size + cy) * size + cz] == material)
                        {
                            x2++;
                        }

                        // Y grows one slab at a time across the X width already chosen, and Z then
                        // grows across the whole rectangle.
                        while (y2 < size && Matches(cx, y2, cz, x2, y2 + 1, z2))
                        {
                            y2++;
                        }

                        while (z2 < size && Matches(cx, cy, z2, x2, y2, z2 + 1))
                        {
                            z2++;
                        }

                        // Cell bounds times cellEdge give voxel bounds, and slot - 1 restores the
                        // material; for example, with size 4, cells (0,0,0)-(2,4,1) become
                        // Pack(0,0,0,8,16,4,m).
                        result.Add(Pack(cx * cellEdge, cy * cellEdge, cz * cellEdge, x2 * cellEdge, y2 * cellEdge, z2 * cellEdge, material - 1));
                        for (var x = cx; x < x2; x++)
                        {
                            for (var y = cy; y < y2; y++)
                            {
                                for (var z = cz; z < z2; z++)
                                {
                                    // Zeroing the cells a box covers keeps boxes from overlapping
                                    // and stops later cells from starting them again.
                                    cells[(x * size + y) * size + z] = 0;
                                }
                            }
                        }
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Сортировка вставками первых count элементов по возрастанию.
        /// </summary>
        private static void SortAscending(int[] values, int count)
        {
            // Insertion sort over the first count entries only; the entries are distinct, so their
            // order is fully defined.
            for (var i = 1; i < count; i++)
            {
                var value = values[i];
                var j = i - 1;
                while (j >= 0 && values[j] > value)
                {
                    values[j + 1] = values[j];
                    j--;
                }

                values[j + 1] = value;
            }
        }
    }
}
