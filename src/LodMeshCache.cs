/*
 * A least-recently-used cache of meshes under a 64-bit key. A hit also needs the stored grid,
 * cuboid and block-id arrays to equal the caller's, so a reused key with changed contents misses.
 * Every operation takes the same lock. The linked list runs from most to least recently used, so
 * eviction trims from its tail.
 */
using System;
using System.Collections.Generic;
using Vintagestory.API.Client;

namespace CyriDex;

internal sealed class LodMeshCache
{
    private sealed class Node
    {
        public ulong Key;
        public uint[]? Cuboids;
        public int[]? BlockIds;
        public uint[]? OriginalCuboids;
        public int Grid;
        public MeshData? Mesh;
        public LinkedListNode<Node>? Link;
    }

    private readonly Dictionary<ulong, Node> _map = new Dictionary<ulong, Node>();
    private readonly LinkedList<Node> _lru = new LinkedList<Node>();
    private readonly object _gate = new object();

    public bool TryGet(
        ulong key,
        IReadOnlyList<uint>? cuboids,
        int[]? blockIds,
        uint[]? originalCuboids,
        int grid,
        out MeshData? mesh)
    {
        lock (_gate)
        {
            mesh = null;
            if (!_map.TryGetValue(key, out Node? node)) return false;
            // A key whose stored inputs differ counts as a miss but stays cached until an Add for
            // that key replaces it.
            if (node.Grid != grid || !Same(node.Cuboids, cuboids) || !Same(node.BlockIds, blockIds) || !Same(node.OriginalCuboids, originalCuboids)) return false;
            // Moving the node to the front marks it as the most recently used.
            _lru.Remove(node.Link!);
            node.Link = _lru.AddFirst(node);
            mesh = node.Mesh;
            return true;
        }
    }

    public void Add(ulong key, uint[]? cuboids, int[]? blockIds, uint[]? originalCuboids, int grid, MeshData mesh, int capacity)
    {
        if (mesh == null || capacity <= 0) return;
        lock (_gate)
        {
            // An existing entry for the key is unlinked first, so the map and the list keep one
            // node per key.
            if (_map.TryGetValue(key, out Node? old)) { _lru.Remove(old.Link!); _map.Remove(key); }
            // The arrays are kept by reference, so later changes to them by the caller change what
            // lookups compare against.
            var node = new Node { Key = key, Cuboids = cuboids, BlockIds = blockIds, OriginalCuboids = originalCuboids, Grid = grid, Mesh = mesh };
            node.Link = _lru.AddFirst(node);
            _map.Add(key, node);
            // Evicts from the least recently used end until the count fits. For example, with
            // capacity 2, adding A, B and then C drops A.
            while (_map.Count > capacity)
            {
                LinkedListNode<Node>? last = _lru.Last;
                if (last == null) return;
                _lru.RemoveLast();
                _map.Remove(last.Value.Key);
            }
        }
    }

    public void Clear()
    {
        lock (_gate)
        {
            _map.Clear();
            _lru.Clear();
        }
    }

    private static bool Same(uint[]? left, IReadOnlyList<uint>? right)
    {
        // Unlike the int[] overload, two nulls are not equal here, so a null cuboid list on either
        // side always misses.
        if (left == null || right == null || left.Length != right.Count)
            return false;
        for (int i = 0; i < left.Length; i++) if (left[i] != right[i]) return false;
        return true;
    }

    private static bool Same(int[]? left, int[]? right)
    {
        // The same reference, including both being null, counts as equal.
        if (ReferenceEquals(left, right)) return true;
        if (left == null || right == null || left.Length != right.Length) return false;
        for (int i = 0; i < left.Length; i++) if (left[i] != right[i]) return false;
        return true;
    }
}
