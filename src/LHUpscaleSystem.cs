/*
 * Upscales the world frame from the client's lower internal resolution to the window in two shader
 * passes, and lets callers switch that internal resolution. StartClientSide finds the platform's
 * blit method, its frame-buffer loader and its offscreen flag by reflection, patches the blit with
 * a Harmony prefix, and compiles both shader programs, recompiling them on every shader reload. On
 * each frame the prefix runs the edge-directed pass from frame buffer 0 into an intermediate
 * screen-sized buffer, then a sharpening pass into the default buffer, and skips the stock blit.
 * Any exception sets Broken, which sends every later frame to the stock blit until Dispose.
 * SetRScale writes the client's SSAA setting and keeps the earlier value in a mod config file, so
 * turning the mode off restores it only if this class set it.
 */
using System;
using System.Reflection;
using HarmonyLib;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;

namespace CyriDex;

// Апскейл кадра (AMD FSR 1) с внутреннего разрешения мира в размер экрана.
// Внутреннее разрешение задаёт ванильный клиент (ClientSettings.SSAA), читаем и
// пишем его через рефлексию; блит на экран перехватываем через Harmony.
public class LHUpscaleSystem : ModSystem
{
    const string HarmonyId = "cyridex.upscale";
    static Harmony harmony;
    static ICoreClientAPI capi;

    /// <summary>
    /// Broken is set after a reflection, patch or per-frame failure. Blocked is set when either mod
    /// id checked in StartClientSide is enabled. Either flag makes the prefix fall through to the
    /// stock blit and makes Locked return a message.
    /// </summary>
    public static bool Broken, Blocked;
    public static volatile bool Fsr = false;   // истина — кадр пропускается через FSR
    /// <summary>
    /// Sent to RCAS as 2^-Sharp: 0.25 gives about 0.84, 0 gives 1.0 and 1 gives 0.5.
    /// </summary>
    public static float Sharp = 0.25f;          // дроби остановов: меньше — резче
    /// <summary>
    /// Reused argument array for every reflective LoadFrameBuffer(Default) call.
    /// </summary>
    static readonly object[] argDefault = { EnumFrameBuffer.Default };
    /// <summary>
    /// Counts the frames the prefix actually upscaled. Only Report reads it.
    /// </summary>
    public static long Frames;

    static IShaderProgram easu;
    static IShaderProgram rcas;
    static MeshRef quad;
    static FrameBufferRef mid;
    /// <summary>
    /// Reads the platform instance's OffscreenBuffer flag. The prefix upscales only while it is
    /// true.
    /// </summary>
    static AccessTools.FieldRef<object, bool> fOffscreen;
    static MethodInfo mLoadFb;
    static PropertyInfo pSsaa;
    /// <summary>
    /// Holds a Saved record with the SSAA value that was in effect before fsr75 was entered.
    /// </summary>
    const string File = "cyridex-rscale.json";

    // off → fsr (полный экран) → fsr75 (75 % экрана)
    public static readonly string[] Modes = { "off", "fsr", "fsr75" };
    /// <summary>
    /// Index into Modes. Fsr off gives 0 whatever SSAA is. Fsr on with SSAA 0.75 gives 2. Fsr on
    /// with SSAA 1.0 or 0.5 gives 1.
    /// </summary>
    public static int Mode => !Fsr ? 0 : RScale ? 2 : 1;
    /// <summary>
    /// Blocked takes priority over Broken. Null means nothing prevents a mode change.
    /// </summary>
    public static string Locked => Blocked ? Lang.Get("cyridex:perfui-agr-frameforge")
        : Broken ? Lang.Get("cyridex:perfui-agr-broken") : null;
    /// <summary>
    /// 0 turns Fsr off and restores SSAA, 1 turns Fsr on and restores SSAA, and 2 turns Fsr on and
    /// sets SSAA to Scale. Negative values act like 0.
    /// </summary>
    public static void SetMode(int v) { Fsr = v > 0; SetRScale(v == 2); }

