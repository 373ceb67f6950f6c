/*
 * Holds the mod-wide settings and builds them from config values or network packets.
 * MuckPackRuntime keeps the last applied MuckPackSettings, forwards its map part to
 * EvenBetterBiggerMapsRuntime and logs the result; callers that read settings before any are
 * applied get a default set instead. MuckPackSettings cannot be changed after construction, and
 * Create is the only caller of its private constructor, so every instance has normalized enums,
 * counts and percentages. ToPacketInts and FromPacketInts carry the same 28 values in a fixed
 * order.
 */
using BepInEx.Logging;
using System;

namespace MuckExpansionPack
{
	public static class MuckPackRuntime
	{
		/// <summary>
		/// Null until Configure runs; LogInfo and LogWarning drop messages until then.
		/// </summary>
		private static ManualLogSource log;

		/// <summary>
		/// Null until the first ApplySettings call with a non-null argument; GetFallbackSettings
		/// covers that gap.
		/// </summary>
		public static MuckPackSettings CurrentSettings { get; private set; }

		public static void Configure(MuckPackSettings settings, ManualLogSource logger)
		{
			log = logger;
			// The source string only labels the log line.
			ApplySettings(settings, "config");
		}

		public static void ApplySettings(MuckPackSettings settings, string source)
		{
			// A null argument is ignored, so the previously applied settings and map state stay in
			// effect.
			if (settings == null)
			{
				return;
			}
			CurrentSettings = settings;
			// Map settings are pushed on every apply, including repeats with identical values.
			EvenBetterBiggerMapsRuntime.UpdateSettings(settings.MapSettings);
			LogInfo("Pack settings applied from " + source + ". mode=" + settings.GameMode + ", difficultySet=" + settings.DifficultySet + ", rebalanced=" + settings.EnableRebalancedMuck + ", customModifiers=" + settings.EnableCustomModifiers + ", multiplayerScaling=" + settings.MultiplayerScaling + ", nightSpawning=" + settings.NightSpawning + ", bossNightFrequency=" + settings.BossNightFrequencyDays + ", stamina=" + settings.StaminaDrainPercent + "/" + settings.StaminaRegenPercent + "/" + settings.JumpStaminaCostPercent + ", reviveTime=" + settings.ReviveTimeSeconds + ", deathInventory=" + settings.DeathInventoryRule + ", islandSize=" + settings.MapSettings.IslandSize + ", shrines=" + settings.MapSettings.ShrineCount + ", houses=" + settings.MapSettings.HouseCount + ", structures=" + settings.MapSettings.StructureCount + ", caves=" + settings.MapSettings.MinCaveCount + "-" + settings.MapSettings.MaxCaveCount + ", camps=" + settings.MapSettings.MinCampCount + "-" + settings.MapSettings.MaxCampCount + ".");
		}

		public static MuckPackSettings GetFallbackSettings()
		{
			// Before any apply, each call builds a fresh default with maps enabled, so two calls
			// return different instances with equal values.
			return CurrentSettings ?? MuckPackSettings.CreateDefault(true);
		}

		public static bool IsRebalancedActive()
		{
			MuckPackSettings settings = GetFallbackSettings();
			// Create forces Rebalanced and the rebalance flag when custom modifiers are off, so
			// this is true in that case; with modifiers on it depends on both chosen values.
			return settings.EnableRebalancedMuck && settings.DifficultySet == PackDifficultySet.Rebalanced;
		}

		public static bool AreCustomModifiersActive()
		{
			return GetFallbackSettings().EnableCustomModifiers;
		}

		public static void LogInfo(string message)
		{
			if (log != null)
			{
				log.LogInfo(message);
			}
		}

		public static void LogWarning(string message)
		{
			if (log != null)
			{
				log.LogWarning(message);
			}
		}
	}

	public sealed class MuckPackSettings
	{
		/// <summary>
		/// FromPacketInts rejects any packet whose first int differs from this, so sender and
		/// receiver must agree on the value and on the layout.
		/// </summary>
		public const int PacketVersion = 4;
		/// <summary>
		/// The version plus 27 fields. Shorter packets are rejected, and ints past this count are
		/// ignored.
		/// </summary>
		public const int PacketIntCount = 28;

