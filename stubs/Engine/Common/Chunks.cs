// Stand-in of the game: chunk block data and the common chunk base, written from the add-on's calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace Vintagestory.Common
{
    /// <summary>The block ids of one 32³ chunk, index3d = (y * 32 + z) * 32 + x.</summary>
    public class ChunkData : IChunkBlocks
    {
        public const int Size = 32 * 32 * 32;
        private int[] blocks = new int[Size];
        public ChunkDataLayer fluidsLayer = new ChunkDataLayer();

        public int this[int index3d] { get => blocks[index3d]; set => blocks[index3d] = value; }

        public bool ContainsBlock(int blockId) => Array.IndexOf(blocks, blockId) >= 0;

        public static ChunkData CreateNew(int chunksize) => new ChunkData();

        public static ChunkData CreateNewDataFromOld(ChunkData old)
        {
            var data = new ChunkData();
            old.CopyBlocksTo(data.blocks);
            return data;
        }

        public void CopyBlocksTo(int[] blocksOut) => Array.Copy(blocks, blocksOut, Size);

        public void ClearBlocksAndPrepare() => Array.Clear(blocks);

        public void EmptyAndReuseArrays() => Array.Clear(blocks);

        /// <summary>Writes the block ids deflated into the stream.</summary>
        public void CompressInto(Stream output)
        {
            var raw = new byte[Size * 4];
            Buffer.BlockCopy(blocks, 0, raw, 0, raw.Length);
            using var z = new DeflateStream(output, CompressionLevel.Fastest, true);
            z.Write(raw, 0, raw.Length);
        }

        public void DecompressFrom(byte[] data) => UnpackBlocksTo(blocks, data);

        public static void UnpackBlocksTo(int[] blocksOut, byte[] data)
        {
            using var z = new DeflateStream(new MemoryStream(data), CompressionMode.Decompress);
            var raw = new byte[Size * 4];
            int read = 0, n;
            while (read < raw.Length && (n = z.Read(raw, read, raw.Length - read)) > 0) read += n;
            Buffer.BlockCopy(raw, 0, blocksOut, 0, raw.Length);
        }

        /// <summary>Reads uncompressed little-endian block ids.</summary>
        public void OldStyleUnpack(byte[] data) => Buffer.BlockCopy(data, 0, blocks, 0, Math.Min(data.Length, Size * 4));
    }

    /// <summary>A second block layer of a chunk (fluids); empty until a block is set in it.</summary>
    public class ChunkDataLayer
    {
        private int[] blocks;

        public int this[int index3d]
        {
            get => blocks?[index3d] ?? 0;
            set => (blocks ??= new int[ChunkData.Size])[index3d] = value;
        }

        public bool Contains(int blockId) => blocks != null && Array.IndexOf(blocks, blockId) >= 0;
    }

    /// <summary>One 32³ chunk: block ids and the block entities in it; base of the server and client chunks.</summary>
    public abstract class WorldChunk : IWorldChunk
    {
        public ChunkData Data = ChunkData.CreateNew(32);
        public Dictionary<BlockPos, BlockEntity> BlockEntities { get; set; } = new Dictionary<BlockPos, BlockEntity>();
        public bool Empty { get; set; }
        public bool DirtyForSaving;

        IChunkBlocks IWorldChunk.Data => Data;

        public virtual void MarkModified() => DirtyForSaving = true;

        public virtual void Unpack() { }

        public static int Index3d(int x, int y, int z) => ((y & 31) * 32 + (z & 31)) * 32 + (x & 31);
    }
}