    /// <summary>
    /// Reaches the static SSAA property of the client settings class by name and caches the
    /// PropertyInfo. If the property can't be found, reads return 1 and writes do nothing.
    /// </summary>
    static float Ssaa
    {
        get
        {
            if (pSsaa == null) pSsaa = AccessTools.Property(AccessTools.TypeByName("Vintagestory.Client.NoObf.ClientSettings"), "SSAA");
            return pSsaa != null ? (float)pSsaa.GetValue(null) : 1f;
        }
        set
        {
            if (pSsaa == null) pSsaa = AccessTools.Property(AccessTools.TypeByName("Vintagestory.Client.NoObf.ClientSettings"), "SSAA");
            pSsaa?.SetValue(null, value);
        }
    }

    /// <summary>
    /// True whenever SSAA is within 0.001 of Scale, whether this class or the player set it.
    /// </summary>
    public static bool RScale => Math.Abs(SafeSsaa() - Scale) < 0.001f;

    /// <summary>
    /// Maps any reflection failure to 1 (full resolution), so status readers never throw.
    /// </summary>
    static float SafeSsaa()
    {
        try { return Ssaa; }
        catch { return 1f; }
    }

    /// <summary>
    /// Does nothing before StartClientSide has stored capi. Any failure is logged as a warning and
    /// not rethrown.
    /// </summary>
    public static void SetRScale(bool on)
    {
        if (capi == null) return;
        try
        {
            var cur = Ssaa;
            if (on)
            {
                // Returning here keeps a stored Prev from being overwritten with 0.75, which would
                // lose the value to restore later.
                if (Math.Abs(cur - Scale) < 0.001f) return;
                // The config is written before SSAA changes, so the earlier value is saved even if
                // the setter then throws.
                capi.StoreModConfig(new Saved { Prev = cur, Ours = true }, File);
                Ssaa = Scale;
            }
            else
            {
                Saved s = null;
                try { s = capi.LoadModConfig<Saved>(File); } catch { }
                // Nothing is undone unless the file marks the current scale as set by this class.
                // A missing or unreadable file also returns here.
                if (s is not { Ours: true }) return;
                // Ours is cleared before the next check, so a second off call does nothing, even
                // if SSAA is left untouched below.
                capi.StoreModConfig(new Saved { Prev = s.Prev, Ours = false }, File);
                // If SSAA no longer equals Scale, the player changed it since, and their value is
                // kept.
                if (Math.Abs(cur - Scale) > 0.001f) return;
                // With Prev 1.0, SSAA goes back to 1.0. With Prev 0.75, restoring would change
                // nothing, so 1 is used instead.
                Ssaa = Math.Abs(s.Prev - Scale) < 0.001f ? 1f : s.Prev;
            }
        }
        catch (Exception e) { capi.Logger.Warning("[cyridex] rscale: {0}", e.Message); }
    }

