// Stand-in of the game: render api, frustum culler, shaders, frame buffers and entity/animatable renderers, written from the add-on's calls.
using System;
using System.Collections.Generic;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;

namespace Vintagestory.API.Client
{
    /// <summary>
    /// Only one mode here; the game's blend mode enum has several more, such as additive blending.
    /// </summary>
    public enum EnumBlendMode { Standard }

    /// <summary>
    /// Only two buffers here; the game's frame buffer enum lists many more, such as the one for the
    /// transparent pass.
    /// </summary>
    public enum EnumFrameBuffer { Default, Primary }

    public enum EnumFramebufferAttachment { ColorAttachment0 }

    public enum EnumTexturePixelFormat { Rgba }

    public enum EnumTextureInternalFormat { Rgba8 }

    public enum EnumTextureFilter { Nearest }

    public enum EnumShaderType { VertexShader, FragmentShader }

    public class RawTexture
    {
        public int Width, Height;
        public EnumTexturePixelFormat PixelFormat;
        public EnumTextureInternalFormat PixelInternalFormat;
        public EnumTextureFilter MinFilter, MagFilter;
    }

    public class FramebufferAttrsAttachment
    {
        public EnumFramebufferAttachment AttachmentType;
        public RawTexture Texture;
    }

    public class FramebufferAttrs
    {
        public string Name;
        public int Width, Height;
        public FramebufferAttrsAttachment[] Attachments;
        public FramebufferAttrs(string name, int width, int height) { Name = name; Width = width; Height = height; }
    }

    public class FrameBufferRef
    {
        public int FboId;
        public int Width, Height;
        public int[] ColorTextureIds;
        public bool Disposed;
    }

    public class UBORef
    {
        public int Binds;
        /// <summary>
        /// Bind only counts calls and Unbind does nothing in this stub, while the game's uniform
        /// buffer reference binds the buffer on the graphics card.
        /// </summary>
        public void Bind() => Binds++;
        public void Unbind() { }
    }

    /// <summary>Six planes (a, b, c, d) of the view frustum, in coordinates relative to the camera.</summary>
    public class FrustumCulling
    {
        public int shadowRangeX = 64, shadowRangeZ = 64;
        readonly double[] planes = new double[24];
        double camX, camY, camZ;

        public void CalcFrustumEquations(double cameraX, double cameraY, double cameraZ, float[] projectionMatrix, float[] modelViewMatrix)
        {
            camX = cameraX; camY = cameraY; camZ = cameraZ;
            var m = Mat4f.Mul(new float[16], projectionMatrix, modelViewMatrix);
            for (int p = 0; p < 6; p++)
            {
                int row = p / 2;
                double sign = p % 2 == 0 ? 1 : -1;
                double a = m[3] + sign * m[row], b = m[7] + sign * m[4 + row], c = m[11] + sign * m[8 + row], d = m[15] + sign * m[12 + row];
                double len = Math.Sqrt(a * a + b * b + c * c);
                planes[p * 4] = a / len; planes[p * 4 + 1] = b / len; planes[p * 4 + 2] = c / len; planes[p * 4 + 3] = d / len;
            }
        }

        public bool SphereInFrustum(double x, double y, double z, double radius)
        {
            double rx = x - camX, ry = y - camY, rz = z - camZ;
            for (int p = 0; p < 6; p++)
                if (planes[p * 4] * rx + planes[p * 4 + 1] * ry + planes[p * 4 + 2] * rz + planes[p * 4 + 3] <= -radius) return false;
            return true;
        }
    }

    public interface IRenderAPI
    {
        FrustumCulling DefaultFrustumCuller { get; }
        float[] CurrentProjectionMatrix { get; }
        float[] CameraMatrixOriginf { get; }
        int FrameWidth { get; }
        int FrameHeight { get; }
        List<FrameBufferRef> FrameBuffers { get; }
        FrameBufferRef CurrentFrameBuffer { get; set; }
        MeshRef UploadMesh(MeshData data);
        MultiTextureMeshRef UploadMultiTextureMesh(MeshData data);
        void DeleteMesh(MeshRef vao);
        void RenderMesh(MeshRef meshRef);
        void RenderMultiTextureMesh(MultiTextureMeshRef mmr, string textureSampleName, int textureNumber = 0);
        FrameBufferRef CreateFrameBuffer(FramebufferAttrs fbAttrs);
        void DestroyFrameBuffer(FrameBufferRef frameBuffer);
        void GlToggleBlend(bool blend, EnumBlendMode blendMode = EnumBlendMode.Standard);
        void GLEnableDepthTest();
        void GLDisableDepthTest();
        void GlEnableCullFace();
        void GlDisableCullFace();
    }

    public interface IShader
    {
        EnumShaderType Type { get; }
        string Code { get; set; }
    }

    public interface IShaderProgram : IDisposable
    {
        string AssetDomain { get; set; }
        IShader VertexShader { get; set; }
        IShader FragmentShader { get; set; }
        bool Compile();
        void Use();
        void Stop();
        void Uniform(string uniformName, float value);
        void Uniform(string uniformName, float x, float y);
        void Uniform(string uniformName, Vec3f value);
        void UniformMatrix(string uniformName, float[] matrix);
        void BindTexture2D(string samplerName, int textureId, int textureNumber);
    }

    public interface IShaderAPI
    {
        IShaderProgram NewShaderProgram();
        IShader NewShader(EnumShaderType shaderType);
        int RegisterFileShaderProgram(string name, IShaderProgram program);
        int RegisterMemoryShaderProgram(string name, IShaderProgram program);
    }

    public abstract class EntityRenderer
    {
        public Entity entity;
        protected ICoreClientAPI capi;

        protected EntityRenderer(Entity entity, ICoreClientAPI capi) { this.entity = entity; this.capi = capi; }

        public virtual void DoRender3DOpaque(float dt, bool isShadowPass) { }
        public virtual void DoRender3DOpaqueBatched(float dt, bool isShadowPass) { }
        public virtual void DoRender3DAfterOIT(float dt, bool isShadowPass) { }
    }

    public class AnimatableRenderer : IRenderer
    {
        protected ICoreClientAPI capi;
        protected Vec3d pos;
        protected MeshRef meshref;
        public bool ShouldRender = true;
        public float ScaleX = 1, ScaleY = 1, ScaleZ = 1;
        public float[] CustomTransform;
        public float[] ModelMat;

        public AnimatableRenderer(ICoreClientAPI capi, Vec3d pos, MeshRef meshref) { this.capi = capi; this.pos = pos; this.meshref = meshref; }

        public double RenderOrder => 1;
        public int RenderRange => 99;

        /// <summary>
        /// The stub builds only a scale-and-translate matrix relative to the camera and issues
        /// RenderMesh. It binds no shader and applies no animation pose, both of which the game's
        /// animatable renderer does before drawing.
        /// </summary>
        public void OnRenderFrame(float deltaTime, EnumRenderStage stage)
        {
            if (!ShouldRender || meshref == null || meshref.Disposed) return;
            float[] m = new float[16];
            m[0] = ScaleX; m[5] = ScaleY; m[10] = ScaleZ; m[15] = 1;
            var cam = capi.World.Player?.Entity?.CameraPos ?? new Vec3d();
            m[12] = (float)(pos.X - cam.X); m[13] = (float)(pos.Y - cam.Y); m[14] = (float)(pos.Z - cam.Z);
            ModelMat = CustomTransform != null ? Mat4f.Mul(m, m, CustomTransform) : m;
            capi.Render.RenderMesh(meshref);
        }

        public void Dispose() => meshref?.Dispose();
    }
}
