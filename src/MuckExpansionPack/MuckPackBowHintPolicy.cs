/*
 * Decides when the bow hint shows: for five seconds after a bow is newly equipped, during play,
 * with no menu open.
 */
namespace MuckExpansionPack
{
    public static class MuckPackBowHintPolicy
    {
        public const float HintDurationSeconds = 5f;

        public static float GetVisibleUntilOnEquip(bool wasHoldingBow, bool isHoldingBow, float now)
        {
            // Equipping at now 12 gives 17; staying equipped gives 0.
            return !wasHoldingBow && isHoldingBow ? now + HintDurationSeconds : 0f;
        }

        public static bool ShouldShowHint(bool isHoldingBow, bool menuOpen, bool gamePlaying, float now, float visibleUntil)
        {
            return isHoldingBow && !menuOpen && gamePlaying && now <= visibleUntil;
        }
    }
}
