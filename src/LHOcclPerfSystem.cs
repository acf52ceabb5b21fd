/*
 * Culls entities hidden behind walls with GPU occlusion queries. Each Opaque pass, Frame walks the
 * engine's entity renderer table, skips unsuitable entities, and draws one invisible depth-tested
 * box per remaining entity inside an any-samples-passed query kept in qs by entity id. The three
 * patched render calls then go through Opaque, OpaqueBatched and AfterOIT, which wrap the real
 * call in conditional rendering only when that entity's query carries the current frame stamp.
 * Queries unused for 600 frames are deleted, and any failure sets broken, which keeps culling off
 * until Dispose.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

namespace CyriDex;

// Отсечение существ за стенами. Каждый кадр для сущностей вокруг камеры рисуется невидимая коробка
// с запросом видимости (ANY_SAMPLES_PASSED). Вызовы DoRender3DOpaque* / DoRender3DAfterOIT в
// SystemRenderEntities транспилер заменяет обёртками: если запрос этого кадра есть, рендер идёт
// внутри условного рендера и ничего не выводит, когда коробка не дала ни одного фрагмента.
// Если патч, шейдер или функции OpenGL не встали — отсечение выключено.
public class LHOcclPerfSystem : ModSystem {
    /// <summary>
    /// Client only, and never loaded when PerfGate reports the Perf layer switched off.
    /// </summary>
    public override bool ShouldLoad(EnumAppSide side) => PerfGate.Load(side) && side == EnumAppSide.Client;

    public override double ExecuteOrder() => 0.05;

    /// <summary>
    /// Runtime switch: while false, Frame issues no boxes and Begin never opens a conditional
    /// render, so every entity draws normally.
    /// </summary>
    public volatile static bool Occl = true;
    /// <summary>
    /// Tested sums the boxes issued over all frames, while Seen and Hid count sampled results with
    /// some or no passing samples; only Report reads them.
    /// </summary>
    public static long Tested;
    public static long Seen;
    public static long Hid;
    /// <summary>
    /// frame counts Frame calls and stamps each query, and Begin accepts only a query stamped with
    /// the current frame, so an entity skipped this frame is never hidden by an old result.
    /// </summary>
    static int testedLastFrame, frame;
    const string HarmonyId = "cyridex.occlperf";
    static Harmony harmony;
    static ICoreClientAPI capi;

    /// <summary>
    /// Set on any setup, GL or render failure; Frame, Begin and Report all check it, and only
    /// Dispose clears it.
    /// </summary>
    static bool broken;
    /// <summary>
    /// Prevents nesting: while one conditional render is open, Begin returns false, so an inner
    /// render call draws without its own condition and End runs only once.
    /// </summary>
    static bool inCond;
    static AccessTools.FieldRef<object, Dictionary<long, EntityRenderer>> fRenderers;
    static object game;
    static IShaderProgram prog;
    static MeshRef cube;
    static int Replaced;
    static bool depthWas;

    static readonly Dictionary<long, Q> qs = new Dictionary<long, Q>();
    /// <summary>
    /// Caches the Safe verdict per renderer type, because the reflection lookups would otherwise
    /// repeat for every entity every frame.
    /// </summary>
    static readonly Dictionary<Type, bool> safe = new Dictionary<Type, bool>();
    static readonly float[] vp = new float[16];
    static readonly bool[] masks = new bool[4];
    static readonly Vec3f vMin = new Vec3f();
    static readonly Vec3f vSize = new Vec3f();

    public override void StartClientSide(ICoreClientAPI api) {
        capi = api;
        game = api.World;
        try {
            var cm = AccessTools.TypeByName("Vintagestory.Client.NoObf.ClientMain");
            var sre = AccessTools.TypeByName("Vintagestory.Client.NoObf.SystemRenderEntities");
            var onOpaque = sre == null ? null : AccessTools.DeclaredMethod(sre, "OnRenderOpaque3D");
            var onAfterOit = sre == null ? null : AccessTools.DeclaredMethod(sre, "OnRenderAfterOIT");
            // All four lookups must succeed. Otherwise culling is left off without patching
            // anything, and no shader or renderer is registered.
            if (cm == null || onOpaque == null || onAfterOit == null || AccessTools.Field(cm, "EntityRenderers") == null) {
                api.Logger.Warning("[cyridex] occl: SystemRenderEntities/ClientMain не найдены — отсечение существ за стенами выключено");
                return;
            }
            fRenderers = AccessTools.FieldRefAccess<Dictionary<long, EntityRenderer>>(cm, "EntityRenderers");
            // Patching happens once. Dispose unpatches, nulls harmony and zeroes Replaced, so a
            // later start patches and counts again from scratch.
            if (harmony == null) {
                harmony = new Harmony(HarmonyId);
                var t = new HarmonyMethod(typeof(LHOcclPerfSystem), nameof(Transpiler));
                harmony.Patch(onOpaque, transpiler: t);
                harmony.Patch(onAfterOit, transpiler: t);
            }
            // Replaced is incremented by the transpiler while Harmony patches the two methods.
            // Fewer than three rewritten call sites means some entity draws would bypass the
            // wrappers, so culling is disabled.
            if (Replaced < 3) {
                api.Logger.Warning("[cyridex] occl: заменено {0} вызовов из 3 — отсечение существ за стенами выключено", Replaced);
                broken = true;
            }
        } catch (Exception e) {
            api.Logger.Warning("[cyridex] occl: патч не встал ({0}) — выключено", e.Message);
            broken = true;
            return;
        }
        // The shader program must be rebuilt whenever the game reloads shaders, because the old
        // program object no longer works.
        api.Event.ReloadShader += LoadShader;
        LoadShader(); // «/gfxapi restart» пересоздаёт шейдеры
        api.Event.RegisterRenderer(new QueryRenderer(), EnumRenderStage.Opaque, "cyridex-occl");
    }

    /// <summary>
    /// Turns each callvirt to the three EntityRenderer render methods into a static call to the
    /// matching wrapper. The instance already on the stack becomes the wrapper's first argument, so
    /// the arguments line up. Labels and exception blocks are copied over, so any branch to the old
    /// call still lands on the new one.
    /// </summary>
    static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> code) {
        var op = AccessTools.Method(typeof(EntityRenderer), nameof(EntityRenderer.DoRender3DOpaque));
        var opb = AccessTools.Method(typeof(EntityRenderer), nameof(EntityRenderer.DoRender3DOpaqueBatched));
        var aoit = AccessTools.Method(typeof(EntityRenderer), "DoRender3DAfterOIT");
        foreach (var ins in code) {
            if (ins.opcode == System.Reflection.Emit.OpCodes.Callvirt && ins.operand is System.Reflection.MethodInfo m) {
                var to = m == op ? AccessTools.Method(typeof(LHOcclPerfSystem), nameof(Opaque))
                       : m == opb ? AccessTools.Method(typeof(LHOcclPerfSystem), nameof(OpaqueBatched))
                       : m == aoit ? AccessTools.Method(typeof(LHOcclPerfSystem), nameof(AfterOIT))
                       : null;
                if (to != null) {
                    Replaced++;
                    yield return new CodeInstruction(System.Reflection.Emit.OpCodes.Call, to)
                        .WithLabels(ins.labels).WithBlocks(ins.blocks);
                    continue;
                }
            }
            yield return ins;
        }
    }

    // true — начат условный рендер по запросу этого кадра; вызывающий обязан закрыть его через End().
    static bool Begin(EntityRenderer r, bool shadow) {
        // Shadow passes are never culled, because the box query was rendered from the camera's
        // view, not the light's.
        if (shadow || inCond || !Occl || broken) return false;
        var e = r.entity;
        if (e == null || !qs.TryGetValue(e.EntityId, out var q) || q.Frame != frame) return false;
        // In wait mode the GPU waits for the query result before it decides, so a hidden entity is
        // dropped in the same frame its box was tested.
        GlFn.BeginConditionalRender(q.Id, GlFn.QUERY_WAIT);
        inCond = true;
        return true;
    }
    static void End() { GlFn.EndConditionalRender(); inCond = false; }

    /// <summary>
    /// The finally block ensures End runs even if the render throws, so neither the conditional
    /// render nor inCond stays open.
    /// </summary>
    public static void Opaque(EntityRenderer r, float dt, bool shadow) {
        if (!Begin(r, shadow)) { r.DoRender3DOpaque(dt, shadow); return; }
        try { r.DoRender3DOpaque(dt, shadow); } finally { End(); }
    }
    public static void OpaqueBatched(EntityRenderer r, float dt, bool shadow) {
        if (!Begin(r, shadow)) { r.DoRender3DOpaqueBatched(dt, shadow); return; }
        try { r.DoRender3DOpaqueBatched(dt, shadow); } finally { End(); }
    }
    public static void AfterOIT(EntityRenderer r, float dt, bool shadow) {
        if (!Begin(r, shadow)) { r.DoRender3DAfterOIT(dt, shadow); return; }
        try { r.DoRender3DAfterOIT(dt, shadow); } finally { End(); }
    }

    /// <summary>
    /// A failed compile leaves prog null, and Frame then does nothing until a later shader reload
    /// succeeds.
    /// </summary>
    static bool LoadShader() {
        try {
            var p = capi.Shader.NewShaderProgram();
            p.VertexShader = capi.Shader.NewShader(EnumShaderType.VertexShader);
            p.VertexShader.Code = Vsh;
            p.FragmentShader = capi.Shader.NewShader(EnumShaderType.FragmentShader);
            p.FragmentShader.Code = Fsh;
            capi.Shader.RegisterMemoryShaderProgram("cyridex-occlbox", p);
            prog = p.Compile() ? p : null;
            if (prog == null) capi.Logger.Warning("[cyridex] occl: шейдер коробки не собрался — выключено");
        } catch (Exception e) {
            prog = null;
            capi.Logger.Warning("[cyridex] occl: шейдер ({0})", e.Message);
        }
        return true;
    }

    // Единичный куб: вершинный шейдер растягивает его в коробку сущности (boxMin + позиция * boxSize).
    static MeshRef Cube() {
        // Vertex i takes its x, y and z corner from bits 0, 1 and 2 of i. For example, i = 6
        // (binary 110) gives (0, 1, 1). The 36 indices form 12 triangles, two per face.
        var md = new MeshData(8, 36, false, true, false, false);
        for (int i = 0; i < 8; i++) md.AddVertex(i & 1, (i >> 1) & 1, (i >> 2) & 1, 0f, 0f);
        ReadOnlySpan<int> ix = stackalloc int[] {
            0, 2, 3, 0, 3, 1,  4, 5, 7, 4, 7, 6,  0, 1, 5, 0, 5, 4,
            2, 6, 7, 2, 7, 3,  0, 4, 6, 0, 6, 2,  1, 3, 7, 1, 7, 5 };
        foreach (int j in ix) md.AddIndex(j);
        return capi.Render.UploadMesh(md);
    }

    static void Frame() {
        // frame advances even while culling is idle, so stamps left from earlier frames go stale
        // and Begin ignores them.
        frame++;
        if (!Occl || broken || prog == null || fRenderers == null) return;
        if (!GlFn.Init()) {
            broken = true;
            capi.Logger.Warning("[cyridex] occl: нет функции OpenGL {0} — выключено", GlFn.Error);
            return;
        }
        // The cube is uploaded lazily on the first active frame, when the GL context and functions
        // are known to be available.
        if (cube == null) cube = Cube();
        var player = capi.World.Player?.Entity;
        if (player == null) return;
        var cam = player.CameraPos;
        int dim = player.Pos.Dimension;
        // The camera matrix has its origin at the camera, so box corners below are given relative
        // to CameraPos rather than in world coordinates.
        Mat4f.Mul(vp, capi.Render.CurrentProjectionMatrix, capi.Render.CameraMatrixOriginf);
        var renderers = fRenderers(game);
        bool began = false;
        int issued = 0;
        try {
            foreach (var kv in renderers) {
                var er = kv.Value;
                var ent = er.entity;
                // Skips entities not drawn, the player, entities in other dimensions, ones with a
                // frustum radius above 5, and those whose renderer type fails Safe.
                if (ent == null || !ent.IsRendered || ent == player || ent.Pos.Dimension != dim
                    || ent.FrustumSphereRadius > 5.0 || !Safe(er.GetType())) continue;

                var box = ent.SelectionBox ?? ent.CollisionBox;
                float half = 0.5f, y1 = 0f, y2 = 1f;
                if (box != null) {
                    // Half-width is the largest absolute X or Z extent of the box scaled by 1.42.
                    // For example, X and Z of ±0.3 give 0.426, and after the 0.5 pad it becomes
                    // 0.926.
                    half = Math.Max(Math.Max(Math.Abs(box.X1), Math.Abs(box.X2)), Math.Max(Math.Abs(box.Z1), Math.Abs(box.Z2))) * 1.42f;
                    y1 = box.Y1;
                    y2 = box.Y2;
                }
                float pad = ent is EntityItem ? 0.35f : 0.5f;
                // An item in either hand adds 1.25 to the pad, making 1.75 for a creature. The pad
                // also raises the box top.
                if (ent is EntityAgent agent && (!(agent.RightHandItemSlot?.Empty ?? true) || !(agent.LeftHandItemSlot?.Empty ?? true)))
                    pad += 1.25f;
                // For a dead entity the horizontal half-size is widened to at least the box
                // height.
                if (!ent.Alive) half = Math.Max(half, y2 - y1);
                half += pad;

                double dx = ent.Pos.X - cam.X;
                double dy = ent.Pos.InternalY - cam.Y;
                double dz = ent.Pos.Z - cam.Z;
                // The box reaches 0.25 below the entity's feet and pad above its top.
                double bottom = dy + y1 - 0.25;
                double top = dy + y2 + pad;
                // ox, oy and oz are per-axis gaps from the camera to the box, zero when the camera
                // lies within that span. For example, bottom = 3 and top = 5 give oy = 3, while
                // bottom = −5 and top = −2 give oy = 2.
                double ox = Math.Max(0.0, Math.Abs(dx) - half);
                double oz = Math.Max(0.0, Math.Abs(dz) - half);
                double oy = Math.Max(0.0, Math.Max(bottom, -top));
                // камера в пределах 4 блоков от коробки — не проверяем
                if (ox * ox + oy * oy + oz * oz < 16.0) continue;

                // A query object is created once per entity and reused each frame. A stored id of
                // 0 is never queried, so that entity always draws.
                if (!qs.TryGetValue(ent.EntityId, out var q)) {
                    q = new Q { Id = GlFn.GenQuery() };
                    qs[ent.EntityId] = q;
                }
                if (q.Id == 0) continue;

                // Results are sampled for the statistics only, and only when ready, so the read
                // never stalls. Each query is sampled every eighth frame, offset by its id: id 5
                // is read on frames 3, 11, 19.
                if (q.Issued && ((frame + (int)q.Id) & 7) == 0 && GlFn.QueryUint(q.Id, GlFn.QUERY_RESULT_AVAILABLE) != 0) {
                    if (GlFn.QueryUint(q.Id, GlFn.QUERY_RESULT) != 0) Seen++;
                    else Hid++;
                }
                // GL state is set up once, at the first box of the frame. Colour and depth writes
                // are turned off so boxes only test against depth, and both faces rasterize.
                if (!began) {
                    began = true;
                    GlFn.GetMasks(masks, out depthWas);
                    prog.Use();
                    prog.UniformMatrix("viewProj", vp);
                    GlFn.ColorMask(false, false, false, false);
                    GlFn.DepthMask(false);
                    capi.Render.GLEnableDepthTest();
                    capi.Render.GlDisableCullFace();
                }
                // These uniforms scale the unit cube into this entity's box, expressed relative to
                // the camera.
                vMin.Set((float)(dx - half), (float)bottom, (float)(dz - half));
                vSize.Set(2f * half, (float)(top - bottom), 2f * half);
                prog.Uniform("boxMin", vMin);
                prog.Uniform("boxSize", vSize);
                GlFn.BeginQuery(GlFn.ANY_SAMPLES_PASSED, q.Id);
                capi.Render.RenderMesh(cube);
                GlFn.EndQuery(GlFn.ANY_SAMPLES_PASSED);
                q.Issued = true;
                q.Frame = frame;
                issued++;
            }
        } catch (Exception ex) {
            broken = true;
            capi.Logger.Error("[cyridex] occl: {0} — выключено", ex);
        } finally {
            // The saved colour and depth masks, and face culling, are restored only when a box was
            // drawn, including after an exception.
            if (began) {
                GlFn.ColorMask(masks[0], masks[1], masks[2], masks[3]);
                GlFn.DepthMask(depthWas);
                capi.Render.GlEnableCullFace();
                prog.Stop();
            }
        }
        Tested += issued;
        testedLastFrame = issued;
        // Every 600 frames, queries not issued since then are released.
        if (frame % 600 == 0) Prune();
    }

    /// <summary>
    /// Scales the unit cube by boxSize, offsets it by boxMin and projects it. The fragment colour
    /// is never written because the colour mask is off.
    /// </summary>
    const string Vsh = @"#version 330 core
layout(location = 0) in vec3 vertexPositionIn;
uniform mat4 viewProj;
uniform vec3 boxMin;
uniform vec3 boxSize;
void main() { gl_Position = viewProj * vec4(boxMin + vertexPositionIn * boxSize, 1.0); }
";
    const string Fsh = @"#version 330 core
layout(location = 0) out vec4 outColor;
void main() { outColor = vec4(0.0); }
";

    static void Prune() {
        List<long> gone = null;
        // Keys are collected first, because a dictionary cannot be modified while it is being
        // enumerated. At frame 1200, queries last stamped before 600 are deleted.
        foreach (var kv in qs) if (kv.Value.Frame < frame - 600) (gone ??= new()).Add(kv.Key);
        if (gone == null) return;
        foreach (long id in gone) { GlFn.DeleteQuery(qs[id].Id); qs.Remove(id); }
    }

    // Рендерер безопасен, если методы рендера не переопределены вне движка и стандартного мода.
    static bool Safe(Type t) {
        if (safe.TryGetValue(t, out bool known)) return known;
        var api = typeof(EntityRenderer).Assembly;
        var ess = typeof(EntityShapeRenderer).Assembly;
        // GetMethod returns the most-derived override, so its declaring assembly shows who
        // overrode the method. A method that is not found counts as unchanged.
        bool Van(string name) { var m = t.GetMethod(name, System.Reflection.BindingFlags.Instance
            | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
            return m == null || m.DeclaringType.Assembly == api || m.DeclaringType.Assembly == ess; }
        known = Van("DoRender3DOpaque") && Van("DoRender3DOpaqueBatched")
            && Van("DoRender3DAfterOIT") && Van("RenderHeldItem");
        safe[t] = known;
        return known;
    }

    public static string Report() {
        if (broken) return "Существа за стенами: выключено (патч или OpenGL не встали, см. лог)";
        long dec = Seen + Hid;
        // The hidden share uses integer division. For example, Hid 30 and Seen 70 give 30 %.
        return $"Существа за стенами: проверок за кадр {testedLastFrame}, выборочно скрыто {(dec == 0 ? 0 : 100 * Hid / dec)} % ({Hid} из {dec})";
    }

    /// <summary>
    /// Resets all static state so a later StartClientSide starts fresh. Queries are deleted only if
    /// GL functions were loaded.
    /// </summary>
    public override void Dispose() {
        if (cube != null) { cube.Dispose(); cube = null; }
        if (GlFn.Ok) foreach (var q in qs.Values) GlFn.DeleteQuery(q.Id);
        qs.Clear();
        safe.Clear();
        harmony?.UnpatchAll(HarmonyId);
        harmony = null;
        Replaced = 0;
        prog = null;
        fRenderers = null;
        game = null;
        broken = false;
    }

    private sealed class Q {
        public uint Id;
        public int Frame;      // кадр, в котором запрос был отправлен последний раз
        public bool Issued;    // запрос отправлялся хотя бы раз — только тогда читаем его результат
    }

    sealed class QueryRenderer : IRenderer {
        /// <summary>
        /// Runs Frame once per Opaque pass at order 0.38, so boxes test against the depth already
        /// written at that point.
        /// </summary>
        public double RenderOrder => 0.38;
        public int RenderRange => 0;
        public void OnRenderFrame(float dt, EnumRenderStage stage) => Frame();
        public void Dispose() { }
    }
}
