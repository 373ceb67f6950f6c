/*
 * Hooks the pack's lobby-related runtimes into Muck's networking, lobby screen, Steam lobby and
 * player spawn events. Each patch only forwards the event to static runtime classes, so the choice
 * of prefix or postfix, and the call order inside it, decide what game state each runtime sees.
 */
using HarmonyLib;
using Steamworks;

namespace MuckExpansionPack;

/// <summary>
/// Binds one reusable controlled avatar to Muck's existing lobby lifecycle.
/// </summary>
[HarmonyPatch]
internal static class MuckPackLobbyAvatarPatches
{
    [HarmonyPatch(typeof(LocalClient), nameof(LocalClient.InitializeClientData))]
    [HarmonyPostfix]
    private static void BindClientPackets()
    {
        // Runs after InitializeClientData has returned, so the handlers are registered once the
        // client's own setup is done.
        MuckPackLobbyAvatarRuntime.BindClientPackets();
        MuckPackLobbyChestRuntime.BindClientPackets();
        MuckPackPowerupRewardRuntime.BindClientPackets();
        MuckPackOtherMuckScalingRuntime.BindClientPackets();
        MuckPackSharedChestRuntime.BindClientPackets();
    }

    [HarmonyPatch(typeof(Server), nameof(Server.InitializeServerPackets))]
    [HarmonyPostfix]
    private static void BindServerPackets()
    {
        MuckPackLobbyAvatarRuntime.BindServerPackets();
        MuckPackLobbyChestRuntime.BindServerPackets();
        MuckPackPowerupRewardRuntime.BindServerPackets();
        MuckPackOtherMuckScalingRuntime.BindServerPackets();
    }

    [HarmonyPatch(typeof(LobbyVisuals), nameof(LobbyVisuals.OpenLobby))]
    [HarmonyPrefix]
    private static void OpenLobbyPrefix()
    {
        MuckPackLobbyChestRuntime.BeginLobbySession();
        // The chest session always begins, while the other runtimes are reset only when the
        // multiplayer policy allows it for a LobbyOpened signal.
        if (MuckPackMultiplayerPolicy.ShouldResetPresentationSession(MuckPackLobbyLifecycleSignal.LobbyOpened))
        {
            MuckPackPlayerPresentationRuntime.ResetLobbySession();
            MuckPackGemFireballRuntime.ResetLobbySession();
            MuckPackMultiplayerPatches.ResetLobbySession();
            MuckPackPowerupRewardRuntime.ResetSession();
        }
    }

    [HarmonyPatch(typeof(LobbyVisuals), nameof(LobbyVisuals.OpenLobby))]
    [HarmonyPostfix]
    private static void OpenLobbyPostfix()
    {
        // As a postfix, this runs after OpenLobby has built the lobby; EnsureLobbyRuntime is also
        // called again for each spawned lobby player.
        MuckPackLobbyAvatarRuntime.EnsureLobbyRuntime();
        MuckPackLobbyChestRuntime.EnsureLobbyChest();
    }

    [HarmonyPatch(typeof(LobbyVisuals), nameof(LobbyVisuals.SpawnLobbyPlayer))]
    [HarmonyPostfix]
    private static void SpawnLobbyPlayerPostfix()
    {
        MuckPackLobbyAvatarRuntime.EnsureLobbyRuntime();
    }

    [HarmonyPatch(typeof(LobbyVisuals), nameof(LobbyVisuals.CloseLobby))]
    [HarmonyPrefix]
    private static void CloseLobbyPrefix()
    {
        // As a prefix, cleanup happens while the lobby is still open; the reward session is reset
        // here as well as on lobby open.
        MuckPackLobbyAvatarRuntime.Cleanup();
        MuckPackLobbyChestRuntime.HideLobbyProp();
        MuckPackPowerupRewardRuntime.ResetSession();
    }

    [HarmonyPatch(typeof(SteamLobby), nameof(SteamLobby.StartLobby))]
    [HarmonyPrefix]
    private static void StartLobbyPrefix()
    {
        // Mirrors the OpenLobby pair: the chest session begins before StartLobby runs, and the
        // postfix makes sure the chest exists afterwards.
        MuckPackLobbyChestRuntime.BeginLobbySession();
    }

    [HarmonyPatch(typeof(SteamLobby), nameof(SteamLobby.StartLobby))]
    [HarmonyPostfix]
    private static void StartLobbyPostfix()
    {
        MuckPackLobbyChestRuntime.EnsureLobbyChest();
    }

    [HarmonyPatch(typeof(SteamLobby), nameof(SteamLobby.RemovePlayerFromLobby))]
    [HarmonyPostfix]
    private static void RemovePlayerPostfix(Friend friend)
    {
        // The departing player's Steam ID is dropped from each per-player runtime.
        ulong steamId = friend.Id.Value;
        MuckPackLobbyAvatarRuntime.RemovePlayer(steamId);
        MuckPackPlayerPresentationRuntime.RemovePlayer(steamId);
        MuckPackMultiplayerPatches.RemovePlayer(steamId);
        MuckPackPowerupRewardRuntime.RemovePlayer(steamId);
    }

    [HarmonyPatch(typeof(SteamLobby), nameof(SteamLobby.StartGame))]
    [HarmonyPrefix]
    private static void StartGamePrefix()
    {
        // Chest claims close and gameplay colors are prepared before StartGame's own code runs.
        MuckPackLobbyChestRuntime.CloseClaims();
        MuckPackLobbyAvatarRuntime.PrepareGameplayColors();
    }

    [HarmonyPatch(typeof(GameManager), nameof(GameManager.SpawnPlayer))]
    [HarmonyPostfix]
    private static void SpawnPlayerPostfix(int id)
    {
        // A player absent from GameManager.players is passed as null; PlayerManager.Start below
        // queues the colors again with the instance itself.
        PlayerManager player = GameManager.players != null && GameManager.players.TryGetValue(id, out PlayerManager found) ? found : null;
        MuckPackLobbyAvatarRuntime.QueueGameplayColors(id, player);
    }

    [HarmonyPatch(typeof(PlayerManager), nameof(PlayerManager.Start))]
    [HarmonyPostfix]
    private static void PlayerStartPostfix(PlayerManager __instance)
    {
        if (__instance != null)
        {
            MuckPackLobbyAvatarRuntime.QueueGameplayColors(__instance.id, __instance);
        }
        // The pending chest reward is tried on each player start, outside the null check.
        MuckPackLobbyChestRuntime.TryGrantPendingReward();
    }

    [HarmonyPatch(typeof(UnityEngine.UI.Button), nameof(UnityEngine.UI.Button.OnSubmit))]
    [HarmonyPrefix]
    private static bool ButtonOnSubmitPrefix(UnityEngine.EventSystems.BaseEventData eventData) =>
        !MuckPackLobbyInputPolicy.ShouldConsumeSubmit(MuckPackLobbyAvatarRuntime.IsMovementActive(), UnityEngine.Input.GetKeyDown(UnityEngine.KeyCode.Space), MuckPackLobbyAvatarRuntime.IsTextInputFocused(), false);
}
