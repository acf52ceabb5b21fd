// Stand-in of the game: mechanical power blocks and their renderers (keep their devices, draw nothing), written from the add-on's calls.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace Vintagestory.GameContent.Mechanics
{
    public interface IMechanicalPowerRenderable
    {
        BlockPos Position { get; }
        float AngleRad { get; }
        CompositeShape Shape { get; }
    }

    public abstract class MechBlockRenderer : IRenderer
    {
        protected ICoreClientAPI capi;
        protected Dictionary<BlockPos, IMechanicalPowerRenderable> renderedDevices = new Dictionary<BlockPos, IMechanicalPowerRenderable>();
        protected int quantityBlocks;
        protected Vec3f tmp = new Vec3f();
        public double RenderOrder => 0.5;
        public int RenderRange => 24;

        protected MechBlockRenderer(ICoreClientAPI capi) { this.capi = capi; }

        public void AddDevice(IMechanicalPowerRenderable dev) => renderedDevices[dev.Position] = dev;
        public void RemoveDevice(IMechanicalPowerRenderable dev) => renderedDevices.Remove(dev.Position);

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected virtual void UpdateCustomFloatBuffer()
        {
            var cam = capi.World.Player.Entity.CameraPos;
            quantityBlocks = 0;
            foreach (var dev in renderedDevices.Values)
            {
                tmp.Set((float)(dev.Position.X - cam.X), (float)(dev.Position.InternalY - cam.Y), (float)(dev.Position.Z - cam.Z));
                UpdateLightAndTransformMatrix(quantityBlocks++, tmp, dev.AngleRad % GameMath.TWOPI, dev);
            }
        }

        /// <summary>
        /// Empty here, so no device is ever drawn, whereas the game's renderer writes each device's
        /// light and transform into the buffer it draws from.
        /// </summary>
        protected virtual void UpdateLightAndTransformMatrix(int index, Vec3f distToCamera, float rotation, IMechanicalPowerRenderable dev) { }

        public virtual void OnRenderFrame(float deltaTime, EnumRenderStage stage)
        {
            if (renderedDevices.Count > 0) UpdateCustomFloatBuffer();
        }

        public virtual void Dispose() => renderedDevices.Clear();
    }

    public class GenericMechBlockRenderer : MechBlockRenderer { public GenericMechBlockRenderer(ICoreClientAPI capi) : base(capi) { } }
    public class AngledGearsBlockRenderer : MechBlockRenderer { public AngledGearsBlockRenderer(ICoreClientAPI capi) : base(capi) { } }
    public class AngledCageGearRenderer : MechBlockRenderer { public AngledCageGearRenderer(ICoreClientAPI capi) : base(capi) { } }
    public class TransmissionBlockRenderer : MechBlockRenderer { public TransmissionBlockRenderer(ICoreClientAPI capi) : base(capi) { } }
    public class ClutchBlockRenderer : MechBlockRenderer { public ClutchBlockRenderer(ICoreClientAPI capi) : base(capi) { } }
    public class CreativeRotorRenderer : MechBlockRenderer { public CreativeRotorRenderer(ICoreClientAPI capi) : base(capi) { } }

    /// <summary>An axle turning at a constant speed; on the client it is drawn by the one shared axle renderer.</summary>
    public class BEBehaviorMPAxle : BlockEntityBehavior, IMechanicalPowerRenderable
    {
        static readonly ConditionalWeakTable<ICoreClientAPI, GenericMechBlockRenderer> renderers = new ConditionalWeakTable<ICoreClientAPI, GenericMechBlockRenderer>();
        GenericMechBlockRenderer renderer;

        public BEBehaviorMPAxle(BlockEntity blockentity) : base(blockentity) { }

        public BlockPos Position => Blockentity.Pos;
        /// <summary>
        /// This follows world time alone, at one radian per second, so 3500 ms elapsed gives 3.5
        /// rad. The game's axle takes its angle from its mechanical network.
        /// </summary>
        public float AngleRad => Api.World.ElapsedMilliseconds / 1000f;
        public CompositeShape Shape { get; } = new CompositeShape { Base = new AssetLocation("game:block/wood/mechanics/axle") };

        public override void Initialize(ICoreAPI api)
        {
            base.Initialize(api);
            if (!(api is ICoreClientAPI capi)) return;
            renderer = renderers.GetValue(capi, c =>
            {
                var r = new GenericMechBlockRenderer(c);
                c.Event.RegisterRenderer(r, EnumRenderStage.Opaque, "mechnetwork");
                return r;
            });
            renderer.AddDevice(this);
        }

        public void OnBlockGone() => renderer?.RemoveDevice(this);
    }
}
