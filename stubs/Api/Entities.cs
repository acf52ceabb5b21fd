// Stand-in of the game: entities and their behaviours, written from the add-on's calls.
using System;
using System.Collections.Generic;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;

namespace Vintagestory.API.Common.Entities
{
    public class EntityPos
    {
        public double X, Y, Z;
        public int Dimension;
        public double InternalY => Y + Dimension * 32768;
        public BlockPos AsBlockPos => new BlockPos((int)Math.Floor(X), (int)Math.Floor(Y), (int)Math.Floor(Z), Dimension);
    }

    public class EntityDespawnData
    {
    }

    public abstract class Entity
    {
        public ICoreAPI Api;
        public IWorldAccessor World;
        public long EntityId;
        public AssetLocation Code;
        public bool Alive = true;
        public bool IsRendered;
        public double FrustumSphereRadius = 1;
        public EntityPos Pos = new EntityPos();
        public Cuboidf SelectionBox;
        public Cuboidf CollisionBox;
        public SyncedTreeAttribute WatchedAttributes = new SyncedTreeAttribute();
        public IAnimationManager AnimManager;
        public List<EntityBehavior> SidedBehaviors = new List<EntityBehavior>();

        public T GetBehavior<T>() where T : EntityBehavior
        {
            foreach (var b in SidedBehaviors) if (b is T t) return t;
            return null;
        }

        public virtual void OnGameTick(float dt)
        {
            foreach (var b in SidedBehaviors) b.OnGameTick(dt);
        }

        public virtual void OnEntityDespawn(EntityDespawnData despawn)
        {
            foreach (var b in SidedBehaviors) b.OnEntityDespawn(despawn);
        }
    }
}

namespace Vintagestory.API.Common
{
    using Vintagestory.API.Common.Entities;

    public enum EnumGameMode { Guest, Survival, Creative, Spectator }

    public abstract class EntityBehavior
    {
        public Entity entity;
        protected EntityBehavior(Entity entity) { this.entity = entity; }
        public abstract string PropertyName();
        public virtual void OnGameTick(float deltaTime) { }
        public virtual void OnEntityDespawn(EntityDespawnData despawn) { }
    }

    public class EntityControls
    {
        public bool IsClimbing;
        public bool Sneak;
    }

    public class EntityAgent : Entity
    {
        public EntityControls Controls = new EntityControls();
        public ItemSlot RightHandItemSlot;
        public ItemSlot LeftHandItemSlot;

        public override void OnGameTick(float dt)
        {
            base.OnGameTick(dt);
            if (AnimManager == null) return;
            if (World?.Side == EnumAppSide.Server) AnimManager.OnServerTick(dt);
            Controls.IsClimbing = AnimManager.IsAnimationActive("climbup");
        }
    }

    public class EntityPlayer : EntityAgent
    {
        public string PlayerUID;
        public Vec3d CameraPos = new Vec3d();
        public IPlayer Player;
    }

    public class EntityItem : Entity
    {
    }

    public class CompositeTexture
    {
        public AssetLocation Base;
    }

    public class StepParentElementTo
    {
        public string ElementName;
    }

    public interface IWearableShapeSupplier
    {
    }

    public interface IAttachableToEntity
    {
        public static IAttachableToEntity FromCollectible(CollectibleObject cobj) => cobj as IAttachableToEntity;
    }

    public class CachedCuboidList
    {
        public List<Cuboidf> Cuboids = new List<Cuboidf>();

        public void Add(Cuboidf[] cuboids, int x, int y, int z, Block block = null)
        {
            if (cuboids == null) return;
            foreach (var c in cuboids) Cuboids.Add(new Cuboidf(c.X1 + x, c.Y1 + y, c.Z1 + z, c.X2 + x, c.Y2 + y, c.Z2 + z));
        }
    }

    public class CollisionTester
    {
        public BlockPos minPos = new BlockPos();
        public BlockPos maxPos = new BlockPos();
        public CachedCuboidList CollisionBoxList = new CachedCuboidList();
    }

    public class EntityBehaviorPassivePhysicsMultiBox : EntityBehavior
    {
        public EntityBehaviorPassivePhysicsMultiBox(Entity entity) : base(entity) { }
        public override string PropertyName() => "passivephysicsmultibox";
        public virtual bool AdjustCollisionBoxesToYaw(float dt, bool push, float newYaw) => true;
    }
}
