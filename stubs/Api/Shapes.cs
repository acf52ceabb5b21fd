// Stand-in of the game: shapes, assets and animation, written from the add-on's calls.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Newtonsoft.Json;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;

namespace Vintagestory.API.Common
{
    public interface IAsset
    {
        AssetLocation Location { get; }
        byte[] Data { get; }
        T ToObject<T>(JsonSerializerSettings settings = null);
    }

    public class ElementPose
    {
        public float translateX, translateY, translateZ;
        public float scaleX = 1, scaleY = 1, scaleZ = 1;
    }

    public class ShapeElement
    {
        [ThreadStatic] public static AssetLocation locationForLogging;
        public double[] From;
        public double[] To;
        public double[] RotationOrigin;
        public double ScaleX = 1, ScaleY = 1, ScaleZ = 1;
        public ShapeElement[] Children;

        /// <summary>
        /// Gives only a scale and translate matrix from tf. It ignores animVersion and the
        /// element's own From, RotationOrigin, rotations and scale, which the game's method builds
        /// into the matrix.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public float[] GetLocalTransformMatrix(int animVersion, float[] output = null, ElementPose tf = null)
        {
            output ??= new float[16];
            Array.Clear(output, 0, 16);
            output[0] = tf?.scaleX ?? 1;
            output[5] = tf?.scaleY ?? 1;
            output[10] = tf?.scaleZ ?? 1;
            output[12] = tf?.translateX ?? 0;
            output[13] = tf?.translateY ?? 0;
            output[14] = tf?.translateZ ?? 0;
            output[15] = 1;
            return output;
        }
    }

    public class Shape
    {
        public ShapeElement[] Elements;

        public static Shape TryGet(ICoreAPI api, AssetLocation shapePath)
        {
            ShapeElement.locationForLogging = shapePath;
            var asset = api.Assets.TryGet(shapePath, true);
            return asset?.ToObject<Shape>();
        }
    }

    public class CompositeShape
    {
        public AssetLocation Base;
        public CompositeShape[] Overlays;
    }

    public class ModelTransform
    {
        public Vec3f Translation;
        public Vec3f Rotation;
        public Vec3f ScaleXYZ;

        public void EnsureDefaultValues()
        {
            Translation ??= new Vec3f();
            Rotation ??= new Vec3f();
            ScaleXYZ ??= new Vec3f(1, 1, 1);
        }
    }

    public class AnimationMetaData
    {
        public bool TriggeredByServer;
    }

    public interface IAnimationManager
    {
        bool IsAnimationActive(params string[] anims);
        void OnServerTick(float dt);
    }

    public class AnimationManager : IAnimationManager
    {
        protected Entity entity;
        public Dictionary<string, AnimationMetaData> ActiveAnimationsByAnimCode = new Dictionary<string, AnimationMetaData>();
        public bool AnimationsDirty;

        public virtual void Init(ICoreAPI api, Entity entity) { this.entity = entity; }

        public bool IsAnimationActive(params string[] anims) => anims.Any(a => ActiveAnimationsByAnimCode.ContainsKey(a));

        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void OnClientFrame(float dt)
        {
            // Neither this nor OnServerTick steps any animation as the game's manager does; each
            // only sets AnimationsDirty.
            AnimationsDirty = ActiveAnimationsByAnimCode.Any(kv => !kv.Value.TriggeredByServer);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void OnServerTick(float dt)
        {
            AnimationsDirty = ActiveAnimationsByAnimCode.Any(kv => kv.Value.TriggeredByServer);
        }
    }
}
