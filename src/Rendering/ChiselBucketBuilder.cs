/*
 * Keeps the latest carved-block geometry for each block position, grouped by chunk region and
 * detail level, and a background thread merges each changed group into vertex-capped meshes sorted
 * by texture page. Callers push geometry through Enqueue, or ask for re-merges through
 * RequestMerge and InvalidateBlock. DrainAndBuild files queued input into the retained buckets,
 * allows each bucket at most one merge per interval, skips buckets whose content hash is
 * unchanged, and queues finished results. The render side polls TryTakeBuilt to collect them, and
 * Dispose stops the worker before clearing shared state.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using Vintagestory.API.Client;
using Vintagestory.API.Config;

namespace CyriDex.Rendering;

/// <summary>
/// Owns the retained source state and worker-built part lists for capped chisel buckets.
/// Main-thread code only enqueues edits and uploads completed builds.
/// </summary>
public sealed class ChiselBucketBuilder
{
    /// <summary>
    /// Levels run from 0 to LevelCount - 1; RequestMerge and both invalidation loops use this
    /// range.
    /// </summary>
    public const int LevelCount = 3;

    /// <summary>
    /// Grid size per level: level 0 holds 0, and levels 1 and 2 take the configured medium and far
    /// grids; GridToLevel matches incoming grids against these.
    /// </summary>
    public readonly int[] Grids;

    /// <summary>
    /// Geometry handed in by Enqueue, waiting for the next drain to file it into a bucket.
    /// </summary>
    private readonly ConcurrentQueue<ChiselBlockGeometry> _pending = new();
    /// <summary>
    /// Finished results, including empty ones that tell the consumer to drop a bucket; read through
    /// TryTakeBuilt.
    /// </summary>
    private readonly ConcurrentQueue<Built> _built = new();
    private readonly AutoResetEvent _wake = new(false);
    /// <summary>
    /// Buckets asked for a forced re-merge; each drain moves them into both _dirty and _forced.
    /// </summary>
    private readonly ConcurrentQueue<(ChunkRegionKey Region, int Level)> _requests = new();
    /// <summary>
    /// _dirty, _due, _lastMergeMs and _forced are plain collections, touched only inside
    /// DrainAndBuild and by the count check in the worker loop.
    /// </summary>
    private readonly HashSet<(ChunkRegionKey Region, int Level)> _dirty = new();
    private readonly List<(ChunkRegionKey Region, int Level)> _due = new();
    /// <summary>
    /// Time of each bucket's last merge, in Environment.TickCount64 milliseconds, used for the 500
    /// ms throttle.
    /// </summary>
    private readonly Dictionary<(ChunkRegionKey Region, int Level), long> _lastMergeMs = new();
    /// <summary>
    /// Buckets requested and not merged yet; these merge even when their hash matches. A mark
    /// stays while its bucket waits out the 500 ms throttle.
    /// </summary>
    private readonly HashSet<(ChunkRegionKey Region, int Level)> _forced = new();
    /// <summary>
    /// Content hash of the snapshot last merged per bucket; a match lets a non-forced drain skip
    /// the merge.
    /// </summary>
    private readonly ConcurrentDictionary<(ChunkRegionKey Region, int Level), ulong> _builtHash = new();
    /// <summary>
    /// Bucket contents, one entry per block position; each list is locked while read or changed,
    /// because several threads reach it.
    /// </summary>
    private readonly ConcurrentDictionary<(ChunkRegionKey Region, int Level), List<ChiselBlockGeometry>> _retained = new();
    /// <summary>
    /// Positions with retained or queued geometry; the byte value is unused, so the dictionary acts
    /// as a concurrent set.
    /// </summary>
    private readonly ConcurrentDictionary<PositionKey, byte> _captured = new();
    private volatile bool _disposed;
    private Thread? _worker;
    private const int MergeMinIntervalMs = 500;
    /// <summary>
    /// 16384 vertices per merged part; a slice goes to a new part when adding it would pass this.
    /// </summary>
    public const int PartVertexBudget = 1 << 14;
    /// <summary>
    /// Flag bit cleared by ClearLod0Fade on every vertex appended during a merge.
    /// </summary>
    private const int Lod0BitMask = 1 << 12;
    private const ulong FnvOffset = 14695981039346656037UL;
    private const ulong FnvPrime = 1099511628167UL;
    /// <summary>
    /// Orders leaves by their first texture id, so leaves on the same page sit next to each other
    /// and the merge flushes less often.
    /// </summary>
    private static readonly Comparison<ChiselBlockGeometry> PageComparison =
        (a, b) => PageOf(a).CompareTo(PageOf(b));

    public ChiselBucketBuilder(LodConfig config)
    {
        Grids = new[] { 0, config.MediumGrid, config.FarGrid };
    }

    public void StartWorker()
    {
        // A second call does nothing while a worker is set, so one instance never starts two
        // threads at once.
        if (_worker != null) return;
        // A background thread, so it does not keep the process alive, running at below-normal
        // priority.
        _worker = new Thread(WorkerLoop)
        {
            Name = "cyridex-chisel-merge",
            IsBackground = true,
            Priority = ThreadPriority.BelowNormal
        };
        _worker.Start();
    }

    private void WorkerLoop()
    {
        while (!_disposed)
        {
            // The 100ms timeout also picks up throttled regions that are still dirty.
            _wake.WaitOne(100);
            if (_disposed) break;
            // The _dirty count check lets throttled buckets retry on the timeout even when no new
            // input has arrived.
            if (_pending.IsEmpty && _requests.IsEmpty && _dirty.Count == 0) continue;
            try { DrainAndBuild(); }
            catch (Exception ex)
            {
                // One failed drain must not kill the worker.
                Interlocked.Increment(ref ChiselRenderStats.WorkerFailures);
                Console.WriteLine("[CyriDex] chisel merge worker failed, continuing: " + ex);
            }
        }
    }

    public void Enqueue(ChiselBlockGeometry geo)
    {
        if (_disposed) return;
        // Marked as captured before the worker files it, so IsCaptured reports true right away.
        _captured[geo.Position] = 0;
        _pending.Enqueue(geo);
        _wake.Set();
    }

    /// <summary>Merges pending geometry per region/level. Returns regions rebuilt.</summary>
    public int DrainAndBuild()
    {
        // Works in three phases: requests and queued geometry go into the buckets and are marked
        // dirty; dirty buckets past the throttle interval are picked; then each picked bucket is
        // snapshotted, hashed and merged, with one Built queued per merge attempt.
        int rebuilt = 0;
        int drained = 0;
        long startTicks = Environment.TickCount64;
        while (_requests.TryDequeue(out var request))
        {
            _dirty.Add(request);
            _forced.Add(request);
        }
        while (_pending.TryDequeue(out var geo))
        {
            drained++;
            var region = ChunkRegionKey.Of(geo.Position);
            // Geometry with a negative Level falls back to its grid; a grid that matches none of
            // the three levels gives -1, and that geometry is dropped.
            int level = geo.Level >= 0 ? geo.Level : GridToLevel(geo.Grid);
            if (level < 0) continue;
            var key = (region, level);
            var list = _retained.GetOrAdd(key, _ => new List<ChiselBlockGeometry>());
            lock (list)
            {
                // A bucket that InvalidateBlock emptied and dropped after GetOrAdd took it is put
                // back, so this geometry is not filed into a list nothing holds.
                _retained.TryAdd(key, list);
                // Replaces any earlier geometry for the same position, so a bucket never holds two
                // entries for one block.
                list.RemoveAll(g => g.Position == geo.Position);
                list.Add(geo);
            }
            _captured[geo.Position] = 0;
            _dirty.Add(key);
        }
        if (drained > 0 && ChiselRenderStats.DebugLog)
        {
            Console.WriteLine($"[CyriDex] DrainAndBuild: dequeued={drained} dirty={_dirty.Count} retained={_retained.Count}");
        }
        if (_dirty.Count == 0) return 0;
        // One timestamp covers the whole pass. For example, a bucket merged at 1000 and dirtied
        // again at 1300 stays in _dirty until a drain that starts at 1500 or later.
        _due.Clear();
        foreach (var key in _dirty)
        {
            // A bucket that has never been merged is always due.
            if (!_lastMergeMs.TryGetValue(key, out long last) || startTicks - last >= MergeMinIntervalMs)
            {
                _due.Add(key);
            }
        }
        foreach (var key in _due)
        {
            // Removed from _dirty and _forced and stamped whether the merge then succeeds, is
            // skipped or throws; a throw marks it dirty again.
            _dirty.Remove(key);
            bool forced = _forced.Remove(key);
            _lastMergeMs[key] = startTicks;
            // A bucket removed by InvalidateRegion or InvalidateBlock after being marked has
            // nothing left to merge.
            if (!_retained.TryGetValue(key, out var list)) continue;
            var origin = RegionOrigin(key.Region);
            BuiltPart[]? parts = null;
            int textureId = 0;
            int count = 0;
            try
            {
                List<ChiselBlockGeometry> snapshot;
                lock (list)
                {
                    // The copy is merged outside the lock, so other threads can change the bucket
                    // while the merge runs; Merge also sorts this copy in place.
                    snapshot = new List<ChiselBlockGeometry>(list);
                }
                count = snapshot.Count;
                ulong hash = ContentHash(snapshot);
                // Skips only when the bucket is not forced and its last merged hash equals this
                // one; a skipped bucket queues no Built.
                if (!forced && _builtHash.TryGetValue(key, out ulong prior) && prior == hash)
                {
                    Interlocked.Increment(ref ChiselRenderStats.MergeSkipped);
                    continue;
                }
                parts = Merge(key.Region, snapshot, out textureId);
                // The hash is recorded only after Merge returns.
                _builtHash[key] = hash;
            }
            catch (Exception ex)
            {
                // Forget the recorded hash and mark the bucket dirty again, so a drain past the
                // throttle retries it.
                _builtHash.TryRemove(key, out ulong _);
                _dirty.Add(key);
                Interlocked.Increment(ref ChiselRenderStats.WorkerFailures);
                Console.WriteLine($"[CyriDex] chisel merge failed for region {key.Region} level {key.Level}: " + ex);
            }
            // Reached after both a successful and a failed merge; on failure Parts is null and
            // textureId is 0, while count still holds the snapshot size. A bucket dropped while it
            // merged has queued its empty result already, so this one would be stale, and so
            // would its hash.
            lock (list)
            {
                if (!_retained.TryGetValue(key, out var held) || held != list) { _builtHash.TryRemove(key, out _); continue; }
                _built.Enqueue(new Built(key.Region, key.Level, parts, count, textureId, origin.X, origin.Y, origin.Z));
            }
            rebuilt++;
        }
        _due.Clear();
        Interlocked.Add(ref ChiselRenderStats.MergeMsTotal, Environment.TickCount64 - startTicks);
        return rebuilt;
    }

    /// <summary>Requests a forced re-merge of the retained geometry of a region/level.
    /// Returns false when there is no retained geometry to merge.</summary>
    public bool RequestMerge(ChunkRegionKey region, int level)
    {
        // Also returns false after Dispose, or for a level outside 0..2.
        if (_disposed || level < 0 || level >= LevelCount) return false;
        if (!_retained.ContainsKey((region, level))) return false;
        _requests.Enqueue((region, level));
        _wake.Set();
        return true;
    }

    public void InvalidateRegion(ChunkRegionKey region)
    {
        // Drops the bucket, hash and captured marks for every level; unlike InvalidateBlock, no
        // Built is queued.
        for (int level = 0; level < LevelCount; level++)
        {
            _builtHash.TryRemove((region, level), out _);
            if (_retained.TryRemove((region, level), out var list))
            {
                lock (list)
                {
                    foreach (var g in list) _captured.TryRemove(g.Position, out _);
                    // Cleared inside the lock as well, because another thread may already hold
                    // this list, taken from the dictionary earlier.
                    list.Clear();
                }
            }
        }
    }

    /// <summary>Forgets every recorded build hash so each retained bucket re-merges on its next drain.</summary>
    public void ForgetPublished()
    {
        // Retained geometry stays; clearing the hashes removes only the unchanged-content skip,
        // and a bucket merges once a drain finds it dirty.
        _builtHash.Clear();
    }

    public bool IsCaptured(PositionKey position) => _captured.ContainsKey(position);

    public IEnumerable<ChunkRegionKey> RetainedRegions()
    {
        var seen = new HashSet<ChunkRegionKey>();
        // Buckets are keyed by region and level, so without the seen set a region with several
        // levels would be returned more than once.
        foreach (var key in _retained.Keys)
        {
            if (seen.Add(key.Region)) yield return key.Region;
        }
    }

    public void InvalidateBlock(PositionKey position)
    {
        // A position that was never captured returns at once, so changes to other blocks cost a
        // single lookup.
        if (!_captured.TryRemove(position, out _)) return;
        var region = ChunkRegionKey.Of(position);
        for (int level = 0; level < LevelCount; level++)
        {
            var key = (region, level);
            if (!_retained.TryGetValue(key, out var list)) continue;
            bool removed;
            bool now_empty;
            lock (list)
            {
                removed = list.RemoveAll(g => g.Position == position) > 0;
                now_empty = list.Count == 0;
                // An emptied bucket is dropped and an empty Built is queued straight away, without
                // the worker, so the consumer removes that mesh. Both happen under the list's lock,
                // so a merge the worker finishes afterwards sees the bucket gone.
                if (removed && now_empty)
                {
                    _retained.TryRemove(key, out _);
                    _builtHash.TryRemove(key, out _);
                    _built.Enqueue(new Built(region, level, null, 0, 0, 0f, 0f, 0f));
                }
            }
            if (!removed || now_empty) continue;
            // Otherwise the remaining blocks are re-merged as a forced request.
            _requests.Enqueue(key);
            _wake.Set();
        }
    }

    private int GridToLevel(int grid)
    {
        // Grids[0] is 0, so grid 0 maps to level 0; if a configured grid equals an earlier one,
        // the earlier level wins.
        if (grid == Grids[0]) return 0;
        if (grid == Grids[1]) return 1;
        if (grid == Grids[2]) return 2;
        return -1;
    }

    /// <summary>Worker thread only. Sorts to page order, appends transformed leaf copies, caps at the budget.</summary>
    internal static BuiltPart[]? MergeForTest(ChunkRegionKey region, List<ChiselBlockGeometry> list, out int textureId)
        => Merge(region, list, out textureId);

    private static BuiltPart[]? Merge(ChunkRegionKey region, List<ChiselBlockGeometry> list, out int textureId)
    {
        // Walks the leaves in page order and splits each multi-page mesh into per-page slices.
        // Each slice is appended, shifted to region-relative coordinates, and a new part starts
        // when the budget would be passed or the page changes. Each part gets a sphere enclosing
        // its leaves' spheres.
        textureId = 0;
        list.Sort(PageComparison);
        var origin = RegionOrigin(region);
        var parts = new List<BuiltPart>();
        var current = NewMergeTarget();
        int partTexture = -1;
        float minX = float.MaxValue, minY = float.MaxValue, minZ = float.MaxValue;
        float maxX = float.MinValue, maxY = float.MinValue, maxZ = float.MinValue;

        foreach (var geo in list)
        {
            var mesh = geo.Mesh;
            if (mesh == null || mesh.VerticesCount <= 0) continue;
            foreach (var (src, blockTexture) in SlicesByPage(mesh))
            {
                // Example: a part holding 15000 vertices and a 2000-vertex slice make 17000 >
                // 16384, so the part is flushed first; a slice larger than the budget on its own
                // still goes into an empty part.
                if (current.VerticesCount > 0 && current.VerticesCount + src.VerticesCount > PartVertexBudget)
                {
                    Flush();
                }
                // A sorted merge should flush at page transitions; this remains defense against an unflagged page switch.
                if (current.VerticesCount > 0 && partTexture >= 0 && blockTexture != partTexture) Flush();
                // Example: a block at x 70 in region x 2 has origin 64, so dx is 6.
                float dx = geo.Position.X - origin.X;
                float dy = geo.Position.Y - origin.Y;
                float dz = geo.Position.Z - origin.Z;
                // Records where the appended flags start, so only the new vertices are changed.
                int firstFlag = current.FlagsCount;
                current.AddMeshData(src, dx, dy, dz);
                ClearLod0Fade(current, firstFlag);
                if (geo.ColorMapped) ApplyColorMap(current, src, geo.ColorMap);
                partTexture = blockTexture;

                // Grows the box to cover each leaf's sphere; Flush resets the box.
                geo.ComputeSphere(dx, dy, dz, out float sx, out float sy, out float sz, out float sr);
                if (sx - sr < minX) minX = sx - sr;
                if (sx + sr > maxX) maxX = sx + sr;
                if (sy - sr < minY) minY = sy - sr;
                if (sy + sr > maxY) maxY = sy + sr;
                if (sz - sr < minZ) minZ = sz - sr;
                if (sz + sr > maxZ) maxZ = sz + sr;
            }
        }

        // Set before the final Flush resets partTexture; it reports the page of the last slice
        // merged, or 0 when nothing was merged.
        textureId = partTexture < 0 ? 0 : partTexture;
        Flush();
        // null when every leaf had no vertices.
        return parts.Count == 0 ? null : parts.ToArray();

        void Flush()
        {
            // An empty target has nothing to emit, so a flush at a boundary with no pending
            // vertices adds no part.
            if (current.VerticesCount <= 0 || current.IndicesCount <= 0) return;
            // The center is the middle of the box around the leaf spheres, and the radius is half
            // its diagonal. Example: a box from (0,0,0) to (2,2,2) gives center (1,1,1) and radius
            // sqrt(3), about 1.73.
            float cx = (minX + maxX) * 0.5f;
            float cy = (minY + maxY) * 0.5f;
            float cz = (minZ + maxZ) * 0.5f;
            float ex = (maxX - minX) * 0.5f;
            float ey = (maxY - minY) * 0.5f;
            float ez = (maxZ - minZ) * 0.5f;
            parts.Add(new BuiltPart(current, cx, cy, cz, MathF.Sqrt(ex * ex + ey * ey + ez * ez), partTexture < 0 ? 0 : partTexture));
            current = NewMergeTarget();
            partTexture = -1;
            minX = minY = minZ = float.MaxValue;
            maxX = maxY = maxZ = float.MinValue;
        }
    }

    private static IEnumerable<(MeshData Mesh, int TextureId)> SlicesByPage(MeshData mesh)
    {
        // A mesh with no index data, or with at most one texture id, passes through whole, paired
        // with its first id or 0.
        var indices = mesh.TextureIndices;
        var texIds = mesh.TextureIds;
        if (indices == null || texIds == null || texIds.Length <= 1)
        {
            yield return (mesh, texIds != null && texIds.Length > 0 ? texIds[0] : 0);
            yield break;
        }
        Interlocked.Increment(ref ChiselRenderStats.MultiPageSnapshots);
        var used = new List<int>(texIds.Length);
        // Collects the distinct texture ids the mesh actually references; a mesh that lists
        // several ids but uses only one still passes through whole.
        foreach (var index in indices)
        {
            int textureId = texIds[index];
            if (!used.Contains(textureId)) used.Add(textureId);
        }
        if (used.Count <= 1)
        {
            yield return (mesh, texIds[0]);
            yield break;
        }
        // Slice i is paired with texIds[i]; null or empty slices are skipped.
        var slices = mesh.SplitByTextureId();
        for (int slice = 0; slice < slices.Length; slice++)
        {
            if (slices[slice] != null && slices[slice].VerticesCount > 0)
            {
                yield return (slices[slice], texIds[slice]);
            }
        }
    }

    /// <summary>Clears the LOD0 fade bit on every flag from firstFlag onward.</summary>
    private static void ClearLod0Fade(MeshData mesh, int firstFlag)
    {
        var flags = mesh.Flags;
        if (flags == null) return;
        // Math.Max guards against a negative start; the loop runs to the end of the array, which
        // may go past the flags in use.
        for (int index = Math.Max(0, firstFlag); index < flags.Length; index++)
        {
            flags[index] &= ~Lod0BitMask;
        }
    }

    /// <summary>
    /// Has room for 16384 vertices and 24576 indices, which is 1.5 indices per vertex.
    /// </summary>
    private static MeshData NewMergeTarget()
        => new MeshData(PartVertexBudget, PartVertexBudget * 3 / 2, false, true, true, true)
            .WithColorMaps()
            .WithRenderpasses()
            .WithXyzFaces();

    /// <summary>
    /// Region coordinates times 32; for example, region (2, 0, -1) starts at block (64, 0, -32).
    /// </summary>
    private static (int X, int Y, int Z) RegionOrigin(ChunkRegionKey key)
        => (key.X * GlobalConstants.ChunkSize, key.Y * GlobalConstants.ChunkSize, key.Z * GlobalConstants.ChunkSize);

    /// <summary>A leaf's page is its first texture id.</summary>
    private static int PageOf(ChiselBlockGeometry geo)
    {
        // Leaves with no mesh or no texture ids sort as page 0.
        var ids = geo.Mesh?.TextureIds;
        return ids == null || ids.Length <= 0 ? 0 : ids[0];
    }

    /// <summary>Writes the leaf's climate and season map ids into the color map rows
    /// [count - XyzFacesCount, count) that were just appended from src.</summary>
    private static void ApplyColorMap(MeshData merged, MeshData src, ColorMapData map)
    {
        // Example: merged had 10 rows and src added 6, so total is 16 and rows 10 to 15 get the
        // ids; nothing is written if appendedStart is negative.
        int rows = src.XyzFacesCount;
        int total = merged.ColorMapIdsCount;
        int appendedStart = total - rows;
        for (int row = 0; row < rows && appendedStart + row < total && appendedStart >= 0; row++)
        {
            merged.ClimateColorMapIds[appendedStart + row] = (byte)map.ClimateMapIndex;
            merged.SeasonColorMapIds[appendedStart + row] = (byte)map.SeasonMapIndex;
        }
    }

    /// <summary>
    /// Does not block; returns false when no result is waiting.
    /// </summary>
    public bool TryTakeBuilt(out Built result) => _built.TryDequeue(out result);

    public void Dispose()
    {
        // The flag is set first, so the worker exits after the wake, and Enqueue and RequestMerge
        // ignore calls from now on.
        _disposed = true;
        _wake.Set();
        var worker = _worker;
        _worker = null;
        if (worker != null && worker.IsAlive)
        {
            // The wait bounds shutdown.
            worker.Join(2000);
        }
        _wake.Dispose();
        _retained.Clear();
        _captured.Clear();
        _builtHash.Clear();
    }

    private static ulong Mix(ulong hash, ulong value)
    {
        // Feeds the value in one byte at a time, lowest byte first, with an XOR and a multiply
        // each round.
        for (int i = 0; i < 8; i++)
        {
            hash ^= (byte)(value >> (i * 8));
            hash *= FnvPrime;
        }
        return hash;
    }

    // Bit-reinterprets the live array slice as bytes: no array copy, no float boxing, identical content hashed.
    private static ulong HashArray<T>(ulong hash, T[]? array, int count) where T : unmanaged
    {
        // A null or empty array still mixes in 0, so a missing array changes the hash; count is
        // capped at the array length.
        if (array == null || count <= 0) return Mix(hash, 0);
        if (count > array.Length) count = array.Length;
        hash = Mix(hash, (ulong)count);
        var bytes = System.Runtime.InteropServices.MemoryMarshal.AsBytes<T>(array.AsSpan(0, count));
        // Each whole 8-byte word goes in with one XOR and multiply, and leftover bytes follow one
        // at a time. Example: 3 ints make 12 bytes, which is one word plus 4 tail bytes.
        var words = System.Runtime.InteropServices.MemoryMarshal.Cast<byte, ulong>(bytes);
        for (int i = 0; i < words.Length; i++)
        {
            ulong word = words[i];
            hash ^= word;
            hash *= FnvPrime;
        }
        for (int i = bytes.Length - bytes.Length % 8; i < bytes.Length; i++)
        {
            hash ^= bytes[i];
            hash *= FnvPrime;
        }
        return hash;
    }

    private static ulong HashGeometry(ChiselBlockGeometry geo)
    {
        // Covers the identity fields as well as the mesh arrays, and hashes each array only over
        // its used length, so leftover data past the counts does not affect the result.
        ulong hash = FnvOffset;
        hash = Mix(hash, (ulong)geo.Position.X);
        hash = Mix(hash, (ulong)geo.Position.Y);
        hash = Mix(hash, (ulong)geo.Position.Z);
        hash = Mix(hash, (ulong)geo.Position.Dimension);
        hash = Mix(hash, (ulong)geo.Grid);
        hash = Mix(hash, (ulong)geo.Level);
        hash = Mix(hash, geo.Design);
        hash = Mix(hash, (ulong)geo.Rotation);
        hash = Mix(hash, (ulong)geo.BlockId);
        hash = Mix(hash, geo.ColorMapped ? 1UL : 0UL);
        hash = Mix(hash, (ulong?)geo.ColorMap?.Value ?? 0);
        var mesh = geo.Mesh;
        if (mesh == null) return Mix(hash, 0);
        int v = mesh.VerticesCount;
        hash = Mix(hash, (ulong)v);
        hash = Mix(hash, (ulong)mesh.IndicesCount);
        hash = HashArray(hash, mesh.xyz, v * 3);
        hash = HashArray(hash, mesh.Normals, v);
        hash = HashArray(hash, mesh.Uv, v * 2);
        hash = HashArray(hash, mesh.Rgba, v * 4);
        hash = HashArray(hash, mesh.Flags, v);
        hash = HashArray(hash, mesh.Indices, mesh.IndicesCount);
        hash = HashArray(hash, mesh.XyzFaces, mesh.XyzFacesCount);
        hash = HashArray(hash, mesh.TextureIds, mesh.TextureIds?.Length ?? 0);
        hash = HashArray(hash, mesh.RenderPassesAndExtraBits, mesh.XyzFacesCount);
        hash = HashArray(hash, mesh.ClimateColorMapIds, mesh.ColorMapIdsCount);
        hash = HashArray(hash, mesh.SeasonColorMapIds, mesh.ColorMapIdsCount);
        // Only whether CustomInts and CustomFloats exist is hashed, not their contents.
        hash = Mix(hash, (mesh.CustomInts != null ? 1UL : 0UL) | (mesh.CustomFloats != null ? 2UL : 0UL));
        return hash;
    }

    private static ulong ContentHash(List<ChiselBlockGeometry> snapshot)
    {
        // Summation makes the hash independent of insertion order.
        ulong sum = 0;
        for (int i = 0; i < snapshot.Count; i++) sum += HashGeometry(snapshot[i]);
        // The count is mixed in separately, then combined with the sum by XOR.
        return Mix(FnvOffset, (ulong)snapshot.Count) ^ sum;
    }

    /// <summary>
    /// A merged mesh, its bounding sphere in region-relative coordinates, and the page it uses.
    /// </summary>
    public readonly record struct BuiltPart(
        MeshData Mesh, float SphereX, float SphereY, float SphereZ, float SphereRadius, int TextureId);

    /// <summary>
    /// The result for one bucket; null Parts leaves nothing to draw for that region and level, and
    /// the origin is the region's corner in block coordinates.
    /// </summary>
    public readonly record struct Built(
        ChunkRegionKey Region, int Level, BuiltPart[]? Parts, int BlockCount,
        int TextureId, float OriginX, float OriginY, float OriginZ);
}
