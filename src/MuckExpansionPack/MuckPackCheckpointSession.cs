/*
 * Enumerations for checkpoint sessions: the menu route to take, how far a game-over quit reaches,
 * the session's lifecycle state, and how a player was resolved.
 */
using Steamworks;

namespace MuckExpansionPack
{
    public enum MuckPackCheckpointMenuRoute
    {
        /// <summary>
        /// Zero is the default value, so an unset route reads as None.
        /// </summary>
        None = 0,
        RegroupExistingLobby = 1,
        ChooseReplacement = 2
    }

    public enum MuckPackGameOverQuitScope
    {
        LocalPlayer = 0,
        WholeSession = 1
    }

    public enum MuckPackCheckpointSessionState
    {
        Idle,
        ContinueReady,
        Starting,
        Restoring,
        Active
    }

    public enum MuckPackCheckpointPlayerResolution
    {
        Existing,
        NewJoiningClient,
        Failure
    }
}
