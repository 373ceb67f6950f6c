/*
 * Harmony patches that take over Steam lobby creation and entry, clear leftover vanilla lobby
 * slots and sync the expansion pack's settings from host to clients. The host sends a 32-int
 * packet (28 pack-setting ints, then difficulty, game mode, friendly fire and a resolved seed)
 * plus the seed text. It sends on live UI edits, when a player joins and during game start, and
 * clients decode the packet in ClientHandlePackSettings. A selected checkpoint, when present,
 * replaces the live lobby controls for start and join sends. Clients remember the resolved seed
 * and compare it with the seed in the vanilla start packet.
 */
using System;
using System.Linq;
using System.Reflection;
using MuckExpansionPack.Networking;
using Steamworks;
using Steamworks.Data;
using TMPro;
using HarmonyLib;
using UnityEngine;

namespace MuckExpansionPack
{
	[HarmonyPatch]
	internal static class MuckPackLobbyPatches
	{
		private const string SessionId = "muck.expansionpack.settings.client";
		private const string SettingsPacketName = "ClientHandlePackSettings";
		/// <summary>
		/// Marks "no resolved seed". Live-UI sends carry it, and expectedResolvedSeed starts at it,
		/// so the start-game seed check is skipped until a host packet with a real seed arrives.
		/// </summary>
		private const int LiveSettingsSeed = int.MinValue;

		private static readonly Session session;
		/// <summary>
		/// In this class it is only assigned on construction and by a host packet with a real seed,
		/// so the value persists across later starts.
		/// </summary>
		private static int expectedResolvedSeed;

		static MuckPackLobbyPatches()
		{
			session = new Session(SessionId);
			expectedResolvedSeed = LiveSettingsSeed;
			// Host edits in the lobby UI are pushed to clients through BroadcastLiveSettings.
			MuckPackLobbyUi.HostSettingsChanged = BroadcastLiveSettings;
		}

		/// <summary>
		/// Replaces vanilla StartLobby entirely, since every path returns false. It either reopens
		/// a retained lobby this player hosts, or starts an owned creation, first wiping
		/// joined-lobby state when the retained lobby belongs to someone else.
		/// </summary>
		[HarmonyPatch(typeof(SteamManager), "StartLobby")]
		[HarmonyPrefix]
		private static bool SteamManagerStartLobbyPrefix()
		{
			bool hasRetainedLobby = MuckPackCheckpointUi.HasActiveLobby;
			bool isHost = MuckPackLobbyUi.IsLobbyHost();

			if (!MuckPackLobbyNavigationPolicy.ShouldReuseLobbyOnHostEntry(hasRetainedLobby, isHost))
			{
				if (hasRetainedLobby && !isHost)
				{
					// The player is leaving a joined lobby and intentionally creating their own.
					MuckPackCheckpointRuntime.ResetSession();
					MuckPackCheckpointUi.ResetLobbyNavigation();
					MuckPackLobbyAvatarRuntime.Cleanup();
					MuckPackLobbyAvatarRuntime.ResetLobbySessionColors();
					MuckPackHandshakeRuntime.ResetLobbyState();
					MuckPackRuntime.LogInfo("Cleared stale joined-lobby state before creating an owned Steam lobby.");
				}

				// A pending creation continues under its current generation. Otherwise
				// TryBeginLobbyCreation must claim a new one, and if it refuses nothing is
				// created. The generation passed along lets CreateOwnedLobby notice that it was
				// superseded.
				if (!MuckPackCheckpointUi.IsLobbyCreationPending &&
					!MuckPackCheckpointUi.TryBeginLobbyCreation(null))
				{
					return false;
				}

				CreateOwnedLobby(
					SteamManager.Instance,
					MuckPackCheckpointUi.LobbyCreationGeneration);
				return false;
			}

			LobbyVisuals visuals = LobbyVisuals.Instance;
			// Without the lobby UI the retained lobby cannot be shown, so the pending creation is
			// completed as failed.
			if (visuals == null || visuals.menuUi == null)
			{
				MuckPackCheckpointUi.CompleteLobbyCreation(false);
				return false;
			}

			visuals.menuUi.JoinLobby();
			MuckPackCheckpointUi.ConfigureLobbyChooser(LobbySettings.Instance);
			MuckPackCheckpointUi.CompleteLobbyCreation(true);
			MuckPackRuntime.LogInfo("Reused retained Steam lobby instead of creating a new lobby.");
			return false;
		}