    /// <summary>
    /// Harmony prefix on BlitPrimaryToDefault. Returning true runs the stock blit and returning
    /// false skips it. It falls through when the mode is off, a flag is set, either shader is
    /// missing, or the platform is not drawing offscreen.
    /// </summary>
    static bool BlitPrefix(object __instance)
    {
        if (!Fsr || Broken || Blocked || easu == null || rcas == null) return true;
        try
        {
            if (!fOffscreen(__instance)) return true;
            // Frame buffer 0 is used as the world frame at internal resolution.
            var src = capi.Render.FrameBuffers?[0];
            int fw = capi.Render.FrameWidth, fh = capi.Render.FrameHeight;
            if (src == null || src.ColorTextureIds == null || src.ColorTextureIds.Length == 0
                || fw <= 0 || fh <= 0) return true;
            // Upscales only when the source is smaller on both axes, so with SSAA at 1 or above
            // the stock blit runs.
            if (src.Width >= fw || src.Height >= fh) return true;   // уже полный размер

            // The intermediate buffer is rebuilt when it is missing, destroyed, or a different
            // size from the window.
            if (mid == null || mid.Disposed || mid.Width != fw || mid.Height != fh) MakeMid(fw, fh);
            if (quad == null) quad = Quad();

            // With blending and depth testing off, the full-screen quad simply overwrites every
            // target pixel.
            capi.Render.GlToggleBlend(false, EnumBlendMode.Standard);
            capi.Render.GLDisableDepthTest();

            // 1) EASU: внутренний кадр → fw×fh
            capi.Render.CurrentFrameBuffer = mid;
            // EASU fetches a 12-texel neighbourhood and estimates an edge direction and strength
            // from luma. It weights the taps with a kernel stretched along that edge, then clamps
            // the result between the four nearest texels' min and max.
            easu.Use();
            easu.BindTexture2D("inTex", src.ColorTextureIds[0], 0);
            easu.Uniform("inSize", (float)src.Width, (float)src.Height);
            // Maps output pixels to source positions. A 1440×810 source on a 1920×1080 window
            // gives 0.75, so output pixel 100 centres on source 100·0.75−0.5 = 74.5.
            easu.Uniform("scale", (float)src.Width / fw, (float)src.Height / fh);
            capi.Render.RenderMesh(quad);
            easu.Stop();

            // 2) RCAS: fw×fh → буфер платформы
            mLoadFb.Invoke(__instance, argDefault);
            // RCAS reads a five-texel cross around each pixel. It builds a negative lobe that is
            // limited so the neighbours can't push the result out of range, scales it by sharp,
            // and clamps the output to 0..1.
            rcas.Use();
            rcas.BindTexture2D("inTex", mid.ColorTextureIds[0], 0);
            rcas.Uniform("sharp", (float)Math.Pow(2, -Sharp));
            capi.Render.RenderMesh(quad);
            rcas.Stop();

            capi.Render.GlToggleBlend(true, EnumBlendMode.Standard);
            ++Frames;
            // The original blit is skipped because the screen already holds the upscaled frame.
            return false;                                           // блит уже сделан
        }
        catch (Exception e)
        {
            Broken = true;
            capi.Logger.Error("[cyridex] fsr: {0} — апскейл выключен, дальше ванильное растяжение", e);
            try
            {
                // Binds the default buffer again before handing over to the stock blit. A failure
                // here is ignored.
                mLoadFb.Invoke(__instance, argDefault);
            }
            catch { }
            return true;
        }
    }

    /// <summary>
    /// Destroys any live previous buffer, then creates a window-sized RGBA8 colour attachment. Both
    /// shaders read it with texelFetch, so its filter mode doesn't change their output.
    /// </summary>
    static void MakeMid(int w, int h)
    {
        if (mid is { Disposed: false }) capi.Render.DestroyFrameBuffer(mid);
        var att = new FramebufferAttrs("cyridex-fsr", w, h);
        att.Attachments = new[] { new FramebufferAttrsAttachment { AttachmentType = EnumFramebufferAttachment.ColorAttachment0, Texture = new RawTexture { Width = w, Height = h, PixelFormat = EnumTexturePixelFormat.Rgba, PixelInternalFormat = EnumTextureInternalFormat.Rgba8, MinFilter = EnumTextureFilter.Nearest, MagFilter = EnumTextureFilter.Nearest } } };
        mid = capi.Render.CreateFrameBuffer(att);
    }

    /// <summary>
    /// Full-screen quad in clip space, drawn as triangles 0-1-2 and 0-2-3. The vertex shader reads
    /// only x and y.
    /// </summary>
    static MeshRef Quad()
    {
        var m = new MeshData(4, 6, false, true, false, false);
        m.AddVertex(-1f, -1f, 0f, 0f, 0f);
        m.AddVertex(1f, -1f, 0f, 1f, 0f);
        m.AddVertex(1f, 1f, 0f, 1f, 1f);
        m.AddVertex(-1f, 1f, 0f, 0f, 1f);
        m.AddIndices(new[] { 0, 1, 2, 0, 2, 3 });
        return capi.Render.UploadMesh(m);
    }

