/*
 * Client-side system that intercepts the game's tessellation of chiseled microblocks, builds full,
 * medium and far meshes for supported blocks, bakes lighting into them and queues them to its own
 * builder and renderer. Unsupported or empty cases fall back to vanilla meshing. The static
 * Harmony prefix reaches the live system through a published instance and reads one config
 * snapshot per call. ApplyConfig swaps that snapshot, bumps a revision and clears caches. The game
 * tick captures the camera and prints throttled debug summaries. GetStats exposes counters
 * gathered along the tessellation path.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using HarmonyLib;
using CyriDex.Rendering;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

namespace CyriDex;

/// <summary>
/// Works as a single live instance published through _instance, because the Harmony prefix is
/// static and has no other way to reach the builder, renderer, caches and counters.
/// </summary>
public sealed class CyriDexClientSystem
{
    private const string HarmonyId = "cyridex";

    private const string ConfigFile = "cyridex.json";
    /// <summary>
    /// Bits stored per block id in _blockFlags. FlagResolved marks an entry as computed, so a
    /// resolved block with no other bit reads as 1, not as an unfilled 0.
    /// </summary>
    private const byte FlagResolved = 1, FlagOpaque = 2, FlagColorMap = 4;
    private static CyriDexClientSystem? _instance;
    private ICoreClientAPI? _api;
    private Harmony? _harmony;
    private long _tickId;
    /// <summary>
    /// Latest camera snapshot, replaced on every tick and cleared on dispose.
    /// </summary>
    private volatile Camera? _camera;
    private volatile bool _disposed;
    /// <summary>
    /// _loggedFailure goes from 0 to 1 on the first prefix exception, so the warning is logged
    /// once. _rescanRequests counts pending requests, and Tick resets it whenever the config
    /// revision changes.
    /// </summary>
    private int _loggedFailure, _rescanRequests;
    /// <summary>
    /// Incremented by every ApplyConfig. Tick compares it with _lastConfigRevision to notice that a
    /// change has happened.
    /// </summary>
    private long _configRevision;

    /// <summary>
    /// Maps each unsupported reason string to a hit count. It is filled only while DebugLog is on
    /// and is printed in the periodic summary.
    /// </summary>
    private readonly ConcurrentDictionary<string, long> _unsupportedReasons = new();
    private ChiselBucketBuilder? _builder;
    private ChiselRenderer? _renderer;
    /// <summary>
    /// Lazily filled cache of FlagResolved, FlagOpaque and FlagColorMap bits, indexed by block id.
    /// BlockFlags rebuilds it whenever the world's block count differs from its length.
    /// </summary>
    private byte[]? _blockFlags;
    private readonly LodMeshCache _meshCache = new();
    /// <summary>
    /// Per behavior type, either an empty string meaning the type contributes no mesh, or the
    /// "mesh-behavior:" reason used to reject the block. Shared across instances because the answer
    /// depends only on the type.
    /// </summary>
    private static readonly ConcurrentDictionary<Type, string> MeshBehaviors = new();
    private LodConfig _config = new();
    private long _lastConfigRevision, _lastSummaryMs;
    private int _lastScanBlocks, _lastScanChunks;
    private long _lastScanMs;
    /// <summary>
    /// Counters written by Prefix and LodMesh and read by GetStats and Summarize.
    /// </summary>
    private long _prefixCalls, _near, _medium, _far, _submitted, _unsupported, _emptyFallback, _sizeFallback, _exceptions, _cacheHits, _cacheMisses, _blockedHits;
    private volatile string _lastDecision = "No tessellation yet";
    /// <summary>
    /// Six histogram slots indexed by ReductionBucket, from a far/full index ratio under 25% up to
    /// 100% or more.
    /// </summary>
    private readonly long[] _reductionBuckets = new long[6];
    /// <summary>
    /// Count how often a medium or far mesh was not smaller than the full mesh and was replaced by
    /// it. GetStats reports their sum.
    /// </summary>
    private long _mediumUnreduced, _farUnreduced;
    private long _trackedCount;
    /// <summary>
    /// Set once by EnsureAttached. Nothing resets it, so the patch and event handler stay in place
    /// until Dispose.
    /// </summary>
    private bool _attached;

    /// <summary>The live configuration (volatile read — value snapshot).</summary>
    public LodConfig Config => Volatile.Read(ref _config);


    public static CyriDexClientSystem? Instance => Volatile.Read(ref _instance);

    public string ConfigPath => Path.Combine(GamePaths.ModConfig, ConfigFile);

    /// <summary>
    /// Loads the config, falling back to defaults when none exists, validates it and writes it
    /// back. Defaults and validated values therefore land on disk. It then publishes the instance,
    /// creates the builder and renderer and starts the tick. Attaching happens only if the config
    /// enables the dedicated renderer.
    /// </summary>
    public void StartClientSide(ICoreClientAPI api)
    {
        _api = api;
        var c = api.LoadModConfig<LodConfig>(ConfigFile) ?? new LodConfig();
        c.Validate();
        Volatile.Write(ref _config, c);
        api.StoreModConfig(c, ConfigFile);
        Volatile.Write(ref _instance, this);
        _builder = new(c);
        // The renderer gets a delegate instead of the config object, so it always reads the
        // snapshot ApplyConfig installed most recently.
        _renderer = new(api, _builder, () => Volatile.Read(ref _config));
        // The tick interval is fixed here. ApplyConfig re-registers the listener when
        // TickIntervalMs changes.
        _tickId = api.Event.RegisterGameTickListener(Tick, c.TickIntervalMs);
        // AutoDeepSec > 0: entering the world starts a deep probe for that many seconds, and its
        // start line goes to the log.
        api.Event.LevelFinalize += () => { int sec = Config.AutoDeepSec; if (sec > 0 && !DeepProbe.Running) api.Logger.Notification("[cyridex deep] {0}", DeepProbe.Begin(api, sec, null)); };
        if (c.Enabled && c.UseDedicatedRenderer) EnsureAttached();
    }

    /// <summary>
    /// Starts the builder worker, registers the renderer, patches OnTesselation and subscribes to
    /// block changes, all at most once. Later calls return at once, and a null API makes it a
    /// no-op.
    /// </summary>
    private void EnsureAttached()
    {
        var api = _api;
        if (_attached || api is null) return;
        // Set before the steps below so that repeated calls from ApplyConfig never patch or
        // subscribe twice.
        _attached = true;
        _builder!.StartWorker();
        _renderer!.Register();
        _harmony ??= new Harmony(HarmonyId);
        // The prefix runs before every microblock tessellation. Because this comes after
        // StartWorker and Register, anything Prefix enqueues has a running consumer.
        _harmony.Patch(
            AccessTools.Method(typeof(BlockEntityMicroBlock), nameof(BlockEntityMicroBlock.OnTesselation)),
            prefix: new HarmonyMethod(typeof(CyriDexClientSystem), nameof(Prefix)));
        api.Event.BlockChanged += OnBlockChanged;
        api.Logger.Notification("[CyriDex] chisel renderer attached");
    }

    private void OnBlockChanged(BlockPos pos, Block oldBlock)
    {
        // Only positions the builder has captured are of interest.
        if (_disposed || _api?.World is null) return;
        // The same packed key that Prefix uses to enqueue parts, so the builder's capture lookup
        // matches.
        var key = pos.Key();
        if (!_builder!.IsCaptured(key)) return;
        // A microblock still present at pos is refreshed by its own tessellation;
        // once it is gone, its captured geometry is invalidated.
        if (_api.World.BlockAccessor.GetBlockEntity(pos) is BlockEntityMicroBlock) return;
        _builder.InvalidateBlock(key);
    }
    /// <summary>
    /// Installs a validated copy of the candidate, with null meaning defaults, and reacts only to
    /// fields that differ from the previous snapshot. A grid or cache-size change empties the mesh
    /// cache. A new tick interval re-registers the tick. A grid or ForceLod change requests a
    /// rescan. Turning the dedicated renderer off drops its parts, and turning it back on
    /// re-enables them. Persisting is optional.
    /// </summary>
    public void ApplyConfig(LodConfig candidate, bool persist)
    {
        if (_api is not { } api) return;
        var previous = Volatile.Read(ref _config);
        // Cloning keeps the caller's object from sharing state with the live snapshot, which other
        // threads read without locks.
        var next = (candidate ?? new LodConfig()).Clone();
        next.Validate();
        Volatile.Write(ref _config, next);
        // Tick sees this bump and clears any pending rescan requests.
        Interlocked.Increment(ref _configRevision);
        bool gridChanged = next.MediumGrid != previous.MediumGrid || next.FarGrid != previous.FarGrid;
        if (gridChanged || next.MeshCacheSize != previous.MeshCacheSize) _meshCache.Clear();
        if (next.TickIntervalMs != previous.TickIntervalMs)
        {
            api.Event.UnregisterGameTickListener(_tickId);
            _tickId = api.Event.RegisterGameTickListener(Tick, next.TickIntervalMs);
        }

        if (gridChanged || next.ForceLod != previous.ForceLod) RequestFullRescan();
        // Dedicated mode counts only when both Enabled and UseDedicatedRenderer are set. The
        // renderer is touched only on a real transition between the two states.
        bool wasDedicated = previous.Enabled && previous.UseDedicatedRenderer;
        bool isDedicated = next.Enabled && next.UseDedicatedRenderer;
        if (_renderer is not null && wasDedicated && !isDedicated)
            _renderer.DropAllAndMarkDirty();
        else if (_renderer is not null && !wasDedicated && isDedicated)
            _renderer.ReenableAll();
        // Enabling dedicated mode after startup attaches lazily. Disabling it leaves the patch in
        // place, and Prefix then returns true from its config check.
        if (next.Enabled && next.UseDedicatedRenderer) EnsureAttached();
        if (persist) api.StoreModConfig(next, ConfigFile);
    }

    /// <summary>
    /// Only counts the request. Tick discards the count after any config change.
    /// </summary>
    public void RequestFullRescan() => Interlocked.Increment(ref _rescanRequests);

    /// <summary>
    /// Builds an immutable snapshot from this system's counters and ChiselRenderStats. The
    /// SizeFallback slot carries the sum of the medium and far unreduced counts, and MaxTracked
    /// comes from the current config.
    /// </summary>
    public LodStats GetStats()
    {
        var config = Volatile.Read(ref _config);
        return new(
            (int)Volatile.Read(ref _trackedCount), config.MaxTracked,
            Volatile.Read(ref _prefixCalls), Volatile.Read(ref _near), Volatile.Read(ref _medium), Volatile.Read(ref _far), Volatile.Read(ref _submitted), Volatile.Read(ref _unsupported), Volatile.Read(ref _blockedHits), Volatile.Read(ref _emptyFallback), Volatile.Read(ref _mediumUnreduced) + Volatile.Read(ref _farUnreduced), Volatile.Read(ref _exceptions), Volatile.Read(ref _cacheHits), Volatile.Read(ref _cacheMisses), _lastScanBlocks, _lastScanChunks, _lastScanMs,
            // Aggregated GPU-side counters from ChiselRenderer — read without
            // snapshotting because volatile/long-Interlocked reads are atomic
            // enough for a stats display, and the renderer is the live source.
            Interlocked.Read(ref ChiselRenderStats.UploadedMeshes), Interlocked.Read(ref ChiselRenderStats.VisibleDraws), Interlocked.Read(ref ChiselRenderStats.UploadMsTotal), Interlocked.Read(ref ChiselRenderStats.MergeMsTotal), Interlocked.Read(ref ChiselRenderStats.UploadVerticesMax), Interlocked.Read(ref ChiselRenderStats.FrameUploadMsMax), Volatile.Read(ref ChiselRenderStats.DrawnParts), Volatile.Read(ref ChiselRenderStats.DrawnVertices), Volatile.Read(ref ChiselRenderStats.GpuParts), Volatile.Read(ref ChiselRenderStats.QueuedParts), Volatile.Read(ref ChiselRenderStats.GpuPartsByLevel[0]), Volatile.Read(ref ChiselRenderStats.GpuPartsByLevel[1]), Volatile.Read(ref ChiselRenderStats.GpuPartsByLevel[2]), Volatile.Read(ref ChiselRenderStats.DrawnPartsByLevel[0]), Volatile.Read(ref ChiselRenderStats.DrawnPartsByLevel[1]), Volatile.Read(ref ChiselRenderStats.DrawnPartsByLevel[2]));
    }

    /// <summary>
    /// Value copy of a block position, so Camera.Distance does not depend on the mutable BlockPos.
    /// </summary>
    private readonly record struct Position(int X, int Y, int Z, int Dimension)
    {
        public static Position Of(BlockPos pos) => new(pos.X, pos.Y, pos.Z, pos.dimension);
    }

    /// <summary>
    /// Measures from the block centre. For example, a block at (10,64,10) and a camera at
    /// (10.5,64.5,13.5) differ only in z, by 10.5-13.5=-3, giving a distance of 3. A different
    /// dimension yields NaN, which fails every comparison against a distance limit.
    /// </summary>
    private sealed record Camera(double X, double Y, double Z, int Dimension)
    {
        // Euclidean distance from the camera to the block centre; NaN across dimensions.
        public double Distance(Position p) =>
            p.Dimension != Dimension ? double.NaN :
            Math.Sqrt((p.X + .5 - X) * (p.X + .5 - X) + (p.Y + .5 - Y) * (p.Y + .5 - Y) + (p.Z + .5 - Z) * (p.Z + .5 - Z));
    }

    // Returns false (skip original) when the block is handed to ChiselBucketBuilder.
    // Vanilla meshing remains only for unsupported blocks and empty-mesh fallback.
    private static bool Prefix(BlockEntityMicroBlock __instance, ITerrainMeshPool mesher, ref bool __result, short ___rotationY)
    {
        // ___rotationY is Harmony's injection of the private rotationY field, and __result is the
        // return value of the skipped original. Any early return true lets vanilla tessellation
        // run unchanged.
        var system = Volatile.Read(ref _instance);
        if (system is null || system._disposed) return true;
        var config = Volatile.Read(ref system._config);
        // A broken shader disables the interception globally, so blocks are never handed to a
        // renderer that cannot draw them.
        if (!config.Enabled || !config.UseDedicatedRenderer || ChiselRenderer.ShaderBroken) return true;
        try
        {
            var ids = __instance.BlockIds;
            var cuboids = __instance.VoxelCuboids;
            var original = __instance.OriginalVoxelCuboids;
            int header = __instance.Block?.Id ?? 0;
            // On rejection, the block's previously captured geometry is invalidated so the
            // dedicated renderer does not keep drawing it alongside the vanilla mesh.
            if (!system.Supported(__instance, ___rotationY, out string? reason))
            {
                system._unsupported++;
                system._builder!.InvalidateBlock(__instance.Pos.Key());
                if (config.DebugLog)
                {
                    system._unsupportedReasons.AddOrUpdate(reason!, 1, (_, count) => count + 1);
                    system.Note($"pos={__instance.Pos} vanilla=unsupported reason={reason} type={__instance.GetType().FullName} rotation={___rotationY}/{__instance.rotated} decorRot={__instance.DecorRotations}");
                }
                return true;
            }
            // One design hash per level. Grid 0 keys the unquantized full mesh, and the medium and
            // far keys use their configured grids, so identical designs share cached LOD meshes.
            ulong fullKey = Quantizer.Hash(cuboids, ids, original, 0), midKey = Quantizer.Hash(cuboids, ids, original, config.MediumGrid), farKey = Quantizer.Hash(cuboids, ids, original, config.FarGrid);
            // Counted only after the support check, so this is the number of supported blocks that
            // reached mesh building.
            system._prefixCalls++;
            var full = __instance.GenMesh();
            // The medium mesh is null when the medium level is disabled. The far mesh is always
            // built, so every submitted block has at least levels 0 and 2.
            var medium = config.UseMediumLevel ? system.LodMesh(config, cuboids, ids, original, midKey, config.MediumGrid) : null;
            var far = system.LodMesh(config, cuboids, ids, original, farKey, config.FarGrid);
            // An empty full mesh means there is nothing to draw at close range. Vanilla handles
            // the block, and any earlier capture is dropped.
            if (full is null || full.VerticesCount <= 0 || full.IndicesCount <= 0)
            {
                system._emptyFallback++;
                system._builder!.InvalidateBlock(__instance.Pos.Key());
                if (config.DebugLog) system.Note($"pos={__instance.Pos} vanilla=empty-full-mesh");
                return true;
            }
            // An empty medium (when enabled) or far mesh also falls back, so no level of a
            // submitted block is ever empty.
            if ((medium is not null && (medium.VerticesCount <= 0 || medium.IndicesCount <= 0)) ||
                far is not { VerticesCount: > 0, IndicesCount: > 0 })
            {
                system._emptyFallback++;
                system._builder!.InvalidateBlock(__instance.Pos.Key());
                if (config.DebugLog) system.Note($"pos={__instance.Pos} vanilla=empty-lod-mesh");
                return true;
            }

            // The ratio is recorded before any substitution. For example, 1000 full indices and
            // 300 far indices give a ratio of 0.3, which goes to bucket 1.
            Interlocked.Increment(ref system._reductionBuckets[ReductionBucket(full.IndicesCount, far.IndicesCount)]);
            // Without ForceLod, a level that is not smaller reuses the full mesh. For example,
            // with 1200 full and 1500 medium indices, medium becomes full and _mediumUnreduced
            // rises by 1.
            if (medium is not null && !config.ForceLod && medium.IndicesCount >= full.IndicesCount)
            {
                system._mediumUnreduced++;
                medium = full;
            }
            if (!config.ForceLod && far.IndicesCount >= full.IndicesCount)
            {
                system._farUnreduced++;
                far = full;
            }
            bool needsColorMap = system.NeedsColorMap(ids);
            // A single color map, sampled for the first material id at this position, is shared by
            // all three levels. It is left at default when no material needs one.
            var colorMap = needsColorMap ? system._api!.World.GetColorMapData(system._api.World.Blocks[ids[0]], __instance.Pos.X, __instance.Pos.Y, __instance.Pos.Z) : default;
            var key = __instance.Pos.Key();
            // Bake per-vertex light into each distinct mesh once.
            BakeLight(full, __instance.Pos, system._api);
            // Reference checks skip meshes already baked through an alias, since medium or far may
            // now be the full mesh itself.
            if (medium is not null && !ReferenceEquals(medium, full)) BakeLight(medium, __instance.Pos, system._api);
            if (far is not null && !ReferenceEquals(far, full) && !ReferenceEquals(far, medium)) BakeLight(far, __instance.Pos, system._api);
            // Levels 0, 1 and 2 share the position key, rotation and header block id. Only grid,
            // design hash and mesh differ.
            system._builder!.Enqueue(new(key, 0, fullKey, needsColorMap, colorMap, full, ___rotationY, header, 0));
            if (medium is not null)
            {
                system._builder!.Enqueue(new(key, config.MediumGrid, midKey, needsColorMap, colorMap, medium, ___rotationY, header, 1));
            }

            system._builder!.Enqueue(new(key, config.FarGrid, farKey, needsColorMap, colorMap, far, ___rotationY, header, 2));
            system._near++;
            if (medium is not null) system._medium++;
            system._far++;
            system._submitted++;
            if (config.DebugLog) system.Note($"pos={__instance.Pos} dedicated full={full.IndicesCount} med={(medium is not null ? medium.IndicesCount : -1)} far={far.IndicesCount}");
            // __result set to true reports the tessellation as handled. Returning false stops the
            // original from adding vanilla geometry.
            __result = true;
            return false;
        }
        catch (Exception ex)
        {
            system._exceptions++;
            // Every exception is counted, but only the first one is logged. Later failures fall
            // back silently.
            if (Interlocked.Exchange(ref system._loggedFailure, 1) == 0) system._api!.Logger.Warning("CyriDex: using vanilla mesh after LOD failure: {0}", ex);
            return true;
        }
    }

    /// <summary>
    /// Stores the most recent debug decision. Summarize prints it.
    /// </summary>
    private void Note(string decision) => _lastDecision = decision;

    /// <summary>
    /// Returns the cached flag bits for a block id, resolving them on first use from the render
    /// pass and the climate color map. An out-of-range id returns 0, so it counts as neither opaque
    /// nor color-mapped.
    /// </summary>
    private byte BlockFlags(int id)
    {
        var blocks = _api!.World.Blocks;
        var flags = _blockFlags;
        // A change in block count discards every cached entry, because ids may now map to
        // different blocks.
        if (flags is null || flags.Length != blocks.Count) flags = _blockFlags = new byte[blocks.Count];
        if (id < 0 || id >= flags.Length) return 0;
        byte value = flags[id];
        // A resolved entry is always non-zero thanks to FlagResolved, so a stored 0 reliably means
        // not yet computed.
        if ((value & FlagResolved) != 0) return value;
        var block = blocks[id];
        value = FlagResolved;
        if (block is not null)
        {
            if (block.RenderPass == EnumChunkRenderPass.Opaque) value |= FlagOpaque;
            if (block.ClimateColorMapResolved is not null) value |= FlagColorMap;
        }

        flags[id] = value;
        return value;
    }

    // True when any material uses a climate color map; flags are cached per block id.
    private bool NeedsColorMap(int[] ids)
    {
        // Ids of 0 or below are skipped. The first color-mapped material decides the result.
        foreach (int id in ids)
            if (id > 0 && (BlockFlags(id) & FlagColorMap) != 0) return true;

        return false;
    }

    // Buckets the far/full index ratio: <25%, <50%, <75%, <90%, <100%, >=100%.
    private static int ReductionBucket(int fullIndices, int farIndices)
    {
        // A non-positive full count is sent to the last bucket and never divided by.
        if (fullIndices <= 0) return 5;
        double ratio = (double)farIndices / fullIndices;
        if (ratio < 0.25) return 0;
        if (ratio < 0.5) return 1;
        if (ratio < 0.75) return 2;
        if (ratio < 0.9) return 3;
        if (ratio < 1.0) return 4;
        return 5;
    }

    /// <summary>
    /// Copies each bucket with an atomic read, so callers get a stable array they can keep. The
    /// copy does not track later increments.
    /// </summary>
    public long[] ReductionBuckets()
    {
        var snapshot = new long[_reductionBuckets.Length];
        for (int i = 0; i < _reductionBuckets.Length; i++)
            snapshot[i] = Interlocked.Read(ref _reductionBuckets[i]);
        return snapshot;
    }

    /// <summary>
    /// Returns the quantized mesh for one grid. It consults the cache when MeshCacheSize is above
    /// zero and otherwise builds from the quantized cuboids. On a hit, a clone is handed out
    /// instead of the cached instance, because Prefix later bakes light into the returned mesh's
    /// Rgba.
    /// </summary>
    private MeshData? LodMesh(LodConfig config, IReadOnlyList<uint> cuboids, int[] ids, uint[] original, ulong design, int grid)
    {
        bool cacheEnabled = config.MeshCacheSize > 0;
        // The cache lookup receives the full design inputs along with the hash, not the hash
        // alone.
        if (cacheEnabled && _meshCache.TryGet(design, cuboids, ids, original, grid, out var cached))
        {
            _cacheHits++;
            return cached.Clone();
        }
        // Hits and misses are counted only while the cache is enabled, so the ratio reflects real
        // cache use.
        if (cacheEnabled) _cacheMisses++;
        var rounded = Quantizer.Build(cuboids, ids.Length, grid);
        var mesh = BlockEntityMicroBlock.CreateMesh(_api!, rounded, ids, null, 0, original, null);
        // Only non-empty meshes are stored, and the stored inputs are copies, so later changes to
        // the entity's arrays do not alter cached entries. A mesh that builds empty is rebuilt on
        // every request.
        if (cacheEnabled && mesh is not null && mesh.VerticesCount > 0)
            _meshCache.Add(design, cuboids.ToArray(), (int[])ids.Clone(), (uint[])original.Clone(), grid, mesh.Clone(), config.MeshCacheSize);
        return mesh;
    }

    // Writes the light value of the block itself or of the neighbour a vertex's face
    // points at into the vertex's four RGBA bytes.
    private static void BakeLight(MeshData mesh, BlockPos pos, ICoreClientAPI? api)
    {
        // It does nothing without vertices, a block accessor, or an Rgba array of at least four
        // bytes per vertex.
        if (mesh is null || mesh.VerticesCount <= 0) return;
        var ba = api?.World?.BlockAccessor; if (ba is null) return;
        var rgba = mesh.Rgba; if (rgba is null || rgba.Length < mesh.VerticesCount * 4) return;
        // Samples seven light values once per call: the block itself and its six axis neighbours.
        int s = ba.GetLightRGBsAsInt(pos.X, pos.Y, pos.Z);
        int nxn = ba.GetLightRGBsAsInt(pos.X - 1, pos.Y, pos.Z), nxp = ba.GetLightRGBsAsInt(pos.X + 1, pos.Y, pos.Z);
        int nyn = ba.GetLightRGBsAsInt(pos.X, pos.Y - 1, pos.Z), nyp = ba.GetLightRGBsAsInt(pos.X, pos.Y + 1, pos.Z);
        int nzn = ba.GetLightRGBsAsInt(pos.X, pos.Y, pos.Z - 1), nzp = ba.GetLightRGBsAsInt(pos.X, pos.Y, pos.Z + 1);
        var faces = mesh.XyzFaces; int fc = mesh.XyzFacesCount;
        int viCount = mesh.VerticesCount;
        for (int vi = 0; vi < viCount; vi++)
        {
            // Each face entry covers four vertices.
            int fi = vi >> 2; byte f = faces is not null && fi < fc ? faces[fi] : (byte)0;
            int light;
            // Face codes 1 to 6 pick the neighbour at z-1, x+1, z+1, x-1, y+1 and y-1. Code 0, any
            // other value, or a vertex past XyzFacesCount uses the block's own light. With four
            // vertices per face entry, vertex 9 reads faces[2].
            switch (f) { case 1: light = nzn; break; case 2: light = nxp; break; case 3: light = nzp; break; case 4: light = nxn; break; case 5: light = nyp; break; case 6: light = nyn; break; default: light = s; break; }
            int at = vi * 4;
            // The value is stored little-endian. For example, 0x11223344 is written as bytes 0x44,
            // 0x33, 0x22, 0x11.
            rgba[at    ] = (byte)(light & 0xFF); rgba[at+1] = (byte)((light>>8)&0xFF);
            rgba[at + 2] = (byte)((light>>16)&0xFF); rgba[at+3] = (byte)((light>>24)&0xFF);
        }
    }

    /// <summary>
    /// Accepts only unrotated, undecorated blocks with valid, opaque materials, no snow, and no
    /// behavior that adds its own mesh. reason is reassigned before each group of checks, so a
    /// false return carries the label of the check that failed. It is null on success.
    /// </summary>
    private bool Supported(BlockEntityMicroBlock entity, short rotation, out string? reason)
    {
        reason = "rotation";
        if (rotation != 0 || entity.rotated != 0) return false;
        reason = "decor";
        if (entity.DecorRotations != 0) return false;
        // Any non-zero decor id rejects the block, even when DecorRotations is 0.
        if (entity.DecorIds is not null) foreach (int id in entity.DecorIds) if (id != 0) return false;
        reason = "invalid-data";
        if (entity.BlockIds is null || entity.BlockIds.Length == 0 || entity.VoxelCuboids is null || entity.OriginalVoxelCuboids.Length == 0) return false;
        foreach (int id in entity.BlockIds)
        {
            reason = "invalid-material";
            // Material ids must be between 1 and the block count minus 1. Checking the range first
            // keeps BlockFlags from returning the 0 it gives for out-of-range ids.
            if (id <= 0 || id >= _api!.World.Blocks.Count) return false;
            reason = "nonopaque";
            if ((BlockFlags(id) & FlagOpaque) == 0) return false;
        }
        reason = "snow";
        // Snow is checked on the entity's block and again on the block currently in the world at
        // that position.
        if (entity.Block is null || entity.Block.snowLevel != 0 || _api!.World.BlockAccessor.GetBlock(entity.Pos).snowLevel != 0f) return false;
        // Known behavior allow-list. Only actual snow data or modded mesh code force fallback.
        foreach (var behavior in entity.Behaviors)
        {
            // The exact-type comparison means a subclass of the snow-cover behavior does not match
            // here. It goes through the mesh-behavior test below instead.
            if (behavior.GetType() == typeof(BEBehaviorMicroblockSnowCover))
            {
                var snow = (BEBehaviorMicroblockSnowCover)behavior;
                if (snow.SnowLevel != 0 || snow.SnowMesh?.IndicesCount > 0) return false;
                // Snow on a microblock above with VolumeRel under 0.0625 also forces the vanilla
                // path.
                if (_api!.World.BlockAccessor.GetBlockEntity(Above(entity.Pos)) is BlockEntityMicroBlock above &&
                    above.Block.snowLevel > 0f && above.VolumeRel < .0625f) return false;
                continue;
            }
            // A support beam behavior with no beams is skipped. One with beams goes on to the
            // mesh-behavior test.
            if (behavior is BEBehaviorSupportBeam support && (support.Beams is null || support.Beams.Length == 0)) continue;
            // A type is flagged if it implements IMicroblockBehavior or if its OnTesselation
            // overload is not declared on BlockEntityBehavior. Because null differs from that
            // type, a failed method lookup also flags it. The result is cached per type.
            string mesh = MeshBehaviors.GetOrAdd(behavior.GetType(), type =>
                typeof(IMicroblockBehavior).IsAssignableFrom(type) ||
                type.GetMethod(nameof(BlockEntityBehavior.OnTesselation), new[] { typeof(ITerrainMeshPool), typeof(ITesselatorAPI) })?.DeclaringType != typeof(BlockEntityBehavior)
                    ? "mesh-behavior:" + type.FullName : string.Empty);
            if (mesh.Length > 0) { reason = mesh; return false; }
        }
        reason = null;
        return true;
    }

    /// <summary>
    /// One scratch position per thread, so concurrent callers on different threads never overwrite
    /// each other's value.
    /// </summary>
    [ThreadStatic] private static BlockPos? _abovePos;

    /// <summary>
    /// Avoids allocating a position per call. The returned object is overwritten by the next call
    /// on the same thread and must not be kept.
    /// </summary>
    private static BlockPos Above(BlockPos pos) { var p = _abovePos ?? (_abovePos = new BlockPos(0)); p.X = pos.X; p.Y = pos.Y + 1; p.Z = pos.Z; p.dimension = pos.dimension; return p; }

    /// <summary>
    /// Runs on the game tick. It pushes the DebugLog setting into the renderer stats, snapshots the
    /// camera, clears pending rescan requests when the config revision has moved, and prints
    /// summaries while dedicated mode is on. It does nothing after dispose or before the world
    /// exists.
    /// </summary>
    private void Tick(float dt)
    {
        var api = _api;
        if (_disposed || api?.World is null) return;
        var config = Volatile.Read(ref _config);
        ChiselRenderStats.DebugLog = config.DebugLog;
        var player = api.World.Player?.Entity; var cam = player?.CameraPos;
        // The camera position comes from the player entity and the dimension from its Pos. Without
        // a player, the snapshot is null.
        var camera = cam is null ? null : new Camera(cam.X, cam.Y, cam.Z, player!.Pos.Dimension);
        _camera = camera;
        long revision = Interlocked.Read(ref _configRevision);
        if (revision != _lastConfigRevision)
        {
            _lastConfigRevision = revision;
            Interlocked.Exchange(ref _rescanRequests, 0); // config change subsumes pending request
        }
        if (config.Enabled && config.UseDedicatedRenderer) Summarize(config, camera);
    }

    /// <summary>
    /// Throttled by DebugIntervalMs measured with TickCount64, and printed only while DebugLog is
    /// on. It reads the counters outside any lock, so the numbers in one line may come from
    /// slightly different moments.
    /// </summary>
    private void Summarize(LodConfig config, Camera? camera)
    {
        if (!config.DebugLog) return;
        long now = Environment.TickCount64;
        // For example, with a 5000 ms interval and the last print at 10000, nothing is printed
        // again before 15000.
        if (now - _lastSummaryMs < config.DebugIntervalMs) return;
        _lastSummaryMs = now;
        _api!.Logger.Notification("[CyriDex] Prefix={0} nearVanilla={1} medium={2} far={3} submitted={4} unsupported={5} blockedHits={6} emptyFallback={7} sizeFallback={8} exceptions={9} tracked={10} camera={11} near={12} medium={13} force={14} cacheHits={15} cacheMisses={16} scan={17}blocks/{18}chunks/{19}ms; {20}; unsupportedReasons={21}", Volatile.Read(ref _prefixCalls), Volatile.Read(ref _near), Volatile.Read(ref _medium), Volatile.Read(ref _far), Volatile.Read(ref _submitted), Volatile.Read(ref _unsupported), Volatile.Read(ref _blockedHits), Volatile.Read(ref _emptyFallback), Volatile.Read(ref _mediumUnreduced) + Volatile.Read(ref _farUnreduced), Volatile.Read(ref _exceptions), Volatile.Read(ref _trackedCount), camera, config.NearDistance, config.MediumDistance, config.ForceLod, Volatile.Read(ref _cacheHits), Volatile.Read(ref _cacheMisses), _lastScanBlocks, _lastScanChunks, _lastScanMs, _lastDecision, string.Join(", ", _unsupportedReasons));
        if (config.DebugLog)
        {
            _api.Logger.Notification("[CyriDex] Render: gpu={0} ({1}/{2}/{3}) drawn={4} ({5}/{6}/{7}) levelSkip={8} frustumSkip={9} regions={10} sel={11}/{12}/{13} queued={14} occlusionSkip={15}",
                ChiselRenderStats.GpuParts, ChiselRenderStats.GpuPartsByLevel[0], ChiselRenderStats.GpuPartsByLevel[1], ChiselRenderStats.GpuPartsByLevel[2], ChiselRenderStats.DrawnParts, ChiselRenderStats.DrawnPartsByLevel[0], ChiselRenderStats.DrawnPartsByLevel[1], ChiselRenderStats.DrawnPartsByLevel[2], ChiselRenderStats.LevelSkip, ChiselRenderStats.FrustumSkip, ChiselRenderStats.RegionCount, ChiselRenderStats.Selected0, ChiselRenderStats.Selected1, ChiselRenderStats.Selected2, ChiselRenderStats.QueuedParts, ChiselRenderStats.OcclusionSkip);
            _api.Logger.Notification("[CyriDex] Clip: w={0:F2} ndc={1:F2},{2:F2},{3:F2} camrel={4:F1}",
                ChiselRenderStats.ClipW, ChiselRenderStats.ClipNdcX, ChiselRenderStats.ClipNdcY, ChiselRenderStats.ClipNdcZ, ChiselRenderStats.ClipCameraRelative);
            _api.Logger.Notification("[CyriDex] Texture: firstGlId={0} atlasTextures={1} subPixel={2:F3},{3:F3}",
                ChiselRenderStats.FirstTextureId, _api.BlockTextureAtlas?.AtlasTextures?.Count ?? -1, _api.BlockTextureAtlas?.SubPixelPaddingX ?? 0f, _api.BlockTextureAtlas?.SubPixelPaddingY ?? 0f);
            _api.Logger.Notification("[CyriDex] Light: rgba={0},{1},{2},{3} uv={4:F3},{5:F3}",
                ChiselRenderStats.FirstRgba & 0xFF, (ChiselRenderStats.FirstRgba >> 8) & 0xFF,
                (ChiselRenderStats.FirstRgba >> 16) & 0xFF, (ChiselRenderStats.FirstRgba >> 24) & 0xFF,
                ChiselRenderStats.FirstUvU, ChiselRenderStats.FirstUvV);
            _api.Logger.Notification("[CyriDex] Layout: bits={0} (1 normals, 2 uv, 4 rgba, 8 flags, 16 cint, 32 cfloat)", ChiselRenderStats.LayoutBits);
            _api.Logger.Notification("[CyriDex] Indices: uploaded={0} emptyMeshes={1} leakWitness={2} deleted={3} gpuParts={4}",
                ChiselRenderStats.UploadedIndices, ChiselRenderStats.EmptyIndexMeshes, ChiselRenderStats.LeakWitness, ChiselRenderStats.DeletedMeshes, ChiselRenderStats.GpuParts);
            _api.Logger.Notification("[CyriDex] FirstPart: center={0},{1},{2} verts={3} indices={4} cam={5},{6},{7}",
                ChiselRenderStats.FirstSphereX, ChiselRenderStats.FirstSphereY, ChiselRenderStats.FirstSphereZ,
                ChiselRenderStats.FirstDrawnVertices, ChiselRenderStats.FirstDrawnIndices,
                camera?.X ?? 0, camera?.Y ?? 0, camera?.Z ?? 0);
        }
    }

    /// <summary>
    /// Marks the system as disposed first, so Prefix, Tick and OnBlockChanged return early during
    /// teardown. It then detaches events and patches and releases the renderer, builder and cache.
    /// </summary>
    public void Dispose()
    {
        _disposed = true;
        var api = _api;
        if (api is not null)
        {
            api.Event.UnregisterGameTickListener(_tickId);
            // The handler is removed only when EnsureAttached subscribed it.
            if (_attached) api.Event.BlockChanged -= OnBlockChanged;
        }

        _harmony?.UnpatchAll(HarmonyId);
        // Clears the published instance only if it still points to this object, so a newer system
        // is never unpublished.
        Interlocked.CompareExchange(ref _instance, null, this);
        _renderer?.Dispose();
        _builder?.Dispose(); _trackedCount = 0;
        _meshCache.Clear();
        _camera = null;
    }

    /// <summary>
    /// Positional snapshot returned by GetStats. Its argument order must match the parameter order
    /// exactly, since every value is passed by position.
    /// </summary>
    public readonly record struct LodStats(int Tracked, int MaxTracked, long PrefixCalls, long Near, long Medium, long Far, long Submitted, long Unsupported, long BlockedHits, long EmptyFallback, long SizeFallback, long Exceptions, long CacheHits, long CacheMisses, int LastScanBlocks, int LastScanChunks, long LastScanMs, long UploadedMeshes, long VisibleDraws, long UploadMsTotal, long MergeMsTotal, long UploadVerticesMax, long FrameUploadMsMax, long DrawnParts, long DrawnVertices, long GpuParts, long QueuedParts, long GpuParts0, long GpuParts1, long GpuParts2, long DrawnParts0, long DrawnParts1, long DrawnParts2);
}
