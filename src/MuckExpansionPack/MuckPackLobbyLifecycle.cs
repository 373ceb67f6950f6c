/*
 * Names two lobby lifecycle moments that can be signalled.
 */
using HarmonyLib;
using Steamworks.Data;

namespace MuckExpansionPack
{
    public enum MuckPackLobbyLifecycleSignal { LobbyOpened, HostLobbyStarted }
}
