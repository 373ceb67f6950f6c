/*
 * Pure rules for the boss's health cap and final-hit damage. A validated maximum is accepted only
 * between the base and the base plus capacity; that sum is taken as long, so it cannot overflow.
 * Invalid inputs yield 0, which turns the damage off.
 */
using System;

namespace TheOtherMuck
{
    public static class OtherMuckMommyDamagePolicy
    {
        public static int MaximumHealth(int baseHp, int draculaCapacity, int validatedMaximum)
        {
            if (baseHp < 100 || draculaCapacity < 0) return 0;
            if (validatedMaximum >= baseHp && validatedMaximum <= (long)baseHp + draculaCapacity) return validatedMaximum;
            return draculaCapacity == 0 ? baseHp : 0;
        }

        public static int FinalDamage(GameSettings.Difficulty difficulty,int maximumHp,float falloff)
        {
            if(maximumHp<=0 || !OtherMuckTowerRoomPolicy.Finite(falloff))return 0;
            // Damage at full falloff is the maximum health divided by 1.25 on Gamer, 3 on Easy or
            // 2 otherwise, rounded up. For example, 100 hp on Easy gives 34, and a falloff of 0.5
            // halves that to 17.
            double divisor=difficulty==GameSettings.Difficulty.Gamer?1.25:(difficulty==GameSettings.Difficulty.Easy?3:2);
            double one=Math.Ceiling(maximumHp/divisor),damage=one*Math.Max(0f,Math.Min(1f,falloff));
            return(int)Math.Min(int.MaxValue,Math.Round(damage,MidpointRounding.AwayFromZero));
        }

        public static bool CanHit(bool host,bool live,bool accepted,float distance,float radius,bool direct)
        {
            // Direct hits skip the radius check.
            return host && live && accepted && OtherMuckTowerRoomPolicy.Finite(distance) && distance>=0f
                && OtherMuckTowerRoomPolicy.Finite(radius) && radius>=0f && (direct || distance<=radius);
        }
    }
}
