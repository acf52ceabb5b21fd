// Stand-in of the game: block renderers of game content (draw nothing, keep their state), written from the add-on's calls.
using System;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;

namespace Vintagestory.GameContent
{
    public class FirepitContentsRenderer : IRenderer
    {
        protected ICoreClientAPI capi;
        protected BlockPos pos;
        protected MultiTextureMeshRef meshref;
        protected ModelTransform defaultTransform = new ModelTransform();
        public IRenderer contentStackRenderer;
        public ItemStack ContentStack;
        public ModelTransform Transform;
        public double RenderOrder => 0.5;
        public int RenderRange => 48;

        public FirepitContentsRenderer(ICoreClientAPI capi, BlockPos pos) { this.capi = capi; this.pos = pos; }

        /// <summary>Builds the mesh of the stack lying in the fire (one quad in the stand-in).</summary>
        public void SetContents(ItemStack newContentStack, ModelTransform transform)
        {
            meshref?.Dispose();
            meshref = null;
            ContentStack = newContentStack;
            Transform = transform ?? defaultTransform;
            if (newContentStack == null) return;
            var mesh = new MeshData(4, 6);
            mesh.AddVertex(0, 0, 0, 0, 0); mesh.AddVertex(1, 0, 0, 1, 0); mesh.AddVertex(1, 0, 1, 1, 1); mesh.AddVertex(0, 0, 1, 0, 1);
            mesh.AddIndices(new[] { 0, 1, 2, 0, 2, 3 });
            meshref = capi.Render.UploadMultiTextureMesh(mesh);
        }

        public void OnRenderFrame(float deltaTime, EnumRenderStage stage)
        {
            if (meshref != null && !meshref.Disposed) capi.Render.RenderMultiTextureMesh(meshref, "tex");
        }

        public void Dispose() => meshref?.Dispose();
    }

    /// <summary>An animated block (a quern, a bellows): on the client its AnimatableRenderer draws it in the opaque and both shadow stages.</summary>
    public class BEBehaviorAnimatable : BlockEntityBehavior
    {
        static readonly EnumRenderStage[] Stages = { EnumRenderStage.Opaque, EnumRenderStage.ShadowFar, EnumRenderStage.ShadowNear };
        AnimatableRenderer renderer;

        public BEBehaviorAnimatable(BlockEntity blockentity) : base(blockentity) { }

        public override void Initialize(ICoreAPI api)
        {
            base.Initialize(api);
            if (!(api is ICoreClientAPI capi)) return;
            var mesh = new MeshData(24, 36);
            for (int face = 0; face < 6; face++) Vintagestory.Client.NoObf.ChunkTesselator.AddCubeFace(mesh, 0, 0, 0, face);
            var pos = Blockentity.Pos;
            renderer = new AnimatableRenderer(capi, new Vec3d(pos.X, pos.Y, pos.Z), capi.Render.UploadMesh(mesh));
            foreach (var stage in Stages) capi.Event.RegisterRenderer(renderer, stage, "animatable");
        }

        public void OnBlockGone()
        {
            if (renderer == null) return;
            foreach (var stage in Stages) ((ICoreClientAPI)Api).Event.UnregisterRenderer(renderer, stage);
            renderer.Dispose();
            renderer = null;
        }
    }

    public class GroundStorageRenderer : IRenderer
    {
        protected BlockEntity groundStorage;
        protected float accumDelta;
        public double RenderOrder => 0.5;
        public int RenderRange => 48;
        public void OnRenderFrame(float deltaTime, EnumRenderStage stage) { accumDelta += deltaTime; }
        public void Dispose() { }
    }

    public class IngotMoldRenderer : IRenderer
    {
        protected BlockPos pos;
        public double RenderOrder => 0.5;
        public int RenderRange => 24;
        public void OnRenderFrame(float deltaTime, EnumRenderStage stage) { }
        public void Dispose() { }
    }

    public class ToolMoldRenderer : IRenderer
    {
        protected BlockPos pos;
        public double RenderOrder => 0.5;
        public int RenderRange => 24;
        public void OnRenderFrame(float deltaTime, EnumRenderStage stage) { }
        public void Dispose() { }
    }

    public class BloomeryContentsRenderer : IRenderer
    {
        protected BlockPos pos;
        public double RenderOrder => 0.5;
        public int RenderRange => 24;
        public void OnRenderFrame(float deltaTime, EnumRenderStage stage) { }
        public void Dispose() { }
    }

    public class FruitpressContentsRenderer : IRenderer
    {
        protected BlockPos pos;
        public double RenderOrder => 0.5;
        public int RenderRange => 24;
        public void OnRenderFrame(float deltaTime, EnumRenderStage stage) { }
        public void Dispose() { }
    }

    public class ResonatorRenderer : IRenderer
    {
        protected BlockPos pos;
        public double RenderOrder => 0.5;
        public int RenderRange => 24;
        public void OnRenderFrame(float deltaTime, EnumRenderStage stage) { }
        public void Dispose() { }
    }

    public class AnvilPartRenderer : IRenderer
    {
        protected BlockEntity beAnvil;
        public double RenderOrder => 0.5;
        public int RenderRange => 24;
        public void OnRenderFrame(float deltaTime, EnumRenderStage stage) { }
        public void Dispose() { }
    }

    public class BlockEntitySignRenderer : IRenderer
    {
        protected BlockPos pos;
        protected LoadedTexture loadedTexture;
        public double RenderOrder => 0.5;
        public int RenderRange => 24;
        public virtual void OnRenderFrame(float deltaTime, EnumRenderStage stage) { }
        public void Dispose() => loadedTexture?.Dispose();
    }

    public class ChestLabelRenderer : BlockEntitySignRenderer
    {
        public override void OnRenderFrame(float deltaTime, EnumRenderStage stage) { }
    }

    public class BlockEntitySignPostRenderer : IRenderer
    {
        protected BlockPos pos;
        public double RenderOrder => 0.5;
        public int RenderRange => 24;
        public void OnRenderFrame(float deltaTime, EnumRenderStage stage) { }
        public void Dispose() { }
    }

    /// <summary>Poses the entity's animation each frame it is drawn.</summary>
    public class EntityShapeRenderer : EntityRenderer
    {
        public EntityShapeRenderer(Entity entity, ICoreClientAPI api) : base(entity, api) { }

        public override void DoRender3DOpaque(float dt, bool isShadowPass)
        {
            if (!isShadowPass) (entity.AnimManager as AnimationManager)?.OnClientFrame(dt);
        }

        /// <summary>
        /// The body is empty, so onMeshDataReady is never called, whereas the game's renderer
        /// tesselates the entity's shape and hands the mesh to that callback.
        /// </summary>
        public virtual void TesselateShape(Action<MeshData> onMeshDataReady, string[] overrideSelectiveElements = null) { }
    }

    public class CookingRecipe
    {
        /// <summary>
        /// This always returns false, so no recipe ever matches here, whereas the game's recipe
        /// compares the given stacks with its ingredients.
        /// </summary>
        public bool Matches(ItemStack[] inputStacks) => false;
    }

    public class MealMeshCache : ModSystem
    {
        // The stand-in has no meal shapes, so there is no mesh to hand out; while an ingredient is not resolved yet the chunk has to be tessellated again.
        public MultiTextureMeshRef GetOrCreateMealInContainerMeshRef(Block containerBlock, CookingRecipe forRecipe, ItemStack[] contentStacks, Vec3f foodTranslate = null)
        {
            if (contentStacks != null && Array.Exists(contentStacks, s => s != null && s.Collectible == null)) throw new RetryTesselationException();
            return null;
        }
    }
}
