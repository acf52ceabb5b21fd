/*
 * Draws the chiseled blocks that CyriDexClientSystem captured. Each frame it takes the builder's
 * finished merges and uploads their parts (within LHMeshQueue's budget while that is on), picks a
 * level per region from the camera distance, skips parts outside the frustum and regions the
 * game's own chunk culling hides, and draws the chosen level with its own shader, whose source
 * ships under assets/cyridex/shaders. DropAllAndMarkDirty hands the blocks back to the game's
 * meshing, and ReenableAll takes them again.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using Vintagestory.API.Client;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

namespace CyriDex.Rendering;

/// <summary>
/// Touched only on the main thread (render frames, config changes, dispose); only the static
/// ShaderBroken flag is also read from the tessellation thread.
/// </summary>
public sealed class ChiselRenderer : IRenderer
{
    /// <summary>
    /// Loaded from assets/cyridex/shaders/chiselblock.vsh and .fsh.
    /// </summary>
    private const string ShaderName = "chiselblock";
    private const int Levels = ChiselBucketBuilder.LevelCount;

    /// <summary>
    /// True while the shader does not load. The capture prefix reads it on the tessellation thread
    /// and then leaves blocks to vanilla meshing.
    /// </summary>
    public static volatile bool ShaderBroken;

    private readonly ICoreClientAPI _api;
    private readonly ChiselBucketBuilder _builder;
    private readonly Func<LodConfig> _config;
    private readonly LevelResidency _residency = new();
    private readonly Dictionary<ChunkRegionKey, Region> _regions = new();
    /// <summary>
    /// Builds taken from the builder and not yet applied; only a spent upload budget leaves any
    /// here at the end of a frame.
    /// </summary>
    private readonly Queue<ChiselBucketBuilder.Built> _waiting = new();
    private readonly List<(Region Region, GpuPart Part)> _draw = new();
    private readonly Vec3f _origin = new();
    private IShaderProgram? _prog;
    /// <summary>
    /// _dropped is set by DropAllAndMarkDirty and cleared by ReenableAll; while set, finished
    /// builds are taken and thrown away.
    /// </summary>
    private bool _registered, _dropped, _sampled;
    private int _queuedParts;
    /// <summary>
    /// Own upload and delete counts, so LeakWitness does not depend on who resets the shared stats.
    /// </summary>
    private long _uploads, _deletes;
    private double _uploadMs;

    public ChiselRenderer(ICoreClientAPI api, ChiselBucketBuilder builder, Func<LodConfig> config)
    {
        _api = api;
        _builder = builder;
        _config = config;
        ChiselRenderStats.Reset();
    }

    /// <summary>
    /// Opaque stage, just before LHOcclPerfSystem's queries at 0.38, so the parts are in the depth
    /// buffer they test against.
    /// </summary>
    public double RenderOrder => 0.37;
    public int RenderRange => 0;

    /// <summary>
    /// One uploaded part: its mesh, its sphere relative to the region's origin and its atlas page.
    /// </summary>
    private readonly record struct GpuPart(MeshRef Mesh, float SphereX, float SphereY, float SphereZ, float Radius, int TextureId, int Vertices, int Indices);

    private sealed class Region
    {
        public double OriginX, OriginY, OriginZ;
        /// <summary>Uploaded parts per level; null when that level is not on the GPU.</summary>
        public readonly List<GpuPart>?[] Parts = new List<GpuPart>?[Levels];
        /// <summary>Bit per level whose latest build had parts, uploaded or not.</summary>
        public int Known;
        /// <summary>The level chosen last frame, -1 before the first choice.</summary>
        public int Selected = -1;
        public bool Has(int level) => Parts[level] is { Count: > 0 };
    }

    /// <summary>
    /// Loads the shader, follows the game's shader reloads and joins the opaque stage, once.
    /// </summary>
    public void Register()
    {
        if (_registered) return;
        _registered = true;
        _api.Event.ReloadShader += LoadShader;
        LoadShader();
        _api.Event.RegisterRenderer(this, EnumRenderStage.Opaque, "cyridex-chisel");
    }

    /// <summary>
    /// Runs at Register and on every shader reload. A failure frees every part and re-dirties
    /// their chunks so the game draws those blocks; a later success takes them back.
    /// </summary>
    private bool LoadShader()
    {
        bool wasBroken = ShaderBroken;
        try
        {
            var prog = _api.Shader.NewShaderProgram();
            prog.AssetDomain = "cyridex";
            _api.Shader.RegisterFileShaderProgram(ShaderName, prog);
            _prog = prog.Compile() ? prog : null;
        }
        catch (Exception e)
        {
            _prog = null;
            _api.Logger.Warning("[CyriDex] chisel shader failed: {0}", e.Message);
        }
        ShaderBroken = _prog is null;
        if (ShaderBroken)
        {
            _api.Logger.Warning("[CyriDex] chisel shader {0} did not load; chiseled blocks stay with the game", ShaderName);
            if (!wasBroken) FreeAll(markDirty: true);
        }
        else if (wasBroken) Retake();
        return !ShaderBroken;
    }

    public void OnRenderFrame(float dt, EnumRenderStage stage)
    {
        var cfg = _config();
        bool active = !_dropped && !ShaderBroken && _prog is not null && cfg.Enabled && cfg.UseDedicatedRenderer;
        Upload(cfg, active);
        var player = _api.World.Player?.Entity;
        if (!active || player is null)
        {
            WriteFrameStats(0, 0, 0, 0, 0, 0, stackalloc long[Levels], stackalloc long[Levels]);
            return;
        }
        var cam = player.CameraPos;
        int dim = player.Pos.Dimension;
        var cull = cfg.ChiselFrustumCulling ? _api.Render.DefaultFrustumCuller : null;
        Span<long> selected = stackalloc long[Levels];
        Span<long> drawnBy = stackalloc long[Levels];
        long levelSkip = 0, frustumSkip = 0, occlusionSkip = 0, vertices = 0;
        _draw.Clear();
        foreach (var (key, r) in _regions)
        {
            // Distance to the region's centre; the previous choice feeds the policy's hysteresis.
            double dx = r.OriginX + 16 - cam.X, dy = r.OriginY + 16 - cam.Y, dz = r.OriginZ + 16 - cam.Z;
            double distance = Math.Sqrt(dx * dx + dz * dz + (cfg.LevelUsesHorizontalDistance ? 0 : dy * dy));
            int level = DistancePolicy.Select(distance, r.Selected, cfg);
            // Without the medium level the middle band keeps full detail until the far distance.
            if (level == 1 && !cfg.UseMediumLevel) level = 0;
            // A merge still in flight for the old choice would land at the wrong level.
            if (r.Selected >= 0 && level != r.Selected) _residency.Cancel(key);
            r.Selected = level;
            selected[level]++;
            var step = _residency.Step(key, level);
            if (step.RequestMerge)
            {
                // Parts already on the GPU need no merge; a level the builder does not hold
                // (for example medium, captured only while UseMediumLevel is on) is forgotten.
                if (r.Has(level)) _residency.OnParts(key, level);
                else if (!_builder.RequestMerge(key, level)) _residency.Cancel(key);
            }
            // Until the chosen level lands, the region keeps drawing whichever level it has.
            int show = r.Has(level) ? level : Array.FindIndex(r.Parts, p => p is { Count: > 0 });
            // One level on the GPU: the others go once the chosen one is there.
            if (cfg.SingleLevelGpu && show == level)
                for (int l = 0; l < Levels; l++) if (l != level) Free(r, l);
            for (int l = 0; l < Levels; l++) if (l != show) levelSkip += r.Parts[l]?.Count ?? 0;
            if (show < 0) continue;
            var parts = r.Parts[show]!;
            bool sameDimension = key.Dimension == dim;
            bool shown = cfg.ChiselOcclusion
                ? ChunkOcclusionPolicy.ShouldDraw(ChunkOcclusion.Read(_api, key), sameDimension)
                : sameDimension;
            if (!shown)
            {
                occlusionSkip += parts.Count;
                continue;
            }
            foreach (var part in parts)
            {
                if (cull is not null && !cull.SphereInFrustum(r.OriginX + part.SphereX, r.OriginY + part.SphereY, r.OriginZ + part.SphereZ, part.Radius))
                {
                    frustumSkip++;
                    continue;
                }
                _draw.Add((r, part));
                drawnBy[show]++;
                vertices += part.Vertices;
            }
        }
        Draw(cam);
        WriteFrameStats(_draw.Count, vertices, levelSkip, frustumSkip, occlusionSkip, _regions.Count, selected, drawnBy);
    }

    /// <summary>
    /// Takes every finished build and applies them in order. While LHMeshQueue.On, applying stops
    /// once BudgetMs has been spent in this frame and the rest wait for the next one. Inactive,
    /// builds are taken and dropped, since nothing may be drawn.
    /// </summary>
    private void Upload(LodConfig cfg, bool active)
    {
        while (_builder.TryTakeBuilt(out var built))
        {
            _waiting.Enqueue(built);
            _queuedParts += built.Parts?.Length ?? 0;
        }
        long start = Stopwatch.GetTimestamp();
        bool any = false;
        while (_waiting.Count > 0)
        {
            // Checked before each build, so a frame always applies at least one.
            if (active && any && LHMeshQueue.On && Stopwatch.GetElapsedTime(start).TotalMilliseconds >= LHMeshQueue.BudgetMs) break;
            var built = _waiting.Dequeue();
            _queuedParts -= built.Parts?.Length ?? 0;
            if (!active) continue;
            Apply(built, cfg);
            any = true;
        }
        ChiselRenderStats.QueuedParts = _queuedParts;
        if (!any) return;
        double ms = Stopwatch.GetElapsedTime(start).TotalMilliseconds;
        _uploadMs += ms;
        Interlocked.Exchange(ref ChiselRenderStats.UploadMsTotal, (long)_uploadMs);
        if ((long)ms > Interlocked.Read(ref ChiselRenderStats.FrameUploadMsMax)) Interlocked.Exchange(ref ChiselRenderStats.FrameUploadMsMax, (long)ms);
    }

    /// <summary>
    /// A build without parts drops that region's level; one with parts replaces it, unless only
    /// one level may sit on the GPU and the region has since chosen another.
    /// </summary>
    private void Apply(ChiselBucketBuilder.Built built, LodConfig cfg)
    {
        Interlocked.Increment(ref ChiselRenderStats.Builds);
        if (!_regions.TryGetValue(built.Region, out var r))
        {
            if (built.Parts is null) return;
            _regions[built.Region] = r = new Region();
        }
        Free(r, built.Level);
        if (built.Parts is null)
        {
            Interlocked.Increment(ref ChiselRenderStats.Invalidated);
            r.Known &= ~(1 << built.Level);
            if (built.Level == r.Selected) _residency.Forget(built.Region);
            if (r.Known == 0 && Array.TrueForAll(r.Parts, p => p is null))
            {
                _regions.Remove(built.Region);
                _residency.Forget(built.Region);
            }
            return;
        }
        r.Known |= 1 << built.Level;
        // Empty builds carry no origin, so it is taken from the ones with parts.
        r.OriginX = built.OriginX; r.OriginY = built.OriginY; r.OriginZ = built.OriginZ;
        if (cfg.SingleLevelGpu && r.Selected >= 0 && built.Level != r.Selected) return;
        var list = r.Parts[built.Level] = new List<GpuPart>(built.Parts.Length);
        foreach (var part in built.Parts)
        {
            var mesh = part.Mesh;
            if (mesh is null || mesh.IndicesCount <= 0)
            {
                Interlocked.Increment(ref ChiselRenderStats.EmptyIndexMeshes);
                continue;
            }
            if (!_sampled) Sample(mesh, part.TextureId);
            // One texture page per part, so a plain mesh with the page bound at draw time is enough.
            list.Add(new GpuPart(_api.Render.UploadMesh(mesh), part.SphereX, part.SphereY, part.SphereZ, part.SphereRadius, part.TextureId, mesh.VerticesCount, mesh.IndicesCount));
            _uploads++;
            Interlocked.Increment(ref ChiselRenderStats.UploadedMeshes);
            Interlocked.Add(ref ChiselRenderStats.UploadedIndices, mesh.IndicesCount);
            if (mesh.VerticesCount > Interlocked.Read(ref ChiselRenderStats.UploadVerticesMax)) Interlocked.Exchange(ref ChiselRenderStats.UploadVerticesMax, mesh.VerticesCount);
        }
        if (built.Level == r.Selected) _residency.OnParts(built.Region, built.Level);
    }

    /// <summary>
    /// Records the first uploaded mesh's page, first vertex colour and uv, and which vertex
    /// arrays it carries, for the debug summary.
    /// </summary>
    private void Sample(MeshData mesh, int textureId)
    {
        _sampled = true;
        ChiselRenderStats.FirstTextureId = textureId;
        if (mesh.Rgba is { Length: >= 4 } rgba) ChiselRenderStats.FirstRgba = BitConverter.ToUInt32(rgba, 0);
        if (mesh.Uv is { Length: >= 2 } uv) { ChiselRenderStats.FirstUvU = uv[0]; ChiselRenderStats.FirstUvV = uv[1]; }
        ChiselRenderStats.LayoutBits = (mesh.Normals != null ? 1 : 0) | (mesh.Uv != null ? 2 : 0) | (mesh.Rgba != null ? 4 : 0)
            | (mesh.Flags != null ? 8 : 0) | (mesh.CustomInts != null ? 16 : 0) | (mesh.CustomFloats != null ? 32 : 0);
    }

    /// <summary>
    /// Draws the parts picked this frame. Each part is placed at its region's origin relative to
    /// the camera, which keeps float precision far from the world's zero.
    /// </summary>
    private void Draw(Vec3d cam)
    {
        if (_draw.Count == 0 || _prog is not { } prog) return;
        var render = _api.Render;
        prog.Use();
        prog.UniformMatrix("projectionMatrix", render.CurrentProjectionMatrix);
        prog.UniformMatrix("modelViewMatrix", render.CameraMatrixOriginf);
        foreach (var (r, part) in _draw)
        {
            prog.Uniform("origin", _origin.Set((float)(r.OriginX - cam.X), (float)(r.OriginY - cam.Y), (float)(r.OriginZ - cam.Z)));
            prog.BindTexture2D("tex", part.TextureId, 0);
            render.RenderMesh(part.Mesh);
        }
        prog.Stop();
        Interlocked.Add(ref ChiselRenderStats.VisibleDraws, _draw.Count);
        // Where the first part's centre lands in clip space, to check the matrices and origin.
        var (first, p) = _draw[0];
        ChiselRenderStats.FirstSphereX = first.OriginX + p.SphereX;
        ChiselRenderStats.FirstSphereY = first.OriginY + p.SphereY;
        ChiselRenderStats.FirstSphereZ = first.OriginZ + p.SphereZ;
        ChiselRenderStats.FirstDrawnVertices = p.Vertices;
        ChiselRenderStats.FirstDrawnIndices = p.Indices;
        Span<float> v = stackalloc float[] { (float)(ChiselRenderStats.FirstSphereX - cam.X), (float)(ChiselRenderStats.FirstSphereY - cam.Y), (float)(ChiselRenderStats.FirstSphereZ - cam.Z), 1f };
        ChiselRenderStats.ClipCameraRelative = MathF.Sqrt(v[0] * v[0] + v[1] * v[1] + v[2] * v[2]);
        if (render.CameraMatrixOriginf is not { Length: 16 } view || render.CurrentProjectionMatrix is not { Length: 16 } proj) return;
        Span<float> eye = stackalloc float[4], clip = stackalloc float[4];
        Mul(view, v, eye);
        Mul(proj, eye, clip);
        ChiselRenderStats.ClipW = clip[3];
        float w = clip[3] == 0 ? 1 : clip[3];
        ChiselRenderStats.ClipNdcX = clip[0] / w;
        ChiselRenderStats.ClipNdcY = clip[1] / w;
        ChiselRenderStats.ClipNdcZ = clip[2] / w;
    }

    /// <summary>Column-major 4x4 matrix times a 4-vector, as GL stores them.</summary>
    private static void Mul(float[] m, ReadOnlySpan<float> v, Span<float> o)
    {
        for (int i = 0; i < 4; i++) o[i] = m[i] * v[0] + m[4 + i] * v[1] + m[8 + i] * v[2] + m[12 + i] * v[3];
    }

    /// <summary>
    /// Per-frame counters are overwritten each frame; GpuParts is counted from what is resident.
    /// </summary>
    private void WriteFrameStats(long drawn, long vertices, long levelSkip, long frustumSkip, long occlusionSkip, long regions, ReadOnlySpan<long> selected, ReadOnlySpan<long> drawnBy)
    {
        Span<long> gpuBy = stackalloc long[Levels];
        foreach (var r in _regions.Values)
            for (int l = 0; l < Levels; l++) gpuBy[l] += r.Parts[l]?.Count ?? 0;
        long gpu = gpuBy[0] + gpuBy[1] + gpuBy[2];
        for (int l = 0; l < Levels; l++)
        {
            ChiselRenderStats.GpuPartsByLevel[l] = gpuBy[l];
            ChiselRenderStats.DrawnPartsByLevel[l] = drawnBy[l];
        }
        ChiselRenderStats.GpuParts = gpu;
        ChiselRenderStats.DrawnParts = drawn;
        ChiselRenderStats.DrawnVertices = vertices;
        ChiselRenderStats.LevelSkip = levelSkip;
        ChiselRenderStats.FrustumSkip = frustumSkip;
        ChiselRenderStats.OcclusionSkip = occlusionSkip;
        ChiselRenderStats.RegionCount = regions;
        ChiselRenderStats.Selected0 = selected[0];
        ChiselRenderStats.Selected1 = selected[1];
        ChiselRenderStats.Selected2 = selected[2];
        // Non-zero only when a mesh was uploaded and neither kept nor deleted.
        ChiselRenderStats.LeakWitness = _uploads - _deletes - gpu;
    }

    private void Free(Region r, int level)
    {
        var list = r.Parts[level];
        if (list is null) return;
        foreach (var part in list)
        {
            _api.Render.DeleteMesh(part.Mesh);
            _deletes++;
            Interlocked.Increment(ref ChiselRenderStats.DeletedMeshes);
        }
        r.Parts[level] = null;
    }

    /// <summary>
    /// Frees every part and forgets every region and waiting build. With markDirty the chunks of
    /// every known or retained region are re-tessellated, so the game meshes those blocks again.
    /// </summary>
    private void FreeAll(bool markDirty)
    {
        var regions = new HashSet<ChunkRegionKey>(_builder.RetainedRegions());
        foreach (var (key, r) in _regions)
        {
            for (int l = 0; l < Levels; l++) Free(r, l);
            regions.Add(key);
        }
        _regions.Clear();
        _residency.ForgetAll();
        _waiting.Clear();
        _queuedParts = 0;
        if (markDirty) foreach (var key in regions) MarkDirty(key);
    }

    /// <summary>
    /// A block in the middle of the region marks just that chunk for re-tessellation.
    /// </summary>
    private void MarkDirty(ChunkRegionKey key) =>
        _api.World.BlockAccessor.MarkBlockDirty(new BlockPos(key.X * 32 + 16, key.Y * 32 + 16, key.Z * 32 + 16, key.Dimension));

    /// <summary>
    /// Re-publishes every retained bucket and re-tessellates its chunk, and every loaded chunk
    /// that holds a chiseled block, so the capture replaces the game's own mesh of those blocks
    /// again, also of blocks it has never seen.
    /// </summary>
    private void Retake()
    {
        _builder.ForgetPublished();
        foreach (var key in _builder.RetainedRegions())
        {
            for (int l = 0; l < Levels; l++) _builder.RequestMerge(key, l);
            MarkDirty(key);
        }
        MarkLoadedChiseledDirty();
    }

    /// <summary>
    /// The chunks within the view distance of the player (at most 16 chunks out), in every layer
    /// of the map: each that holds a chiseled block is re-tessellated.
    /// </summary>
    private void MarkLoadedChiseledDirty()
    {
        var player = _api.World.Player?.Entity;
        if (player is null) return;
        var ba = _api.World.BlockAccessor;
        int dist = 128;
        try { dist = _api.Settings.Int["viewDistance"]; } catch { }
        int r = Math.Min(16, dist / 32 + 1), sy = Math.Max(1, ba.MapSizeY / 32);
        int cx = (int)player.Pos.X / 32, cz = (int)player.Pos.Z / 32;
        for (int dx = -r; dx <= r; dx++)
            for (int dz = -r; dz <= r; dz++)
                for (int cy = 0; cy < sy; cy++)
                {
                    var bes = ba.GetChunk(cx + dx, cy, cz + dz)?.BlockEntities;
                    if (bes is null) continue;
                    foreach (var be in bes.Values)
                        if (be is BlockEntityMicroBlock)
                        {
                            ba.MarkBlockDirty(be.Pos);
                            break;
                        }
                }
    }

    public void DropAllAndMarkDirty()
    {
        _dropped = true;
        FreeAll(markDirty: true);
    }

    public void ReenableAll()
    {
        _dropped = false;
        Retake();
    }

    public void Dispose()
    {
        if (_registered)
        {
            _registered = false;
            _api.Event.UnregisterRenderer(this, EnumRenderStage.Opaque);
            _api.Event.ReloadShader -= LoadShader;
        }
        FreeAll(markDirty: false);
        _prog?.Dispose();
        _prog = null;
    }
}
