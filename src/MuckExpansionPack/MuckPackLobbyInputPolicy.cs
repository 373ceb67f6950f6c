/*
 * Decides whether a Space press is swallowed: only while lobby movement is active, no text field
 * has focus and no controller submit occurred.
 */
namespace MuckExpansionPack
{
	public static class MuckPackLobbyInputPolicy
	{
		public static bool ShouldConsumeSubmit(
			bool lobbyMovementActive,
			bool spacePressed,
			bool textFocused,
			bool controllerSubmit)
		{
			return lobbyMovementActive && spacePressed && !textFocused && !controllerSubmit;
		}
	}
}