		[HarmonyPatch(typeof(LobbySettings), "Start")]
		[HarmonyPostfix]
		private static void LobbySettingsStartPostfix(LobbySettings __instance)
		{
			MuckPackLobbyUi.TryCreate(__instance);
		}

		/// <summary>
		/// Before OpenLobby, when the navigation policy says so given that some slot is still
		/// active, every slot is hidden, its name text is blanked and its name object is hidden.
		/// </summary>
		[HarmonyPatch(typeof(LobbyVisuals), "OpenLobby")]
		[HarmonyPrefix]
		private static void LobbyVisualsOpenLobbyPrefix(LobbyVisuals __instance)
		{
			if (__instance == null || __instance.lobbyPlayers == null)
			{
				return;
			}

			bool lobbyAlreadyOpen = __instance.lobbyPlayers.Any(player => player != null && player.activeSelf);
			if (!MuckPackLobbyNavigationPolicy.ShouldClearStaleLobbyPlayersBeforeOpen(lobbyAlreadyOpen))
			{
				return;
			}

			int cleared = 0;
			// Each name array is bounds-checked on its own because its length is not assumed to
			// match lobbyPlayers.
			for (int index = 0; index < __instance.lobbyPlayers.Length; index++)
			{
				GameObject player = __instance.lobbyPlayers[index];
				if (player != null && player.activeSelf)
				{
					player.SetActive(false);
					cleared++;
				}

				if (__instance.playerNames != null &&
					index < __instance.playerNames.Length &&
					__instance.playerNames[index] != null)
				{
					__instance.playerNames[index].text = string.Empty;
				}

				if (__instance.lobbyPlayerNames != null &&
					index < __instance.lobbyPlayerNames.Length &&
					__instance.lobbyPlayerNames[index] != null)
				{
					__instance.lobbyPlayerNames[index].gameObject.SetActive(false);
				}
			}

			MuckPackRuntime.LogInfo("Cleared " + cleared + " stale vanilla lobby player profile(s) before OpenLobby.");
		}

		/// <summary>
		/// Runs for both reused and newly created lobbies, marking the lobby opened and completing
		/// the creation as successful.
		/// </summary>
		[HarmonyPatch(typeof(LobbyVisuals), "OpenLobby")]
		[HarmonyPostfix]
		private static void LobbyVisualsOpenLobbyPostfix()
		{
			MuckPackCheckpointUi.MarkLobbyOpened();
			MuckPackCheckpointUi.ConfigureLobbyChooser(LobbySettings.Instance);
			MuckPackCheckpointUi.CompleteLobbyCreation(true);
		}

		/// <summary>
		/// Vanilla's created callback never runs; CreateOwnedLobby configures the lobby itself.
		/// </summary>
		[HarmonyPatch(typeof(SteamManager), "OnLobbyCreatedCallback")]
		[HarmonyPrefix]
		private static bool SteamManagerOnLobbyCreatedPrefix(Result result, Lobby lobby)
		{
			// The explicit creation in CreateOwnedLobby owns the created lobby.
			return false;
		}

		/// <summary>
		/// Skips vanilla only when the local player owns the entered lobby. With no SteamManager
		/// instance, or with another owner, vanilla handling runs.
		/// </summary>
		[HarmonyPatch(typeof(SteamManager), "OnLobbyEnteredCallback")]
		[HarmonyPrefix]
		private static bool SteamManagerOnOwnedLobbyEnteredPrefix(Lobby lobby)
		{
			// An owned lobby is already started by our creation, while joined lobbies stay vanilla.
			return SteamManager.Instance == null || lobby.Owner.Id.Value != SteamManager.Instance.PlayerSteamId.Value;
		}

