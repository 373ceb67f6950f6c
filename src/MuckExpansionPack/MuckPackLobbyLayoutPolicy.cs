/*
 * Picks fixed shell and panel heights for the lobby from panel expansion and host state. The
 * two-argument overload treats the caller as host.
 */
namespace MuckExpansionPack
{
	public static class MuckPackLobbyLayoutPolicy
	{
		public static MuckPackLobbyLayout Resolve(bool mapExpanded, bool customExpanded)
		{
			return Resolve(mapExpanded, customExpanded, true);
		}

		public static MuckPackLobbyLayout Resolve(bool mapExpanded, bool customExpanded, bool isHost)
		{
			// A host with either panel expanded gets the tall 850 shell at Y 0. A non-host keeps
			// the short 472 shell at Y 189 even when expanded, and only its inner panels grow to
			// 810.
			if (isHost && (mapExpanded || customExpanded))
			{
				return new MuckPackLobbyLayout
				{
					ShellHeight = 850.0f,
					ShellAnchoredY = 0.0f,
					GameplayPanelHeight = 810.0f,
					MapPanelHeight = 810.0f,
					CustomPanelHeight = 810.0f
				};
			}

			return new MuckPackLobbyLayout
			{
				ShellHeight = 472.0f,
				ShellAnchoredY = 189.0f,
				GameplayPanelHeight = mapExpanded || customExpanded ? 810.0f : 440.0f,
				MapPanelHeight = mapExpanded || customExpanded ? 810.0f : 150.0f,
				CustomPanelHeight = mapExpanded || customExpanded ? 810.0f : 150.0f
			};
		}
	}
}