    /// <summary>
    /// Replaces each character at code 128 or above with a space, so the shader source sent to the
    /// driver is pure ASCII.
    /// </summary>
    static string Ascii(string code)
    {
        var b = new System.Text.StringBuilder(code.Length);
        foreach (var ch in code) b.Append(ch < 128 ? ch : ' ');
        return b.ToString();
    }

    /// <summary>
    /// Registers the program under name before compiling it. A failed compile returns null, which
    /// keeps the prefix on the stock path.
    /// </summary>
    static IShaderProgram Make(string name, string fsh)
    {
        var p = capi.Shader.NewShaderProgram();
        p.VertexShader = capi.Shader.NewShader(EnumShaderType.VertexShader);
        p.VertexShader.Code = Ascii(Vsh);
        p.FragmentShader = capi.Shader.NewShader(EnumShaderType.FragmentShader);
        p.FragmentShader.Code = Ascii(fsh);
        capi.Shader.RegisterMemoryShaderProgram(name, p);
        if (p.Compile()) return p;
        capi.Logger.Warning("[cyridex] fsr: шейдер {0} не собрался — апскейл выключен", name);
        return null;
    }

    /// <summary>
    /// Runs at start and on every ReloadShader event. An exception nulls both programs. A single
    /// failed compile nulls only that one, but the prefix needs both.
    /// </summary>
    static bool LoadShaders()
    {
        try
        {
            easu = Make("cyridex-fsr-easu", FsrEasu);
            rcas = Make("cyridex-fsr-rcas", FsrRcas);
        }
        catch (Exception e)
        {
            easu = rcas = null;
            capi.Logger.Warning("[cyridex] fsr: шейдеры ({0})", e.Message);
        }
        return true;
    }

    /// <summary>
    /// Loads only on the client, and only when PerfGate.Load also accepts the side.
    /// </summary>
    public override bool ShouldLoad(EnumAppSide side) => PerfGate.Load(side) && side == EnumAppSide.Client;
    public override double ExecuteOrder() => 0.05;

    public override void StartClientSide(ICoreClientAPI api)
    {
        capi = api;
        // Blocked is set but patching still continues, so the prefix is installed yet always falls
        // through.
        if (api.ModLoader.IsModEnabled("frameforgetsr") || api.ModLoader.IsModEnabled("frameforge"))
        {
            Blocked = true;
            api.Logger.Notification("[cyridex] fsr: стоит FrameForgeTSR — свой апскейл не включаю");
        }
        try
        {
            var tPlatform = AccessTools.TypeByName("Vintagestory.Client.NoObf.ClientPlatformWindows");
            var mBlit = tPlatform == null ? null : AccessTools.DeclaredMethod(tPlatform, "BlitPrimaryToDefault");
            mLoadFb = tPlatform == null ? null : AccessTools.Method(tPlatform, "LoadFrameBuffer", new[] { typeof(EnumFrameBuffer) });
            // If any of the three members is missing, Broken is set and the method returns before
            // patching and before compiling shaders.
            if (mBlit == null || mLoadFb == null || AccessTools.Field(tPlatform, "OffscreenBuffer") == null)
            {
                // Нет нужных членов ClientPlatformWindows — не роняем мод, выключаем апскейл.
                api.Logger.Warning("[cyridex] fsr: ClientPlatformWindows.BlitPrimaryToDefault не найден — апскейл выключен");
                Broken = true;
                return;
            }
            fOffscreen = AccessTools.FieldRefAccess<bool>(tPlatform, "OffscreenBuffer");
            // This guard prevents a second StartClientSide without Dispose from patching the blit
            // twice.
            if (harmony == null)
            {
                harmony = new Harmony(HarmonyId);
                harmony.Patch(mBlit, prefix: new HarmonyMethod(typeof(LHUpscaleSystem), nameof(BlitPrefix)));
            }
        }
        catch (Exception e)
        {
            Broken = true;
            api.Logger.Warning("[cyridex] fsr: патч не встал ({0})", e.Message);
            return;
        }
        // Subscribes first, so reloads after this initial compile also rebuild both programs.
        api.Event.ReloadShader += LoadShaders;
        LoadShaders();
    }