		/// <summary>
		/// Clamps only the scalar values; enums and map settings arrive already normalized from
		/// Create.
		/// </summary>
		private MuckPackSettings(PackGameMode gameMode, PackDifficultySet difficultySet, bool enableRebalancedMuck, bool enableCustomModifiers, PackMultiplayerScaling multiplayerScaling, PackNightSpawning nightSpawning, int bossNightFrequencyDays, EvenBetterBiggerMapsSettings mapSettings, int movementSpeedPercent, int playerDamagePercent, int enemyHealthPercent, int enemyDamagePercent, int dayLengthPercent, int powerupDropPercent, int staminaDrainPercent, int staminaRegenPercent, int jumpStaminaCostPercent, int reviveTimeSeconds, PackDeathInventoryRule deathInventoryRule)
		{
			GameMode = gameMode;
			DifficultySet = difficultySet;
			EnableRebalancedMuck = enableRebalancedMuck;
			EnableCustomModifiers = enableCustomModifiers;
			MultiplayerScaling = multiplayerScaling;
			NightSpawning = nightSpawning;
			BossNightFrequencyDays = NormalizeBossNightFrequency(bossNightFrequencyDays);
			MapSettings = mapSettings;
			MovementSpeedPercent = NormalizePercent(movementSpeedPercent);
			PlayerDamagePercent = NormalizePercent(playerDamagePercent);
			EnemyHealthPercent = NormalizePercent(enemyHealthPercent);
			EnemyDamagePercent = NormalizePercent(enemyDamagePercent);
			DayLengthPercent = NormalizePercent(dayLengthPercent);
			PowerupDropPercent = NormalizePercent(powerupDropPercent);
			StaminaDrainPercent = NormalizePercent(staminaDrainPercent);
			StaminaRegenPercent = NormalizePercent(staminaRegenPercent);
			JumpStaminaCostPercent = NormalizePercent(jumpStaminaCostPercent);
			ReviveTimeSeconds = NormalizeReviveTime(reviveTimeSeconds);
			DeathInventoryRule = deathInventoryRule;
		}

		public PackGameMode GameMode { get; private set; }
		public PackDifficultySet DifficultySet { get; private set; }
		public bool EnableRebalancedMuck { get; private set; }
		public bool EnableCustomModifiers { get; private set; }
		public PackMultiplayerScaling MultiplayerScaling { get; private set; }
		public PackNightSpawning NightSpawning { get; private set; }
		public int BossNightFrequencyDays { get; private set; }
		public EvenBetterBiggerMapsSettings MapSettings { get; private set; }
		public int MovementSpeedPercent { get; private set; }
		public int PlayerDamagePercent { get; private set; }
		public int EnemyHealthPercent { get; private set; }
		public int EnemyDamagePercent { get; private set; }
		public int DayLengthPercent { get; private set; }
		public int PowerupDropPercent { get; private set; }
		public int StaminaDrainPercent { get; private set; }
		public int StaminaRegenPercent { get; private set; }
		public int JumpStaminaCostPercent { get; private set; }
		public int ReviveTimeSeconds { get; private set; }
		public PackDeathInventoryRule DeathInventoryRule { get; private set; }

		public static MuckPackSettings CreateDefault(bool mapEnabled)
		{
			// Positional values: island size 241, shrines 112, houses 8, structures 10, caves 1 to
			// 3, camps 1 to 3, six percentage fields at 100, stamina drain, regen and jump cost at
			// 50, revive 10 seconds, boss night frequency 0.
			return Create(PackGameMode.Classic, PackDifficultySet.Rebalanced, true, false, PackMultiplayerScaling.Vanilla, PackNightSpawning.Vanilla, 0, mapEnabled, 241, 112, 8, 10, 1, 3, 1, 3, 100, 100, 100, 100, 100, 100, 50, 50, 50, 10, PackDeathInventoryRule.KeepInventory);
		}

