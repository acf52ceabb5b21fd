// Stand-in of the game: the engine's render, shader and input classes (a GPU stand-in that keeps handles and counts and draws nothing), written from the add-on's calls.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;

namespace Vintagestory.Client.NoObf
{
    public class VAO : MeshRef
    {
        public int VaoId;
        public int VerticesCount, IndicesCount;
        public override void Dispose() => Disposed = true;
    }

    public class Shader : IShader
    {
        public EnumShaderType Type { get; }
        public string Code { get; set; }
        public Shader(EnumShaderType type) { Type = type; }
    }

    public abstract class ShaderProgramBase
    {
        public static ShaderProgramBase CurrentShaderProgram;
        public int ProgramId;
        public string PassName;
        public OrderedDictionary<string, UBORef> ubos = new OrderedDictionary<string, UBORef>();

        /// <summary>
        /// Only records this as the current program and binds its UBOs; the game's Use also makes
        /// the program active in OpenGL.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Use()
        {
            CurrentShaderProgram = this;
            foreach (var kv in ubos) kv.Value.Bind();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Stop()
        {
            foreach (var kv in ubos) kv.Value.Unbind();
            CurrentShaderProgram = null;
        }
    }

    public class ShaderProgram : ShaderProgramBase, IShaderProgram
    {
        static int nextId;
        public string AssetDomain { get; set; }
        public IShader VertexShader { get; set; }
        public IShader FragmentShader { get; set; }
        public bool Disposed;
        public readonly Dictionary<string, object> Uniforms = new Dictionary<string, object>();
        public readonly Dictionary<string, int> Textures = new Dictionary<string, int>();

        public bool Compile()
        {
            // No GLSL is compiled. The stub only checks that both sources are non-blank and hands
            // out an id, so shader errors never show here.
            if (string.IsNullOrWhiteSpace(VertexShader?.Code) || string.IsNullOrWhiteSpace(FragmentShader?.Code)) return false;
            if (ProgramId == 0) ProgramId = ++nextId;
            return true;
        }

        /// <summary>
        /// Uniforms and sampler textures are kept in these dictionaries for reading back, not sent
        /// to the GPU as in the game.
        /// </summary>
        public void Uniform(string uniformName, float value) => Uniforms[uniformName] = value;
        public void Uniform(string uniformName, float x, float y) => Uniforms[uniformName] = new[] { x, y };
        public void Uniform(string uniformName, Vec3f value) => Uniforms[uniformName] = new Vec3f(value.X, value.Y, value.Z);
        public void UniformMatrix(string uniformName, float[] matrix) => Uniforms[uniformName] = (float[])matrix.Clone();
        public void BindTexture2D(string samplerName, int textureId, int textureNumber) => Textures[samplerName] = textureId;
        public void Dispose() { Disposed = true; ProgramId = 0; }
    }

    /// <summary>Shader programs by name; file programs read assets/&lt;domain&gt;/shaders/&lt;name&gt;.vsh and .fsh.</summary>
    public class ShaderAPI : IShaderAPI
    {
        readonly IAssetManager assets;
        public readonly Dictionary<string, IShaderProgram> Programs = new Dictionary<string, IShaderProgram>();

        public ShaderAPI(IAssetManager assets) { this.assets = assets; }

        public IShaderProgram NewShaderProgram() => new ShaderProgram();
        public IShader NewShader(EnumShaderType shaderType) => new Shader(shaderType);

        public int RegisterMemoryShaderProgram(string name, IShaderProgram program)
        {
            ((ShaderProgram)program).PassName = name;
            Programs[name] = program;
            return Programs.Count;
        }

        public int RegisterFileShaderProgram(string name, IShaderProgram program)
        {
            string domain = program.AssetDomain ?? "game";
            program.VertexShader ??= NewShader(EnumShaderType.VertexShader);
            program.FragmentShader ??= NewShader(EnumShaderType.FragmentShader);
            program.VertexShader.Code = Read(domain, name + ".vsh");
            program.FragmentShader.Code = Read(domain, name + ".fsh");
            return RegisterMemoryShaderProgram(name, program);
        }

        string Read(string domain, string file)
        {
            var asset = assets?.TryGet(new AssetLocation(domain, "shaders/" + file));
            return asset?.Data == null ? null : Encoding.UTF8.GetString(asset.Data);
        }
    }

    /// <summary>The GPU stand-in: uploads, deletes, draws and frame buffers keep handles and counts.</summary>
    public class RenderAPIGame : IRenderAPI
    {
        readonly ICoreClientAPI capi;
        int nextHandle;
        public int MeshesUploaded, MeshesDeleted, MeshesAlive, DrawCalls, DrawnIndices, FrameBuffersCreated, FrameBuffersDestroyed;
        public bool Blend = true, DepthTest = true, CullFace = true;

        public FrustumCulling DefaultFrustumCuller { get; } = new FrustumCulling();
        public float[] CurrentProjectionMatrix { get; } = new float[16];
        public float[] CameraMatrixOriginf { get; } = new float[16];
        public int FrameWidth { get; set; } = 1280;
        public int FrameHeight { get; set; } = 720;
        public List<FrameBufferRef> FrameBuffers { get; } = new List<FrameBufferRef>();
        public FrameBufferRef CurrentFrameBuffer { get; set; }
        public float Yaw, Pitch;

        public RenderAPIGame(ICoreClientAPI capi)
        {
            this.capi = capi;
            FrameBuffers.Add(new FrameBufferRef { FboId = ++nextHandle, Width = FrameWidth, Height = FrameHeight, ColorTextureIds = new[] { ++nextHandle } });
            BeginFrame();
        }

