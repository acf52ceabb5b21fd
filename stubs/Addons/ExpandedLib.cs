// Stand-in of the ExpandedLib add-on: only the members CyriDex's patch names, written from that patch.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Vintagestory.API.Common;

namespace ExpandedLib.Blocks.Healing
{
    public class BlockEntityHealModSystem : ModSystem
    {
        public HashSet<int> _healableBlockIds = new HashSet<int>();

        // Counts the healing blocks of a chunk by walking all its blocks.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public int ScanChunk(int chunkX, int chunkY, int chunkZ, IWorldChunk chunk)
        {
            chunk.Unpack();
            int n = 0;
            for (int i = 0; i < 32 * 32 * 32; i++)
                if (_healableBlockIds.Contains(chunk.Data[i])) n++;
            return n;
        }
    }
}
