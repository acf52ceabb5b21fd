namespace CyriDex.Rendering;

/// <summary>Broadphase identity of a mesh's parts-space origin.</summary>
public readonly record struct PositionKey(int X, int Y, int Z, int Dimension);