		/// <summary>
		/// This is async void, so all failures are caught inside. It requests an 8-member lobby and
		/// then confirms that this attempt still owns the creation and that the scene singletons
		/// exist. If either check fails, it leaves the new lobby instead of showing it.
		/// </summary>
		private static async void CreateOwnedLobby(SteamManager manager, int attempt)
		{
			Lobby? created = null;
			try
			{
				created = await SteamMatchmaking.CreateLobbyAsync(8);
				if (!created.HasValue)
				{
					throw new InvalidOperationException("Steam returned no lobby.");
				}

				// The await can finish after a newer generation has started or the scene has been
				// torn down. In those cases the lobby is left so it is not kept open unused.
				if (!MuckPackCheckpointUi.OwnsLobbyCreation(attempt) ||
					manager == null || LobbyVisuals.Instance == null || LobbySettings.Instance == null)
				{
					created.Value.Leave();
					return;
				}

				Lobby lobby = created.Value;
				lobby.SetPublic();
				lobby.SetData("Version", Application.version ?? string.Empty);

				// Records the lobby and the local player as its owner on the manager. Two private
				// fields are reached by reflection, and a field that is not found is skipped
				// through ?. instead of throwing.
				manager.currentLobby = lobby;
				manager.lobbyOwnerSteamId = manager.PlayerSteamId;
				manager.LobbyPartnerDisconnected = false;
				FieldInfo hostedLobbyField = AccessTools.Field(typeof(SteamManager), "hostedMultiplayerLobby");
				FieldInfo ownerField = AccessTools.Field(typeof(SteamManager), "originalLobbyOwnerId");
				hostedLobbyField?.SetValue(manager, lobby);
				ownerField?.SetValue(manager, manager.PlayerSteamId);

				SteamLobby.Instance.StartLobby(manager.PlayerSteamId, lobby);
				LobbyVisuals.Instance.OpenLobby(lobby);
				// The lobby becomes joinable only after its UI has been opened.
				lobby.SetJoinable(true);
				MuckPackCheckpointUi.CompleteLobbyCreation(true);
			}
			catch (Exception ex)
			{
				// Any lobby that was created is left on failure, including when a later
				// configuration step threw.
				if (created.HasValue)
				{
					created.Value.Leave();
				}

				if (MuckPackCheckpointUi.LobbyCreationGeneration != attempt)
				{
					// A create can still finish after this attempt is abandoned. Its result now
					// belongs to no UI, so it must not break a new attempt.
					return;
				}

				MuckPackCheckpointUi.CompleteLobbyCreation(false);
				MuckPackRuntime.LogWarning("Steam lobby creation failed: " + ex.Message);
				if (StatusMessage.Instance != null)
				{
					StatusMessage.Instance.DisplayMessage("Could not create lobby. Please try Host Game again.");
				}
			}
		}

		[HarmonyPatch(typeof(SteamLobby), "StartLobby")]
		[HarmonyPostfix]
		private static void SteamLobbyStartLobbyPostfix()
		{
			MuckPackLobbyUi.RefreshLobbySidePanel();
		}

		[HarmonyPatch(typeof(LocalClient), "InitializeClientData")]
		[HarmonyPostfix]
		private static void LocalClientInitializeClientDataPostfix()
		{
			try
			{
				MuckPackPacketBinding.BindClient(session, SettingsPacketName, ClientHandlePackSettings);
				MuckPackRuntime.LogInfo("Registered Muck Expansion Pack client settings packet.");
			}
			catch (Exception ex)
			{
				MuckPackRuntime.LogWarning("Could not register Muck Expansion Pack client settings packet: " + ex.Message);
			}
		}

		/// <summary>
		/// A mismatch is only logged and the vanilla seed stays in effect. Island size is applied
		/// on every start.
		/// </summary>
		[HarmonyPatch(typeof(ClientHandle), "StartGame")]
		[HarmonyPostfix]
		private static void ClientHandleStartGamePostfix()
		{
			if (expectedResolvedSeed != LiveSettingsSeed &&
				GameManager.gameSettings != null &&
				GameManager.gameSettings.Seed != expectedResolvedSeed)
			{
				MuckPackRuntime.LogWarning(
					"Host seed mismatch. Expected " + expectedResolvedSeed +
					" but vanilla start packet supplied " + GameManager.gameSettings.Seed + ".");
			}

			EvenBetterBiggerMapsRuntime.ApplyIslandSize();
		}

		/// <summary>
		/// Authoritative starts apply selected-checkpoint settings and broadcast that exact
		/// payload. Fresh starts read the live UI state.
		/// </summary>
		[HarmonyPatch(typeof(SteamLobby), "StartGame")]
		[HarmonyPrefix]
		private static void SteamLobbyStartGamePrefix()
		{
			// The checkpoint session state decides whether start settings apply at all. When they
			// do not, no settings are applied and no packet is sent here.
			if (!MuckPackCheckpointFlowPolicy.ShouldApplyStartSettings(MuckPackCheckpointRuntime.SessionState))
			{
				return;
			}

			MuckPackSettings authoritativeSettings;
			int difficulty, gameMode, friendlyFire, resolvedSeed;
			// On the checkpoint path the resolved seed is sent both as text and as the resolved
			// int, so clients can check it at start.
			if (TryGetAuthoritativeStartSettings(out authoritativeSettings, out difficulty, out gameMode, out friendlyFire, out resolvedSeed))
			{
				MuckPackRuntime.ApplySettings(authoritativeSettings, "selected phase two checkpoint");
				BroadcastHostSettings(
					authoritativeSettings,
					difficulty,
					gameMode,
					friendlyFire,
					resolvedSeed.ToString(),
					resolvedSeed);
				return;
			}

			MuckPackSettings settings = MuckPackLobbyUi.ReadSettings();
			MuckPackRuntime.ApplySettings(settings, "host lobby");
			// On the live path LiveSettingsSeed is sent, so clients keep any seed they expected
			// earlier.
			BroadcastHostSettings(
				settings,
				MuckPackLobbyUi.ReadVanillaDifficulty(),
				MuckPackLobbyUi.ReadVanillaGameMode(),
				MuckPackLobbyUi.ReadFriendlyFireValue(),
				MuckPackLobbyUi.ReadSeedText(),
				LiveSettingsSeed);
		}

