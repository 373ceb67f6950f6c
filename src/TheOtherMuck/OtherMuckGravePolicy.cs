/*
 * Pure checks for restoring graves. A grave is restored only with every flag set and versus mode
 * off. A surface counts as support only if it is a finite, non-trigger hit no more than 0.3 above
 * the death height, with a normal Y of at least 0.65.
 */
namespace TheOtherMuck
{
    public static class OtherMuckGravePolicy
    {
        public static bool ShouldRestore(bool host,bool ready,bool boatLeft,bool versus,bool onIsland)
        {
            return host && ready && boatLeft && !versus && onIsland;
        }
        public static bool IsSupport(float deathHeight,float supportHeight,float normalY,bool trigger)
        {
            return !trigger && !float.IsNaN(supportHeight) && !float.IsInfinity(supportHeight)
                && supportHeight <= deathHeight + .3f && normalY >= 0.65f;
        }
    }
}
