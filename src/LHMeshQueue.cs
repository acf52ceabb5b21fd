/*
 * The switch and budget of the LOD renderer's upload queue. While On, ChiselRenderer stops taking
 * finished parts in a frame once BudgetMs has been spent on uploads, and the rest wait for the next
 * frame; off, everything finished is uploaded at once.
 */
namespace CyriDex;

public static class LHMeshQueue
{
    public static volatile bool On = true;
    // Snapped to 2, 1, 4 or 8 by the meshtime choice in CyriDexOpts.
    public static float BudgetMs = 2f;
}