		/// <summary>
		/// Runs on the GameSettings that vanilla built. A checkpoint overwrites its seed,
		/// difficulty, mode and friendly fire. Otherwise the values vanilla resolved, including the
		/// numeric seed, are broadcast.
		/// </summary>
		[HarmonyPatch(typeof(SteamLobby), "MakeSettings")]
		[HarmonyPostfix]
		private static void SteamLobbyMakeSettingsPostfix(GameSettings __result)
		{
			if (__result == null)
			{
				return;
			}

			MuckPackSettings authoritativeSettings;
			int difficulty, gameMode, friendlyFire, resolvedSeed;
			if (TryGetAuthoritativeStartSettings(out authoritativeSettings, out difficulty, out gameMode, out friendlyFire, out resolvedSeed))
			{
				__result.Seed = resolvedSeed;
				__result.difficulty = (GameSettings.Difficulty)difficulty;
				__result.gameMode = (GameSettings.GameMode)gameMode;
				__result.friendlyFire = (GameSettings.FriendlyFire)friendlyFire;
				MuckPackRuntime.ApplySettings(authoritativeSettings, "selected phase two checkpoint");
				BroadcastHostSettings(
					authoritativeSettings,
					difficulty,
					gameMode,
					friendlyFire,
					resolvedSeed.ToString(),
					resolvedSeed);
				return;
			}

			MuckPackSettings settings = MuckPackLobbyUi.ReadSettings();
			MuckPackRuntime.ApplySettings(settings, "host resolved lobby");
			BroadcastHostSettings(
				settings,
				(int)__result.difficulty,
				(int)__result.gameMode,
				(int)__result.friendlyFire,
				MuckPackLobbyUi.ReadSeedText(),
				__result.Seed);
		}

		/// <summary>
		/// A newly selected checkpoint is the source of truth for the map seed and host packets.
		/// The live lobby controls are stale by design during continuation.
		/// </summary>
		private static bool TryGetAuthoritativeStartSettings(
			out MuckPackSettings settings,
			out int difficulty,
			out int gameMode,
			out int friendlyFire,
			out int seed)
		{
			// Returns false without logging when no checkpoint is selected. Callers then fall back
			// to live lobby values.
			if (!MuckPackCheckpointRuntime.TryGetSelectedLobbySettings(
					out settings, out difficulty, out gameMode, out friendlyFire, out seed))
			{
				return false;
			}

			MuckPackRuntime.LogInfo(
				"Selected checkpoint settings are authoritative for continued run: seed=" + seed +
				", islandSize=" + settings.MapSettings.IslandSize + ".");
			return true;
		}

		[HarmonyPatch(typeof(SteamLobby), "AddPlayerToLobby")]
		[HarmonyPostfix]
		private static void SteamLobbyAddPlayerToLobbyPostfix(Steamworks.Friend friend)
		{
			// Only the host sends, and only to a joiner already mapped to a client id. The packet
			// goes to that client alone.
			int clientId;
			if (!MuckPackLobbyUi.IsLobbyHost() || SteamLobby.steamIdToClientId == null ||
				!SteamLobby.steamIdToClientId.TryGetValue(friend.Id.Value, out clientId))
			{
				return;
			}

			MuckPackSettings selectedSettings;
			int difficulty, gameMode, friendlyFire, resolvedSeed;
			if (MuckPackCheckpointRuntime.TryGetSelectedLobbySettings(
					out selectedSettings, out difficulty, out gameMode, out friendlyFire, out resolvedSeed))
			{
				BroadcastHostSettings(
					selectedSettings,
					difficulty,
					gameMode,
					friendlyFire,
					resolvedSeed.ToString(),
					resolvedSeed,
					clientId);
				return;
			}

			BroadcastHostSettings(
				MuckPackLobbyUi.ReadSettings(),
				MuckPackLobbyUi.ReadVanillaDifficulty(),
				MuckPackLobbyUi.ReadVanillaGameMode(),
				MuckPackLobbyUi.ReadFriendlyFireValue(),
				MuckPackLobbyUi.ReadSeedText(),
				LiveSettingsSeed,
				clientId);
		}

