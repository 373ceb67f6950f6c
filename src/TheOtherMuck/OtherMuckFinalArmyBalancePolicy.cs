/*
 * Scales final-army health and damage down on Easy, and recognizes the reduced Easy spawn by its
 * 0.85 boss multiplier, compared within a small tolerance.
 */
using System; namespace TheOtherMuck { public static class OtherMuckFinalArmyBalancePolicy {
 public static bool IsReducedArmySpawn(GameSettings.Difficulty difficulty,float bossMultiplier){return difficulty==GameSettings.Difficulty.Easy && Math.Abs(bossMultiplier-.85f)<.0001f;}
 public static float HealthScale(GameSettings.Difficulty difficulty,bool army){return!army||difficulty!=GameSettings.Difficulty.Easy?1f:.85f;}
 public static float DamageScale(GameSettings.Difficulty difficulty,bool army){return!army||difficulty!=GameSettings.Difficulty.Easy?1f:.8f;}
 /// <summary>
 /// Non-positive damage passes through unchanged; otherwise it is scaled, rounded and kept at 1 or
 /// more, so on Easy 10 becomes 8 and 1 stays 1.
 /// </summary>
 public static int AttackDamage(int damage,GameSettings.Difficulty difficulty,bool army){return damage<=0?damage:Math.Max(1,(int)Math.Round(damage*DamageScale(difficulty,army)));}
}}
