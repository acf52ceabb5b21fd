// Stand-in of the Vigor add-on: only the members CyriDex's patch names, written from that patch.
using System.Runtime.CompilerServices;

namespace Vigor.Hud
{
    // Redraws its stamina bar on every update.
    public class HudVigorBar
    {
        public bool _useRadial;
        public object _staminaStatbar;
        public float _displayedStamina, _displayedMaxStamina, _displayedRecoveryThreshold;
        public bool _displayedIsExhausted, _debugHideStaminaBar;
        public int redraws;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UpdateVigorDisplay() => redraws++;
    }
}