    /// <summary>
    /// Resets the flags so a new session starts clean. Fsr, Sharp, Frames and the game's SSAA
    /// setting are left as they are.
    /// </summary>
    public override void Dispose()
    {
        harmony?.UnpatchAll(HarmonyId);
        harmony = null;
        if (mid is { Disposed: false }) try { capi.Render.DestroyFrameBuffer(mid); } catch { }
        mid = null;
        quad?.Dispose(); quad = null;
        rcas = null;
        easu = null;
        Broken = Blocked = false;
    }

    /// <summary>
    /// With Fsr on and SSAA 0.75 the status reads "работает" at 75 %. With Fsr on and SSAA 1.0 it
    /// reports that it is waiting for a resolution below 100 %.
    /// </summary>
    public static string Report()
    {
        if (Blocked) return "Апскейл: не включается — стоит FrameForgeTSR";
        if (Broken) return "Апскейл: выключен из-за ошибки (см. лог)";
        var pc = (int)Math.Round(SafeSsaa() * 100f);
        return $"Апскейл FSR: {(Fsr ? pc < 100 ? "работает" : "ждёт разрешения < 100 %" : "выкл")}, разрешение мира {pc} %, кадров {Frames}";
    }

    /// <summary>
    /// Ours marks that SSAA currently holds the value this class wrote. Prev defaults to 1 when the
    /// file lacks it.
    /// </summary>
    public class Saved
    {
        public bool Ours;
        public float Prev = 1f;
    }

    /// <summary>
    /// Passes xy straight to clip space, so the quad fills the viewport and the fragment shaders
    /// address pixels through gl_FragCoord.
    /// </summary>
    public const string Vsh = "#version 330 core\r\nlayout(location = 0) in vec3 vertexPositionIn;\r\nvoid main() { gl_Position = vec4(vertexPositionIn.xy, 0.0, 1.0); }\r\n";
    public const float Scale = 0.75f;   // внутреннее разрешение мира в режиме fsr75

