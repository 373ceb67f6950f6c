/*
 * Enumerations for the shared lobby: its screen mode, the state of a lobby chest, and a client's
 * handshake progress.
 */
namespace MuckExpansionPack
{
    public enum MuckPackLobbyMode
    {
        Chooser,
        NewGame,
        ContinueSlots,
        ContinueReady,
        LeaveLobby
    }

    public enum MuckPackLobbyChestState { Available, Claimed, Consumed }
    public enum MuckPackHandshakeClientState { Idle, AwaitingResult, Accepted, Rejected }
}
