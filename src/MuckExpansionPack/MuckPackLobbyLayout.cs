/*
 * Holds the heights and vertical anchor used to lay out the lobby panels.
 */
namespace MuckExpansionPack
{
    public struct MuckPackLobbyLayout
    {
        public float ShellHeight;
        public float ShellAnchoredY;
        public float GameplayPanelHeight;
        public float MapPanelHeight;
        public float CustomPanelHeight;
    }
}