    // AMD FSR 1.0 EASU: 12-точечный обход с выбором направления края.
    public const string FsrEasu = "#version 330 core\r\nuniform sampler2D inTex;\r\nuniform vec2 inSize;\r\nuniform vec2 scale;\r\nlayout(location = 0) out vec4 outColor;\r\n\r\nvec3 T(ivec2 p) { return texelFetch(inTex, clamp(p, ivec2(0), ivec2(inSize) - 1), 0).rgb; }\r\nfloat L(vec3 c) { return c.b * 0.5 + (c.r * 0.5 + c.g); }\r\nfloat rcp(float x) { return 1.0 / max(x, 1.0e-8); }\r\n\r\nvoid easuSet(inout vec2 dir, inout float len, float w, float lA, float lB, float lC, float lD, float lE)\r\n{\r\n    float dc = lD - lC, cb = lC - lB;\r\n    float lenX = rcp(max(abs(dc), abs(cb)));\r\n    float dirX = lD - lB;\r\n    dir.x += dirX * w;\r\n    lenX = clamp(abs(dirX) * lenX, 0.0, 1.0); lenX *= lenX;\r\n    len += lenX * w;\r\n    float ec = lE - lC, ca = lC - lA;\r\n    float lenY = rcp(max(abs(ec), abs(ca)));\r\n    float dirY = lE - lA;\r\n    dir.y += dirY * w;\r\n    lenY = clamp(abs(dirY) * lenY, 0.0, 1.0); lenY *= lenY;\r\n    len += lenY * w;\r\n}\r\n\r\nvoid easuTap(inout vec3 aC, inout float aW, vec2 off, vec2 dir, vec2 len, float lob, float clp, vec3 c)\r\n{\r\n    vec2 v = vec2(off.x * dir.x + off.y * dir.y, off.x * (-dir.y) + off.y * dir.x) * len;\r\n    float d2 = min(v.x * v.x + v.y * v.y, clp);\r\n    float wB = (2.0 / 5.0) * d2 - 1.0;\r\n    float wA = lob * d2 - 1.0;\r\n    wB *= wB; wA *= wA;\r\n    wB = (25.0 / 16.0) * wB - (25.0 / 16.0 - 1.0);\r\n    float w = wB * wA;\r\n    aC += c * w; aW += w;\r\n}\r\n\r\nvoid main()\r\n{\r\n    vec2 pp = gl_FragCoord.xy * scale - 0.5;\r\n    vec2 fp = floor(pp);\r\n    pp -= fp;\r\n    ivec2 f0 = ivec2(fp);\r\n    //    b c       12-tap grid around f (f = fp)\r\n    //  e f g h\r\n    //  i j k l\r\n    //    n o       (y offsets in GL axes; same formulas, one coordinate system for all taps)\r\n    vec3 bC = T(f0 + ivec2(0, -1)), cC = T(f0 + ivec2(1, -1));\r\n    vec3 eC = T(f0 + ivec2(-1, 0)), fC = T(f0), gC = T(f0 + ivec2(1, 0)), hC = T(f0 + ivec2(2, 0));\r\n    vec3 iC = T(f0 + ivec2(-1, 1)), jC = T(f0 + ivec2(0, 1)), kC = T(f0 + ivec2(1, 1)), lC = T(f0 + ivec2(2, 1));\r\n    vec3 nC = T(f0 + ivec2(0, 2)), oC = T(f0 + ivec2(1, 2));\r\n    float bL = L(bC), cL = L(cC), eL = L(eC), fL = L(fC), gL = L(gC), hL = L(hC);\r\n    float iL = L(iC), jL = L(jC), kL = L(kC), lL = L(lC), nL = L(nC), oL = L(oC);\r\n\r\n    vec2 dir = vec2(0.0); float len = 0.0;\r\n    easuSet(dir, len, (1.0 - pp.x) * (1.0 - pp.y), bL, eL, fL, gL, jL);\r\n    easuSet(dir, len, pp.x * (1.0 - pp.y),         cL, fL, gL, hL, kL);\r\n    easuSet(dir, len, (1.0 - pp.x) * pp.y,         fL, iL, jL, kL, nL);\r\n    easuSet(dir, len, pp.x * pp.y,                 gL, jL, kL, lL, oL);\r\n\r\n    vec2 dir2 = dir * dir;\r\n    float dirR = dir2.x + dir2.y;\r\n    bool zro = dirR < 1.0 / 32768.0;\r\n    dirR = zro ? 1.0 : inversesqrt(dirR);\r\n    dir.x = zro ? 1.0 : dir.x;\r\n    dir *= dirR;\r\n    len = len * 0.5; len *= len;\r\n    float stretch = (dir.x * dir.x + dir.y * dir.y) * rcp(max(abs(dir.x), abs(dir.y)));\r\n    vec2 len2 = vec2(1.0 + (stretch - 1.0) * len, 1.0 - 0.5 * len);\r\n    float lob = 0.5 + ((1.0 / 4.0 - 0.04) - 0.5) * len;\r\n    float clp = rcp(lob);\r\n\r\n    vec3 aC = vec3(0.0); float aW = 0.0;\r\n    easuTap(aC, aW, vec2( 0.0, -1.0) - pp, dir, len2, lob, clp, bC);\r\n    easuTap(aC, aW, vec2( 1.0, -1.0) - pp, dir, len2, lob, clp, cC);\r\n    easuTap(aC, aW, vec2(-1.0,  1.0) - pp, dir, len2, lob, clp, iC);\r\n    easuTap(aC, aW, vec2( 0.0,  1.0) - pp, dir, len2, lob, clp, jC);\r\n    easuTap(aC, aW, vec2( 0.0,  0.0) - pp, dir, len2, lob, clp, fC);\r\n    easuTap(aC, aW, vec2(-1.0,  0.0) - pp, dir, len2, lob, clp, eC);\r\n    easuTap(aC, aW, vec2( 1.0,  1.0) - pp, dir, len2, lob, clp, kC);\r\n    easuTap(aC, aW, vec2( 2.0,  1.0) - pp, dir, len2, lob, clp, lC);\r\n    easuTap(aC, aW, vec2( 2.0,  0.0) - pp, dir, len2, lob, clp, hC);\r\n    easuTap(aC, aW, vec2( 1.0,  0.0) - pp, dir, len2, lob, clp, gC);\r\n    easuTap(aC, aW, vec2( 1.0,  2.0) - pp, dir, len2, lob, clp, oC);\r\n    easuTap(aC, aW, vec2( 0.0,  2.0) - pp, dir, len2, lob, clp, nC);\r\n\r\n    vec3 mn4 = min(min(fC, gC), min(jC, kC));\r\n    vec3 mx4 = max(max(fC, gC), max(jC, kC));\r\n    outColor = vec4(min(mx4, max(mn4, aC / aW)), 1.0);\r\n}\r\n";
    // AMD FSR 1.0 RCAS.
    public const string FsrRcas = "#version 330 core\r\nuniform sampler2D inTex;\r\nuniform float sharp;\r\nlayout(location = 0) out vec4 outColor;\r\n\r\nfloat L(vec3 c) { return c.b * 0.5 + (c.r * 0.5 + c.g); }\r\n\r\nvoid main()\r\n{\r\n    ivec2 p = ivec2(gl_FragCoord.xy);\r\n    ivec2 mx = textureSize(inTex, 0) - 1;\r\n    vec3 b = texelFetch(inTex, clamp(p + ivec2(0, -1), ivec2(0), mx), 0).rgb;\r\n    vec3 d = texelFetch(inTex, clamp(p + ivec2(-1, 0), ivec2(0), mx), 0).rgb;\r\n    vec3 e = texelFetch(inTex, p, 0).rgb;\r\n    vec3 f = texelFetch(inTex, clamp(p + ivec2(1, 0), ivec2(0), mx), 0).rgb;\r\n    vec3 h = texelFetch(inTex, clamp(p + ivec2(0, 1), ivec2(0), mx), 0).rgb;\r\n\r\n    float bL = L(b), dL = L(d), eL = L(e), fL = L(f), hL = L(h);\r\n    float nz = 0.25 * bL + 0.25 * dL + 0.25 * fL + 0.25 * hL - eL;\r\n    float rng = max(max(max(bL, dL), max(eL, fL)), hL) - min(min(min(bL, dL), min(eL, fL)), hL);\r\n    nz = clamp(abs(nz) / max(rng, 1.0e-5), 0.0, 1.0);\r\n    nz = -0.5 * nz + 1.0;\r\n\r\n    vec3 mn4 = min(min(b, d), min(f, h));\r\n    vec3 mx4 = max(max(b, d), max(f, h));\r\n    vec3 hitMin = min(mn4, e) / max(4.0 * mx4, vec3(1.0e-5));\r\n    vec3 hitMax = (1.0 - max(mx4, e)) / min(4.0 * mn4 - 4.0, vec3(-1.0e-5));\r\n    vec3 lobeRGB = max(-hitMin, hitMax);\r\n    float lobe = max(-(0.25 - 1.0 / 16.0), min(max(max(lobeRGB.r, lobeRGB.g), lobeRGB.b), 0.0)) * sharp;\r\n    float rcpL = 1.0 / (4.0 * lobe + 1.0);\r\n    outColor = vec4(clamp((lobe * (b + d + h + f) + e) * rcpL, 0.0, 1.0), 1.0);\r\n}\r\n";
}