		public static MuckPackSettings Create(PackGameMode gameMode, PackDifficultySet difficultySet, bool enableRebalancedMuck, bool enableCustomModifiers, PackMultiplayerScaling multiplayerScaling, PackNightSpawning nightSpawning, int bossNightFrequencyDays, bool mapEnabled, int islandSize, int shrineCount, int houseCount, int structureCount, int minCaveCount, int maxCaveCount, int minCampCount, int maxCampCount, int movementSpeedPercent, int playerDamagePercent, int enemyHealthPercent, int enemyDamagePercent, int dayLengthPercent, int powerupDropPercent, int staminaDrainPercent = 50, int staminaRegenPercent = 50, int jumpStaminaCostPercent = 50, int reviveTimeSeconds = 10, PackDeathInventoryRule deathInventoryRule = PackDeathInventoryRule.KeepInventory)
		{
			// Casting through int lets out-of-range enum values, such as ones read from a packet,
			// fall back to the listed default.
			gameMode = NormalizeEnum<PackGameMode>((int)gameMode, PackGameMode.Classic);
			difficultySet = NormalizeEnum<PackDifficultySet>((int)difficultySet, PackDifficultySet.Rebalanced);
			multiplayerScaling = NormalizeEnum<PackMultiplayerScaling>((int)multiplayerScaling, PackMultiplayerScaling.Vanilla);
			nightSpawning = NormalizeEnum<PackNightSpawning>((int)nightSpawning, PackNightSpawning.Vanilla);
			deathInventoryRule = NormalizeEnum<PackDeathInventoryRule>((int)deathInventoryRule, PackDeathInventoryRule.KeepInventory);
			// With custom modifiers off, the passed difficulty set and rebalance flag are
			// overridden, so those arguments matter only when modifiers are on.
			if (!enableCustomModifiers)
			{
				difficultySet = PackDifficultySet.Rebalanced;
				enableRebalancedMuck = true;
			}
			// Every count is derived from the normalized island size through
			// GetConfiguredOrScaled. Minimums are raised to at least one, and each maximum is kept
			// at or above its minimum.
			int normalizedIslandSize = EvenBetterBiggerMapsPolicy.NormalizeIslandSize(islandSize);
			int normalizedMinCaveCount = EvenBetterBiggerMapsPolicy.EnsureAtLeastOne(EvenBetterBiggerMapsPolicy.GetConfiguredOrScaled(minCaveCount, EvenBetterBiggerMapsPolicy.ScaleMinCaves(normalizedIslandSize)));
			int normalizedMaxCaveCount = EvenBetterBiggerMapsPolicy.EnsureMaxAtLeastMin(normalizedMinCaveCount, EvenBetterBiggerMapsPolicy.EnsureAtLeastOne(EvenBetterBiggerMapsPolicy.GetConfiguredOrScaled(maxCaveCount, EvenBetterBiggerMapsPolicy.ScaleMaxCaves(normalizedIslandSize))));
			int normalizedMinCampCount = EvenBetterBiggerMapsPolicy.EnsureAtLeastOne(EvenBetterBiggerMapsPolicy.GetConfiguredOrScaled(minCampCount, EvenBetterBiggerMapsPolicy.ScaleMinCaves(normalizedIslandSize)));
			int normalizedMaxCampCount = EvenBetterBiggerMapsPolicy.EnsureMaxAtLeastMin(normalizedMinCampCount, EvenBetterBiggerMapsPolicy.EnsureAtLeastOne(EvenBetterBiggerMapsPolicy.GetConfiguredOrScaled(maxCampCount, EvenBetterBiggerMapsPolicy.ScaleMaxCaves(normalizedIslandSize))));
			return new MuckPackSettings(gameMode, difficultySet, enableRebalancedMuck, enableCustomModifiers, multiplayerScaling, nightSpawning, bossNightFrequencyDays, new EvenBetterBiggerMapsSettings(mapEnabled, normalizedIslandSize, EvenBetterBiggerMapsPolicy.GetConfiguredOrScaled(shrineCount, EvenBetterBiggerMapsPolicy.ScaleShrines(normalizedIslandSize)), EvenBetterBiggerMapsPolicy.GetConfiguredOrScaled(houseCount, EvenBetterBiggerMapsPolicy.ScaleHouses(normalizedIslandSize)), EvenBetterBiggerMapsPolicy.GetConfiguredOrScaled(structureCount, EvenBetterBiggerMapsPolicy.ScaleStructures(normalizedIslandSize)), normalizedMinCaveCount, normalizedMaxCaveCount, normalizedMinCampCount, normalizedMaxCampCount), movementSpeedPercent, playerDamagePercent, enemyHealthPercent, enemyDamagePercent, dayLengthPercent, powerupDropPercent, staminaDrainPercent, staminaRegenPercent, jumpStaminaCostPercent, reviveTimeSeconds, deathInventoryRule);
		}

