// Stand-in of the game: entity helpers, behaviours and mod systems of game content, written from the add-on's calls.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;

namespace Vintagestory.GameContent
{
    /// <summary>A creature's speech: each syllable is a sliding-pitch sound that stops after a short while.</summary>
    public class EntityTalkUtil
    {
        class Syllable : ILoadedSound { public float SecondsLeft = 0.3f; }

        protected Entity entity;
        protected List<ILoadedSound> slidingPitchSounds = new List<ILoadedSound>();
        protected List<ILoadedSound> stoppedSlidingSounds = new List<ILoadedSound>();

        public EntityTalkUtil(ICoreClientAPI capi, Entity atEntity)
        {
            entity = atEntity;
            capi.Event.RegisterRenderer(new DummyRenderer { action = OnRenderTick }, EnumRenderStage.Before, "talkfasttick");
        }

        /// <summary>
        /// This takes no talk type and plays no sound. Each call only queues three silent entries,
        /// and OnRenderTick drops each one 0.3 s later. The game's talk loads and plays real
        /// sounds.
        /// </summary>
        public void Talk() { for (int i = 0; i < 3; i++) slidingPitchSounds.Add(new Syllable()); }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void OnRenderTick(float dt)
        {
            foreach (var sound in slidingPitchSounds)
                if (sound is Syllable s && (s.SecondsLeft -= dt) <= 0 && !stoppedSlidingSounds.Contains(s)) stoppedSlidingSounds.Add(s);
            foreach (var sound in stoppedSlidingSounds) slidingPitchSounds.Remove(sound);
        }
    }

    /// <summary>A trader: on the client it says something every two seconds.</summary>
    public class EntityTrader : EntityAgent
    {
        public EntityTalkUtil talkUtil;
        float sinceTalk;

        public override void OnGameTick(float dt)
        {
            base.OnGameTick(dt);
            if (!(Api is ICoreClientAPI capi)) return;
            talkUtil ??= new EntityTalkUtil(capi, this);
            if ((sinceTalk += dt) < 2) return;
            sinceTalk = 0;
            talkUtil.Talk();
        }
    }

    /// <summary>A boat: its collision boxes follow its yaw each tick.</summary>
    public class EntityBoat : Entity
    {
        public float Yaw;

        public override void OnGameTick(float dt)
        {
            base.OnGameTick(dt);
            GetBehavior<EntityBehaviorPassivePhysicsMultiBox>()?.AdjustCollisionBoxesToYaw(dt, true, Yaw);
        }
    }

    public abstract class EntityBehaviorContainer : EntityBehavior
    {
        protected InWorldContainer container = new InWorldContainer();
        public abstract InventoryBase Inventory { get; }

        protected EntityBehaviorContainer(Entity entity) : base(entity) { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected void Inventory_SlotModified(int slotid) => inventoryModified();

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected virtual void inventoryModified() => loadInv();

        public virtual void loadInv()
        {
            container.Inventory = Inventory;
            container.FromTreeAttributes(entity.WatchedAttributes, entity.World);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void OnTesselation(ref Shape entityShape, string shapePathForLogging, ref bool shapeIsCloned, ref string[] willDeleteElements)
        {
            if (Inventory == null) return;
            foreach (var slot in Inventory)
            {
                if (slot.Empty) continue;
                entityShape = addGearToShape(entity.Api, entity, null, entityShape, slot.Itemstack, IAttachableToEntity.FromCollectible(slot.Itemstack.Collectible), "", shapePathForLogging, ref willDeleteElements, null, null);
            }
        }

        /// <summary>Loads the gear's shape; the stand-in does not step-parent its elements onto the entity shape.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected Shape addGearToShape(ICoreAPI api, Entity entity, ITextureAtlasAPI targetAtlas, Shape entityShape, ItemStack stack, IAttachableToEntity iatta, string slotCode, string shapePathForLogging, ref string[] willDeleteElements, IDictionary<string, CompositeTexture> textures, Dictionary<string, StepParentElementTo> stepParents)
        {
            var gear = (stack.Collectible as Item)?.Shape?.Base;
            if (gear != null) Shape.TryGet(api, gear.Clone().WithPathPrefixOnce("shapes/").WithPathAppendixOnce(".json"));
            return entityShape;
        }
    }

    /// <summary>On the client it draws the entity's selection boxes after the transparent stage.</summary>
    public class EntityBehaviorSelectionBoxes : EntityBehavior, IRenderer
    {
        public bool debug;
        bool registered;
        public EntityBehaviorSelectionBoxes(Entity entity) : base(entity) { }
        public override string PropertyName() => "selectionboxes";

        public override void OnGameTick(float deltaTime)
        {
            if (registered || !(entity.Api is ICoreClientAPI capi)) return;
            registered = true;
            capi.Event.RegisterRenderer(this, EnumRenderStage.AfterOIT, "selectionboxes");
        }

        public double RenderOrder => 1;
        public int RenderRange => 24;
        public void OnRenderFrame(float deltaTime, EnumRenderStage stage) { }
        public void Dispose() { }
    }

    public class EntityBehaviorRopeTieable : EntityBehavior
    {
        public EntityBehaviorRopeTieable(Entity entity) : base(entity) { }
        public override string PropertyName() => "ropetieable";
    }

    public class ModSystemRifts : ModSystem
    {
        public event System.Func<Vintagestory.API.MathTools.Vec3d, bool> OnTrySpawnRift;
    }
}
