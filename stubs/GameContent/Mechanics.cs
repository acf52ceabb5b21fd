// Stand-in of the game: mechanical power renderers (keep their devices, draw nothing), written from the add-on's calls.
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

        protected virtual void UpdateLightAndTransformMatrix(int index, Vec3f distToCamera, float rotation, IMechanicalPowerRenderable dev) { }

        public virtual void OnRenderFrame(float deltaTime, EnumRenderStage stage)
        {
            if (renderedDevices.Count > 0) UpdateCustomFloatBuffer();
        }

        public virtual void Dispose() => renderedDevices.Clear();
    }

    public class GenericMechBlockRenderer : MechBlockRenderer { }
    public class AngledGearsBlockRenderer : MechBlockRenderer { }
    public class AngledCageGearRenderer : MechBlockRenderer { }
    public class TransmissionBlockRenderer : MechBlockRenderer { }
    public class ClutchBlockRenderer : MechBlockRenderer { }
    public class CreativeRotorRenderer : MechBlockRenderer { }
}
