// Stand-in of the game: mesh data, custom mesh parts, mesh refs and tessellation interfaces, written from the add-on's calls.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace Vintagestory.API.Client
{
    public enum EnumDrawType { Empty, Cube, JSON }

    public enum EnumChunkRenderPass { Opaque }

    public interface ITerrainMeshPool
    {
        void AddMeshData(MeshData data, int lodlevel = 1);
    }

    public interface ITesselatorAPI { }

    public abstract class MeshRef : IDisposable
    {
        public bool Disposed { get; protected set; }
        public abstract void Dispose();
    }

    public class MultiTextureMeshRef : IDisposable
    {
        public MeshRef[] meshrefs;
        public int[] textureids;
        public bool Disposed { get; private set; }

        public MultiTextureMeshRef(MeshRef[] meshrefs, int[] textureids) { this.meshrefs = meshrefs; this.textureids = textureids; }

        public void Dispose()
        {
            foreach (var m in meshrefs) m.Dispose();
            Disposed = true;
        }
    }

    public class LoadedTexture : IDisposable
    {
        public int TextureId;
        /// <summary>
        /// Only clears TextureId; the game's LoadedTexture also deletes the texture on the GPU.
        /// </summary>
        public void Dispose() => TextureId = 0;
    }

    public interface ITextureAtlasAPI
    {
        List<LoadedTexture> AtlasTextures { get; }
        float SubPixelPaddingX { get; }
        float SubPixelPaddingY { get; }
    }

    public abstract class CustomMeshDataPart<T>
    {
        public T[] Values;
        public int Count;
        public int[] InterleaveSizes;
        public int[] InterleaveOffsets;
        public int InterleaveStride;
        public bool Instanced;
        public bool StaticDraw = true;
        public int BaseOffset;
        private bool customAllocationSize;
        private int allocationSize;

        public int AllocationSize => customAllocationSize ? allocationSize : (Values?.Length ?? 0);

        public void SetAllocationSize(int size)
        {
            customAllocationSize = true;
            allocationSize = size;
        }

        protected void CopyTo(CustomMeshDataPart<T> dst)
        {
            dst.Values = (T[])Values?.Clone();
            dst.Count = Count;
            dst.InterleaveSizes = (int[])InterleaveSizes?.Clone();
            dst.InterleaveOffsets = (int[])InterleaveOffsets?.Clone();
            dst.InterleaveStride = InterleaveStride;
            dst.Instanced = Instanced;
            dst.StaticDraw = StaticDraw;
            dst.BaseOffset = BaseOffset;
            dst.customAllocationSize = customAllocationSize;
            dst.allocationSize = allocationSize;
        }

        public void Add(T value)
        {
            Values ??= new T[4];
            if (Count >= Values.Length) Array.Resize(ref Values, Values.Length * 2);
            Values[Count++] = value;
        }
    }

    public class CustomMeshDataPartInt : CustomMeshDataPart<int>
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public CustomMeshDataPartInt Clone() { var c = new CustomMeshDataPartInt(); CopyTo(c); return c; }
    }

    public class CustomMeshDataPartFloat : CustomMeshDataPart<float>
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public CustomMeshDataPartFloat Clone() { var c = new CustomMeshDataPartFloat(); CopyTo(c); return c; }
    }

    /// <summary>Vertex arrays (xyz, Uv, Rgba, Flags, Normals) and per-face arrays (one entry per 4 vertices).</summary>
    public class MeshData
    {
        public float[] xyz;
        public float[] Uv;
        public byte[] Rgba;
        public int[] Flags;
        public int[] Normals;
        public int[] Indices;
        public int VerticesCount;
        public int IndicesCount;

        public byte[] XyzFaces;
        public int XyzFacesCount;
        public byte[] ClimateColorMapIds;
        public byte[] SeasonColorMapIds;
        public int ColorMapIdsCount;
        public short[] RenderPassesAndExtraBits;
        public int RenderPassCount;
        public int[] TextureIds;
        public byte[] TextureIndices;
        public int TextureIndicesCount;

        public CustomMeshDataPartInt CustomInts;
        public CustomMeshDataPartFloat CustomFloats;

        public int FlagsCount => Flags == null ? 0 : VerticesCount;

        public MeshData(int capacityVertices, int capacityIndices, bool withNormals = false, bool withUv = true, bool withRgba = true, bool withFlags = true)
        {
            capacityVertices = Math.Max(capacityVertices, 4);
            xyz = new float[capacityVertices * 3];
            if (withNormals) Normals = new int[capacityVertices];
            if (withUv) Uv = new float[capacityVertices * 2];
            if (withRgba) Rgba = new byte[capacityVertices * 4];
            if (withFlags) Flags = new int[capacityVertices];
            Indices = new int[Math.Max(capacityIndices, 6)];
            TextureIds = new int[0];
            TextureIndices = new byte[FaceCapacity];
        }

        int VertexCapacity => xyz.Length / 3;
        int FaceCapacity => Math.Max(1, VertexCapacity / 4);

        public MeshData WithXyzFaces() { XyzFaces = new byte[FaceCapacity]; return this; }

        public MeshData WithColorMaps()
        {
            ClimateColorMapIds = new byte[FaceCapacity];
            SeasonColorMapIds = new byte[FaceCapacity];
            return this;
        }

        public MeshData WithRenderpasses() { RenderPassesAndExtraBits = new short[FaceCapacity]; return this; }

        void GrowVertices(int needed)
        {
            int cap = VertexCapacity;
            if (needed <= cap) return;
            cap = Math.Max(cap, 4);
            while (cap < needed) cap *= 2;
            Array.Resize(ref xyz, cap * 3);
            if (Normals != null) Array.Resize(ref Normals, cap);
            if (Uv != null) Array.Resize(ref Uv, cap * 2);
            if (Rgba != null) Array.Resize(ref Rgba, cap * 4);
            if (Flags != null) Array.Resize(ref Flags, cap);
        }

        static void Grow<T>(ref T[] arr, int needed)
        {
            if (arr == null || needed <= arr.Length) return;
            int cap = Math.Max(arr.Length, 1);
            while (cap < needed) cap *= 2;
            Array.Resize(ref arr, cap);
        }

        public void AddVertex(float x, float y, float z, float u, float v)
        {
            GrowVertices(VerticesCount + 1);
            int i = VerticesCount;
            xyz[i * 3] = x; xyz[i * 3 + 1] = y; xyz[i * 3 + 2] = z;
            if (Uv != null) { Uv[i * 2] = u; Uv[i * 2 + 1] = v; }
            if (Rgba != null) { Rgba[i * 4] = Rgba[i * 4 + 1] = Rgba[i * 4 + 2] = Rgba[i * 4 + 3] = 255; }
            VerticesCount++;
        }

        public void AddIndex(int index)
        {
            Grow(ref Indices, IndicesCount + 1);
            Indices[IndicesCount++] = index;
        }

        public void AddIndices(int[] indices)
        {
            foreach (int i in indices) AddIndex(i);
        }

        public void AddXyzFace(byte faceIndex)
        {
            XyzFaces ??= new byte[FaceCapacity];
            Grow(ref XyzFaces, XyzFacesCount + 1);
            XyzFaces[XyzFacesCount++] = faceIndex;
        }

        public void AddTextureId(int textureId)
        {
            TextureIds ??= new int[0];
            TextureIndices ??= new byte[FaceCapacity];
            int idx = Array.IndexOf(TextureIds, textureId);
            if (idx < 0) { idx = TextureIds.Length; Array.Resize(ref TextureIds, idx + 1); TextureIds[idx] = textureId; }
            Grow(ref TextureIndices, TextureIndicesCount + 1);
            TextureIndices[TextureIndicesCount++] = (byte)idx;
        }

        /// <summary>Appends data, moved by the offset; its indices, faces and texture ids are appended too.</summary>
        public void AddMeshData(MeshData data, float xOffset, float yOffset, float zOffset)
        {
            int baseVertex = VerticesCount;
            int n = data.VerticesCount;
            GrowVertices(baseVertex + n);
            for (int i = 0; i < n; i++)
            {
                xyz[(baseVertex + i) * 3] = data.xyz[i * 3] + xOffset;
                xyz[(baseVertex + i) * 3 + 1] = data.xyz[i * 3 + 1] + yOffset;
                xyz[(baseVertex + i) * 3 + 2] = data.xyz[i * 3 + 2] + zOffset;
            }
            CopyPart(data.Normals, Normals, 1, baseVertex, n);
            CopyPart(data.Uv, Uv, 2, baseVertex, n);
            CopyPart(data.Rgba, Rgba, 4, baseVertex, n);
            CopyPart(data.Flags, Flags, 1, baseVertex, n);
            VerticesCount += n;

            Grow(ref Indices, IndicesCount + data.IndicesCount);
            for (int i = 0; i < data.IndicesCount; i++) Indices[IndicesCount++] = data.Indices[i] + baseVertex;

            int faces = data.XyzFacesCount;
            if (XyzFaces != null)
            {
                Grow(ref XyzFaces, XyzFacesCount + faces);
                for (int i = 0; i < faces; i++) XyzFaces[XyzFacesCount++] = data.XyzFaces[i];
            }
            if (ClimateColorMapIds != null)
            {
                Grow(ref ClimateColorMapIds, ColorMapIdsCount + faces);
                Grow(ref SeasonColorMapIds, ColorMapIdsCount + faces);
                for (int i = 0; i < faces; i++)
                {
                    bool has = data.ClimateColorMapIds != null && i < data.ColorMapIdsCount;
                    ClimateColorMapIds[ColorMapIdsCount] = has ? data.ClimateColorMapIds[i] : (byte)0;
                    SeasonColorMapIds[ColorMapIdsCount++] = has ? data.SeasonColorMapIds[i] : (byte)0;
                }
            }
            if (RenderPassesAndExtraBits != null)
            {
                Grow(ref RenderPassesAndExtraBits, RenderPassCount + faces);
                for (int i = 0; i < faces; i++)
                    RenderPassesAndExtraBits[RenderPassCount++] = data.RenderPassesAndExtraBits != null && i < data.RenderPassCount ? data.RenderPassesAndExtraBits[i] : (short)0;
            }
            for (int i = 0; i < data.TextureIndicesCount; i++) AddTextureId(data.TextureIds[data.TextureIndices[i]]);

            if (data.CustomInts != null) { CustomInts ??= new CustomMeshDataPartInt(); for (int i = 0; i < data.CustomInts.Count; i++) CustomInts.Add(data.CustomInts.Values[i]); }
            if (data.CustomFloats != null) { CustomFloats ??= new CustomMeshDataPartFloat(); for (int i = 0; i < data.CustomFloats.Count; i++) CustomFloats.Add(data.CustomFloats.Values[i]); }
        }

        static void CopyPart<T>(T[] from, T[] to, int stride, int baseVertex, int n)
        {
            if (from == null || to == null) return;
            Array.Copy(from, 0, to, baseVertex * stride, Math.Min(n * stride, from.Length));
        }

        /// <summary>One mesh per entry of TextureIds, holding the faces (4 vertices each) that use it.</summary>
        public MeshData[] SplitByTextureId()
        {
            var result = new MeshData[TextureIds?.Length ?? 0];
            for (int t = 0; t < result.Length; t++)
            {
                var part = new MeshData(4, 6, Normals != null, Uv != null, Rgba != null, Flags != null);
                if (XyzFaces != null) part.WithXyzFaces();
                if (ClimateColorMapIds != null) part.WithColorMaps();
                if (RenderPassesAndExtraBits != null) part.WithRenderpasses();
                var remap = new Dictionary<int, int>();
                for (int i = 0; i + 2 < IndicesCount; i += 3)
                {
                    int face = Indices[i] / 4;
                    if ((face < TextureIndicesCount ? TextureIndices[face] : 0) != t) continue;
                    for (int k = 0; k < 3; k++)
                    {
                        int v = Indices[i + k];
                        if (!remap.TryGetValue(v, out int nv)) remap[v] = nv = part.CopyVertexFrom(this, v);
                        part.AddIndex(nv);
                    }
                }
                result[t] = part;
            }
            return result;
        }

        int CopyVertexFrom(MeshData src, int v)
        {
            int nv = VerticesCount;
            AddVertex(src.xyz[v * 3], src.xyz[v * 3 + 1], src.xyz[v * 3 + 2], src.Uv?[v * 2] ?? 0, src.Uv?[v * 2 + 1] ?? 0);
            if (Normals != null) Normals[nv] = src.Normals[v];
            if (Rgba != null) Array.Copy(src.Rgba, v * 4, Rgba, nv * 4, 4);
            if (Flags != null) Flags[nv] = src.Flags[v];
            if (nv % 4 == 0)
            {
                int face = v / 4;
                if (XyzFaces != null) AddXyzFace(face < src.XyzFacesCount ? src.XyzFaces[face] : (byte)0);
                if (ClimateColorMapIds != null)
                {
                    Grow(ref ClimateColorMapIds, ColorMapIdsCount + 1);
                    Grow(ref SeasonColorMapIds, ColorMapIdsCount + 1);
                    bool has = face < src.ColorMapIdsCount;
                    ClimateColorMapIds[ColorMapIdsCount] = has ? src.ClimateColorMapIds[face] : (byte)0;
                    SeasonColorMapIds[ColorMapIdsCount++] = has ? src.SeasonColorMapIds[face] : (byte)0;
                }
                if (RenderPassesAndExtraBits != null)
                {
                    Grow(ref RenderPassesAndExtraBits, RenderPassCount + 1);
                    RenderPassesAndExtraBits[RenderPassCount++] = face < src.RenderPassCount ? src.RenderPassesAndExtraBits[face] : (short)0;
                }
                AddTextureId(src.TextureIds[face < src.TextureIndicesCount ? src.TextureIndices[face] : 0]);
            }
            return nv;
        }

        /// <summary>Trims every array to the entries in use.</summary>
        public void CompactBuffers()
        {
            int v = VerticesCount;
            Array.Resize(ref xyz, v * 3);
            if (Uv != null) Array.Resize(ref Uv, v * 2);
            if (Rgba != null) Array.Resize(ref Rgba, v * 4);
            if (Flags != null) Array.Resize(ref Flags, v);
            if (Normals != null) Array.Resize(ref Normals, v);
            Array.Resize(ref Indices, IndicesCount);
            if (XyzFaces != null) Array.Resize(ref XyzFaces, XyzFacesCount);
            if (ClimateColorMapIds != null) { Array.Resize(ref ClimateColorMapIds, ColorMapIdsCount); Array.Resize(ref SeasonColorMapIds, ColorMapIdsCount); }
            if (RenderPassesAndExtraBits != null) Array.Resize(ref RenderPassesAndExtraBits, RenderPassCount);
            if (TextureIndices != null) Array.Resize(ref TextureIndices, TextureIndicesCount);
        }

        public MeshData Clone()
        {
            var c = (MeshData)MemberwiseClone();
            c.xyz = (float[])xyz.Clone();
            c.Uv = (float[])Uv?.Clone();
            c.Rgba = (byte[])Rgba?.Clone();
            c.Flags = (int[])Flags?.Clone();
            c.Normals = (int[])Normals?.Clone();
            c.Indices = (int[])Indices.Clone();
            c.XyzFaces = (byte[])XyzFaces?.Clone();
            c.ClimateColorMapIds = (byte[])ClimateColorMapIds?.Clone();
            c.SeasonColorMapIds = (byte[])SeasonColorMapIds?.Clone();
            c.RenderPassesAndExtraBits = (short[])RenderPassesAndExtraBits?.Clone();
            c.TextureIds = (int[])TextureIds?.Clone();
            c.TextureIndices = (byte[])TextureIndices?.Clone();
            c.CustomInts = CustomInts?.Clone();
            c.CustomFloats = CustomFloats?.Clone();
            return c;
        }
    }
}
