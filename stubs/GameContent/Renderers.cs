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
        protected BlockPos pos;
        protected MultiTextureMeshRef meshref;
        protected ModelTransform defaultTransform = new ModelTransform();
        public IRenderer contentStackRenderer;
        public ItemStack ContentStack;
        public ModelTransform Transform;
        public double RenderOrder => 0.5;
        public int RenderRange => 48;

        public void SetContents(ItemStack newContentStack, ModelTransform transform)
        {
            meshref?.Dispose();
            meshref = null;
            ContentStack = newContentStack;
            Transform = transform ?? defaultTransform;
        }

        public void OnRenderFrame(float deltaTime, EnumRenderStage stage) { }
        public void Dispose() => meshref?.Dispose();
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

    public class EntityShapeRenderer : EntityRenderer
    {
        public EntityShapeRenderer(Entity entity, ICoreClientAPI api) : base(entity, api) { }

        public virtual void TesselateShape(Action<MeshData> onMeshDataReady, string[] overrideSelectiveElements = null) { }
    }

    public class CookingRecipe { }

    public class MealMeshCache : ModSystem
    {
        // The stand-in has no meal shapes, so there is no mesh to hand out.
        public MultiTextureMeshRef GetOrCreateMealInContainerMeshRef(Block containerBlock, CookingRecipe forRecipe, ItemStack[] contentStacks, Vec3f foodTranslate = null) => null;
    }
}
