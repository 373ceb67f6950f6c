/*
 * Maps a lobby section key to an embedded PNG icon resource name and fixes the pixel sizes used
 * for section-header and panel-title icons. Unknown, null or empty keys give an empty string
 * instead of a name.
 */
namespace MuckExpansionPack
{
	public static class MuckPackLobbyIconPolicy
	{
		private const string Prefix = "MuckExpansionPack.MenuIcons.";

		public const float SectionHeaderIconWidth = 30.0f;
		public const float SectionHeaderIconHeight = 35.0f;
		public const float PanelTitleIconWidth = 35.0f;
		public const float PanelTitleIconHeight = 45.0f;

		public static string GetResourceName(string key)
		{
			string fileName = GetFileName(key);
			// An empty file name stays empty, so callers never receive the bare prefix. For
			// example, "Seed" becomes "MuckExpansionPack.MenuIcons.seed.png".
			return string.IsNullOrEmpty(fileName) ? string.Empty : Prefix + fileName;
		}

		public static string GetFileName(string key)
		{
			if (string.IsNullOrEmpty(key))
			{
				return string.Empty;
			}

			// The key is trimmed and lower-cased before matching, so " Night_Rules " resolves to
			// night_rules.png.
			switch (key.Trim().ToLowerInvariant())
			{
				case "combat": return "combat.png";
				case "custom_modifiers": return "custom_modifiers.png";
				case "difficulty": return "difficulty.png";
				case "game_mode": return "game_mode.png";
				case "gameplay_style": return "gameplay_style.png";
				case "map_settings": return "map_settings.png";
				case "night_rules": return "night_rules.png";
				case "player_damage": return "player_damage.png";
				case "revive_inventory": return "revive_inventory.png";
				case "running_stamina": return "running_stamina.png";
				case "seed": return "seed.png";
				case "character_color": return "character_color.png";
				default: return string.Empty;
			}
		}
	}
}
