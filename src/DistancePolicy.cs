/*
 * Chooses detail level 0, 1 or 2 from viewer distance, shifting thresholds by a hysteresis margin
 * that depends on the previous level, and reports grid sizes and whether a level change forces a
 * rebuild.
 */
namespace CyriDex;

public static class DistancePolicy
{
    public static int Select(double distance, int previous, LodConfig config)
    {
        if (!config.Enabled || !double.IsFinite(distance) || distance < 0)
        {
            return 0;
        }

        double near = config.NearDistance;
        double far = config.FarDistance;
        double hysteresis = config.Hysteresis;
        if (distance < near)
        {
            return 0;
        }

        // With near 100, far 300 and hysteresis 20, a previous level of 0 stays 0 at distance 110,
        // and a previous level of 2 stays 2 at distance 290.
        return previous switch
        {
            0 => distance >= far + hysteresis
                ? 2
                : distance >= near + hysteresis ? 1 : 0,
            1 => distance >= far + hysteresis
                ? 2
                : 1,
            2 => distance < far - hysteresis
                ? 1
                : 2,
            _ => distance < near ? 0
                : distance < far ? 1 : 2,
        };
    }

    public static int GridFor(int level, LodConfig config) => level == 1
        ? config.MediumGrid : config.FarGrid;

    /// <summary>
    /// A switch between levels 1 and 2 with equal grids needs no rebuild.
    /// </summary>
    public static bool NeedsRemesh(int next, int previous, LodConfig config) =>
        next != previous && (next == 0 || previous == 0 || GridFor(next, config) != GridFor(previous, config));
}