		/// <summary>
		/// Target of the lobby UI change callback. Every send from here is tagged with
		/// LiveSettingsSeed.
		/// </summary>
		private static void BroadcastLiveSettings(
			MuckPackSettings settings,
			int difficulty,
			int gameMode,
			int friendlyFire,
			string seed)
		{
			// Ignore any live-control echo while a checkpoint continuation is armed.
			if (MuckPackCheckpointRuntime.IsContinuing)
			{
				MuckPackRuntime.LogInfo("Ignored editable lobby settings while checkpoint continuation is armed.");
				return;
			}

			BroadcastHostSettings(settings, difficulty, gameMode, friendlyFire, seed, LiveSettingsSeed);
		}

		private static void BroadcastHostSettings(
			MuckPackSettings settings,
			int difficulty,
			int gameMode,
			int friendlyFire,
			string seed,
			int resolvedSeed,
			int? targetClientId = null)
		{
			try
			{
				// Layout: slots 0 to 27 come from ToPacketInts, then 28 holds difficulty, 29 game
				// mode, 30 friendly fire and 31 the resolved seed. ClientHandlePackSettings reads
				// them back in this exact order. Any failure in building or sending is logged by
				// the catch below.
				int[] packetInts = settings.ToPacketInts();
				int[] fullPacket = new int[32];
				Array.Copy(packetInts, fullPacket, packetInts.Length);
				fullPacket[28] = difficulty;
				fullPacket[29] = gameMode;
				fullPacket[30] = friendlyFire;
				fullPacket[31] = resolvedSeed;

				Networking.Data data = new Networking.Data();
				data.ints = fullPacket;
				// A null seed text is sent as empty, so the receiver's ReadString always has a
				// value.
				data.strings = new[] { seed ?? string.Empty };

				if (targetClientId.HasValue)
				{
					session.SendPacketToClient(targetClientId.Value, SettingsPacketName, data);
				}
				else
				{
					session.SendPacketToAllClients(SettingsPacketName, data);
				}

				// Each successful send, whether targeted or to all clients, also broadcasts the
				// lobby mode with false.
				MuckPackCheckpointRuntime.BroadcastLobbyMode(false);

				MuckPackRuntime.LogInfo(
					(targetClientId.HasValue
						? "Sent Muck Expansion Pack lobby settings to client " + targetClientId.Value
						: "Broadcast Muck Expansion Pack lobby settings to clients") +
					(resolvedSeed == LiveSettingsSeed ? "." : " with resolved seed " + resolvedSeed + "."));
			}
			catch (Exception ex)
			{
				MuckPackRuntime.LogWarning("Could not broadcast Muck Expansion Pack lobby settings: " + ex.Message);
			}
		}

		/// <summary>
		/// Reads all 32 ints and the string before checking host status, so the whole packet is
		/// consumed either way. Non-hosts decode the settings with the runtime fallback, then apply
		/// them to the runtime and the UI.
		/// </summary>
		private static void ClientHandlePackSettings(Packet packet)
		{
			int[] packetInts = new int[28];
			for (int index = 0; index < packetInts.Length; index++)
			{
				packetInts[index] = packet.ReadInt();
			}

			int difficulty = packet.ReadInt();
			int gameMode = packet.ReadInt();
			int friendlyFire = packet.ReadInt();
			int resolvedSeed = packet.ReadInt();
			string seed = packet.ReadString();

			if (!MuckPackSettingsSyncPolicy.ShouldApplyRemoteSettings(MuckPackLobbyUi.IsLobbyHost()))
			{
				return;
			}

			MuckPackSettings settings = MuckPackSettings.FromPacketInts(packetInts, MuckPackRuntime.GetFallbackSettings());
			MuckPackRuntime.ApplySettings(settings, "host packet");
			MuckPackLobbyUi.ApplyRemoteSettings(settings, difficulty, gameMode, friendlyFire, seed);
			// A live packet leaves any earlier expected seed in place. For example, a checkpoint
			// packet with seed 1234 followed by a live edit still expects 1234 at start.
			if (resolvedSeed != LiveSettingsSeed)
			{
				expectedResolvedSeed = resolvedSeed;
			}

			EvenBetterBiggerMapsRuntime.ApplyIslandSize();
		}
	}
}