		/// <summary>
		/// Index 0 is the version, and indices 1 to 27 match the reads in FromPacketInts one for
		/// one; reordering either side shifts every later field.
		/// </summary>
		public int[] ToPacketInts()
		{
			return new int[]
			{
				PacketVersion,
				(int)GameMode,
				(int)DifficultySet,
				EnableRebalancedMuck ? 1 : 0,
				EnableCustomModifiers ? 1 : 0,
				(int)MultiplayerScaling,
				(int)NightSpawning,
				BossNightFrequencyDays,
				MapSettings.Enabled ? 1 : 0,
				MapSettings.IslandSize,
				MapSettings.ShrineCount,
				MapSettings.HouseCount,
				MapSettings.StructureCount,
				MapSettings.MinCaveCount,
				MapSettings.MaxCaveCount,
				MapSettings.MinCampCount,
				MapSettings.MaxCampCount,
				MovementSpeedPercent,
				PlayerDamagePercent,
				EnemyHealthPercent,
				EnemyDamagePercent,
				DayLengthPercent,
				PowerupDropPercent,
				StaminaDrainPercent,
				StaminaRegenPercent,
				JumpStaminaCostPercent,
				ReviveTimeSeconds,
				(int)DeathInventoryRule
			};
		}

		public static MuckPackSettings FromPacketInts(int[] packet, MuckPackSettings fallback)
		{
			// A null, short or differently versioned packet returns fallback as given, which is
			// null if the caller passed null.
			if (packet == null || packet.Length < PacketIntCount || packet[0] != PacketVersion)
			{
				return fallback;
			}
			// All values pass back through Create, so out-of-range numbers in a packet still yield
			// normalized settings.
			return Create(NormalizeEnum<PackGameMode>(packet[1], PackGameMode.Classic), NormalizeEnum<PackDifficultySet>(packet[2], PackDifficultySet.Rebalanced), packet[3] != 0, packet[4] != 0, NormalizeEnum<PackMultiplayerScaling>(packet[5], PackMultiplayerScaling.Vanilla), NormalizeEnum<PackNightSpawning>(packet[6], PackNightSpawning.Vanilla), packet[7], packet[8] != 0, packet[9], packet[10], packet[11], packet[12], packet[13], packet[14], packet[15], packet[16], packet[17], packet[18], packet[19], packet[20], packet[21], packet[22], packet[23], packet[24], packet[25], packet[26], NormalizeEnum<PackDeathInventoryRule>(packet[27], PackDeathInventoryRule.KeepInventory));
		}

		private static int NormalizePercent(int value)
		{
			// Negative percentages become 0; there is no upper bound, so 250 stays 250.
			return value < 0 ? 0 : value;
		}

		private static int NormalizeBossNightFrequency(int value)
		{
			if (value < 0)
			{
				return 0;
			}
			// Clamped to 0 through 30 days: -5 gives 0 and 45 gives 30.
			return value > 30 ? 30 : value;
		}

		private static int NormalizeReviveTime(int value)
		{
			if (value < 0)
			{
				return 0;
			}
			// Clamped to 0 through 300 seconds, so 500 gives 300.
			return value > 300 ? 300 : value;
		}

		private static TEnum NormalizeEnum<TEnum>(int value, TEnum fallback) where TEnum : struct
		{
			// Enum.IsDefined needs an exact declared value; the int is then boxed and unboxed as
			// TEnum.
			return Enum.IsDefined(typeof(TEnum), value) ? (TEnum)(object)value : fallback;
		}
	}
}