        /// <summary>Called by the client each frame: sets the projection, the camera matrix (yaw, pitch) and the frustum at the player's camera.</summary>
        public void BeginFrame()
        {
            float f = 1f / MathF.Tan(70f * MathF.PI / 360f), near = 0.1f, far = 1500f;
            var p = CurrentProjectionMatrix;
            Array.Clear(p);
            p[0] = f * FrameHeight / FrameWidth; p[5] = f; p[10] = (far + near) / (near - far); p[11] = -1; p[14] = 2 * far * near / (near - far);
            float cy = MathF.Cos(Yaw), sy = MathF.Sin(Yaw), cp = MathF.Cos(Pitch), sp = MathF.Sin(Pitch);
            var pitch = new float[] { 1, 0, 0, 0, 0, cp, sp, 0, 0, -sp, cp, 0, 0, 0, 0, 1 };
            var yaw = new float[] { cy, 0, -sy, 0, 0, 1, 0, 0, sy, 0, cy, 0, 0, 0, 0, 1 };
            Mat4f.Mul(CameraMatrixOriginf, pitch, yaw);
            var cam = capi?.World?.Player?.Entity?.CameraPos ?? new Vec3d();
            DefaultFrustumCuller.CalcFrustumEquations(cam.X, cam.Y, cam.Z, CurrentProjectionMatrix, CameraMatrixOriginf);
        }

        public MeshRef UploadMesh(MeshData data)
        {
            MeshesUploaded++; MeshesAlive++;
            return new VAO { VaoId = ++nextHandle, VerticesCount = data.VerticesCount, IndicesCount = data.IndicesCount };
        }

        public MultiTextureMeshRef UploadMultiTextureMesh(MeshData data)
        {
            var ids = data.TextureIds ?? new int[0];
            var parts = ids.Length > 1 ? data.SplitByTextureId() : new[] { data };
            var refs = new MeshRef[parts.Length];
            for (int i = 0; i < parts.Length; i++) refs[i] = UploadMesh(parts[i]);
            return new MultiTextureMeshRef(refs, ids.Length > 1 ? ids : new[] { ids.Length > 0 ? ids[0] : 0 });
        }

        public void DeleteMesh(MeshRef vao)
        {
            if (vao == null || vao.Disposed) return;
            vao.Dispose();
            MeshesDeleted++; MeshesAlive--;
        }

        public void RenderMesh(MeshRef meshRef)
        {
            if (meshRef is not VAO vao || vao.Disposed) return;
            // Nothing is drawn, unlike the game: the stub only counts the draw call and its
            // indices.
            DrawCalls++;
            DrawnIndices += vao.IndicesCount;
        }

        public void RenderMultiTextureMesh(MultiTextureMeshRef mmr, string textureSampleName, int textureNumber = 0)
        {
            for (int i = 0; i < mmr.meshrefs.Length; i++)
            {
                (ShaderProgramBase.CurrentShaderProgram as ShaderProgram)?.BindTexture2D(textureSampleName, mmr.textureids[i], textureNumber);
                RenderMesh(mmr.meshrefs[i]);
            }
        }

        public FrameBufferRef CreateFrameBuffer(FramebufferAttrs fbAttrs)
        {
            // Makes no GPU frame buffer or texture. It only hands out handle numbers, one per
            // ColorAttachment0 attachment and one for the buffer, so other attachment types get no
            // id.
            FrameBuffersCreated++;
            var ids = new List<int>();
            foreach (var a in fbAttrs.Attachments ?? new FramebufferAttrsAttachment[0])
                if (a.AttachmentType == EnumFramebufferAttachment.ColorAttachment0) ids.Add(++nextHandle);
            return new FrameBufferRef { FboId = ++nextHandle, Width = fbAttrs.Width, Height = fbAttrs.Height, ColorTextureIds = ids.ToArray() };
        }

        public void DestroyFrameBuffer(FrameBufferRef frameBuffer)
        {
            if (frameBuffer.Disposed) return;
            frameBuffer.Disposed = true;
            FrameBuffersDestroyed++;
            if (CurrentFrameBuffer == frameBuffer) CurrentFrameBuffer = null;
        }

        public void GlToggleBlend(bool blend, EnumBlendMode blendMode = EnumBlendMode.Standard) => Blend = blend;
        public void GLEnableDepthTest() => DepthTest = true;
        public void GLDisableDepthTest() => DepthTest = false;
        public void GlEnableCullFace() => CullFace = true;
        public void GlDisableCullFace() => CullFace = false;
    }

    public class HotKey
    {
        public string Code, Name;
        public KeyCombination CurrentMapping;
        public HotkeyType KeyCategory;
        public ActionConsumable<KeyCombination> Handler;
    }

    public class InputAPI : IInputAPI
    {
        public readonly Dictionary<string, HotKey> HotKeys = new Dictionary<string, HotKey>();

        public void RegisterHotKey(string hotkeyCode, string name, GlKeys key, HotkeyType type = HotkeyType.CharacterControls, bool altPressed = false, bool ctrlPressed = false, bool shiftPressed = false)
        {
            HotKeys[hotkeyCode] = new HotKey
            {
                Code = hotkeyCode, Name = name, KeyCategory = type,
                CurrentMapping = new KeyCombination { KeyCode = (int)key, Alt = altPressed, Ctrl = ctrlPressed, Shift = shiftPressed }
            };
        }

        public void SetHotKeyHandler(string hotkeyCode, ActionConsumable<KeyCombination> handler)
        {
            if (HotKeys.TryGetValue(hotkeyCode, out var hk)) hk.Handler = handler;
        }

        /// <summary>Presses a registered hotkey; true when its handler took it.</summary>
        public bool TriggerHotKey(string code)
            => HotKeys.TryGetValue(code, out var hk) && hk.Handler != null && hk.Handler(hk.CurrentMapping);
    }
}
