/*
 * Caches a chiseled block's baked mesh together with the hash, rotation and block id it was built
 * from, so a caller can use MatchesDesign to tell when the mesh is stale. ComputeSphere turns the
 * mesh's vertex extents into a world-space bounding sphere for culling. The extension method
 * builds the PositionKey used to identify a block.
 */
using System;
using System.Collections.Generic;
using OpenTK.Mathematics;
using Vintagestory.API.Client;
using Vintagestory.API.MathTools;

namespace CyriDex.Rendering;

/// <summary>
/// Per-block baked geometry for a chiseled block, used for culling.
/// </summary>
public sealed class ChiselBlockGeometry
{
    public readonly PositionKey Position;
    public readonly int Grid;
    public readonly int Level;
    public readonly ulong Design;
    public readonly bool ColorMapped;
    public readonly ColorMapData? ColorMap;
    public readonly MeshData Mesh;
    public readonly short Rotation;
    public readonly int BlockId;

    public ChiselBlockGeometry(PositionKey position, int grid, ulong design, bool colorMapped, ColorMapData? colorMap, MeshData mesh, short rotation, int blockId, int level = -1)
    {
        Position = position;
        Grid = grid;
        Level = level;
        Design = design;
        ColorMapped = colorMapped;
        ColorMap = colorMap;
        Mesh = mesh;
        Rotation = rotation;
        BlockId = blockId;
    }

    /// <summary>True if the block state still matches the cached geometry.</summary>
    public bool MatchesDesign(IReadOnlyList<uint> cuboids, int[] ids, uint[] original, short rotation, int blockId)
    {
        // The hash is computed with this instance's stored Grid, not a grid supplied by the
        // caller.
        ulong design = Quantizer.Hash(cuboids, ids, original, Grid);
        return design == Design && rotation == Rotation && blockId == BlockId;
    }

    /// <summary>Bounding sphere (center + radius) of this mesh in world space.
    ///  offX/Y/Z is the block's world origin.</summary>
    public void ComputeSphere(float offX, float offY, float offZ,
        out float cx, out float cy, out float cz, out float radius)
    {
        float minX = float.MaxValue, minY = float.MaxValue, minZ = float.MaxValue;
        float maxX = float.MinValue, maxY = float.MinValue, maxZ = float.MinValue;
        var xyz = Mesh.xyz;
        // Only the first VerticesCount vertices are read, and any entries in xyz beyond them are
        // ignored.
        int count = Mesh.VerticesCount * 3;
        for (int i = 0; i < count; i += 3)
        {
            float vx = xyz[i], vy = xyz[i + 1], vz = xyz[i + 2];
            if (vx < minX) minX = vx; if (vx > maxX) maxX = vx;
            if (vy < minY) minY = vy; if (vy > maxY) maxY = vy;
            if (vz < minZ) minZ = vz; if (vz > maxZ) maxZ = vz;
        }
        // This check is true only when the loop read no vertex, because the minimums and maximums
        // then keep their starting values.
        if (minX > maxX)
        {
            // No vertices — unit sphere around block center as fallback.
            cx = offX + 0.5f; cy = offY + 0.5f; cz = offZ + 0.5f; radius = 0.9f;
            return;
        }
        cx = offX + (minX + maxX) * 0.5f;
        cy = offY + (minY + maxY) * 0.5f;
        cz = offZ + (minZ + maxZ) * 0.5f;
        // With extents 0..1 on each axis and origin (10,0,5), the center is (10.5,0.5,5.5) and the
        // radius is sqrt(0.75), about 0.866, which reaches the box corners.
        float hx = (maxX - minX) * 0.5f, hy = (maxY - minY) * 0.5f, hz = (maxZ - minZ) * 0.5f;
        radius = MathF.Sqrt(hx * hx + hy * hy + hz * hz);
    }
}

public static class PositionKeyExtensions
{
    /// <summary>
    /// The dimension is part of the key, so the same X, Y and Z in different dimensions give
    /// different keys.
    /// </summary>
    public static PositionKey Key(this BlockPos pos) => new PositionKey(pos.X, pos.Y, pos.Z, pos.dimension);
}
