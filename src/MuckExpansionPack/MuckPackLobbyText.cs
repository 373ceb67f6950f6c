/*
 * Holds the fixed label strings and turns lobby setting values (scaling, night spawning,
 * boss-night timing, death-item rule, modifier toggles) into the option text shown for them.
 */
namespace MuckExpansionPack
{
	public static class MuckPackLobbyText
	{
		public const string GameplayStyleLabel = "Gameplay Style";

		public const string DifficultyLabel = "Difficulty";

		public const string PlayerDamageLabel = "Player Damage";

		public const string GameModeLabel = "Game Mode";

		public const string SeedLabel = "Seed";

		public const string MultiplayerScalingLabel = "Player Count Scaling";

		public const string NightSpawningLabel = "Night Spawn Rule";

		public const string BossNightFrequencyLabel = "Boss Night Timing";

		public const string DeathInventoryLabel = "Death Items";

		/// <summary>
		/// The embedded newline splits this option text over two lines.
		/// </summary>
		public const string ClassicGameplayStyleOption = "Classic Muck\n(Not Recommended)";

		public static string GetMultiplayerScalingOption(PackMultiplayerScaling scaling)
		{
			// Any value other than Disabled shows "Normal Scaling", so only Disabled produces the
			// solo-cap text.
			return (scaling != PackMultiplayerScaling.Disabled) ? "Normal Scaling" : "Solo Enemy Cap";
		}

		public static string GetNightSpawningOption(PackNightSpawning spawning)
		{
			// Only SkipEveryFourthNight gives the skip text; every other value reads as "Every
			// Night".
			return (spawning != PackNightSpawning.SkipEveryFourthNight) ? "Every Night" : "Skip Every 4th Night";
		}

		public static string GetBossNightFrequencyText(int days)
		{
			// Zero or negative counts show "Default"; for example, 5 gives "Every 5 Days".
			return (days > 0) ? ("Every " + days + " Days") : "Default";
		}

		public static string GetDeathInventoryOption(PackDeathInventoryRule rule)
		{
			// Only KeepInventory shows "Keep Items"; any other rule shows "Drop Items".
			return (rule != PackDeathInventoryRule.KeepInventory) ? "Drop Items" : "Keep Items";
		}

		public static string GetCustomModifierText(bool enabled)
		{
			return enabled ? "Custom Modifiers: On" : "Custom Modifiers: Off";
		}

		public static string GetMapModifierText(bool enabled)
		{
			return enabled ? "Map Modifiers: On" : "Map Modifiers: Off";
		}
	}
}
