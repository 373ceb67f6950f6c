/*
 * Harmony hooks that change the game's own methods where a player, grave or mob is on the Other
 * Muck island or is one of the mod's special mobs. A prefix that returns false skips the game
 * method, a postfix adjusts what it did, and a finalizer runs even if the method throws. Three
 * pieces of state are shared: the grave claim set with its run generation, a depth counter for
 * trader projectile spawns, and a per-call state object that lets a prefix change a mob's
 * multiplier for one spawn call. The matching postfix or finalizer puts that multiplier back
 * exactly once.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace TheOtherMuck
{
    [HarmonyPatch]
    internal static class TheOtherMuckPatches
    {
        /// <summary>
        /// Ids of dead players who already got a grave broadcast in the current run. It is cleared
        /// when the run generation changes and in GameManager.Start, and an entry is removed when
        /// that player is revived.
        /// </summary>
        private static readonly HashSet<int> GraveClaims = new HashSet<int>();
        /// <summary>
        /// Starts at -1, so unless RunGeneration is also -1, the first grave check clears the set
        /// and takes on the current generation.
        /// </summary>
        private static long graveGeneration = -1L;
        /// <summary>
        /// Number of SpawnMobProjectile calls for a trader mob that are running right now. It goes
        /// up in the spawn prefix and down in RestoreMobProjectileSpawnState, and DisableCollider
        /// reads it.
        /// </summary>
        private static int traderProjectileSpawnDepth;
        /// <summary>
        /// Reflection handle to the private "mob" field of MobServer. If the lookup fails it is
        /// null and the dragon patches pass a null mob on.
        /// </summary>
        private static readonly FieldInfo MobServerMobField = AccessTools.Field(typeof(MobServer), "mob");

        [HarmonyPatch(typeof(RotateNeck), "LateUpdate")]
        [HarmonyPrefix]
        private static bool MommyNeckReady(RotateNeck __instance, Transform ___currentBreath)
        {
            // Unmarked necks always run the game's LateUpdate. Marked necks run it only when every
            // reference it reads is set, and the frame is skipped otherwise.
            return __instance.GetComponent<OtherMuckMommyNeckMarker>() == null ||
                (__instance.mob != null && __instance.neck != null && __instance.neckForward != null &&
                 __instance.head != null && __instance.realHead != null && ___currentBreath != null);
        }

        [HarmonyPatch(typeof(BobMob), "ExtraUpdate")]
        [HarmonyPrefix]
        private static bool MommyMotion(BobMob __instance)
        {
            // A true result from UpdateMotion means the runtime moved the mob itself, so the
            // game's ExtraUpdate is skipped.
            return !OtherBobCombatRuntime.UpdateMotion(__instance);
        }

        [HarmonyPatch(typeof(Mob), "Knockback")]
        [HarmonyPrefix]
        private static bool MommyKnockbackReady(Mob __instance)
        {
            // For an OtherBob, knockback runs only with an agent and an animator present and the
            // agent on the NavMesh. Every other mob takes the game's path unchanged.
            return !TheOtherMuckRuntime.IsOtherBob(__instance) ||
                (__instance.agent != null && __instance.animator != null && __instance.agent.isOnNavMesh);
        }

        [HarmonyPatch(typeof(PlayerStatus), "DealDamage")]
        [HarmonyPrefix]
        private static bool GuidedTransferLocalDamage()
        {
            // While a local transfer is active, DealDamage is skipped entirely on this client.
            return !OtherMuckSummitRuntime.LocalTransferActive;
        }

        [HarmonyPatch(typeof(Player), "Damage")]
        [HarmonyPrefix]
        private static bool GuidedTransferHostDamage(Player __instance, ref int __result)
        {
            // Only the host steps in. For a protected player the game's Damage is skipped, so the
            // player's hp is not lowered.
            if (!LocalClient.serverOwner || !OtherMuckSummitRuntime.IsProtected(__instance.steamId.Value)) return true;
            // Returns the unchanged current hp as the method's result.
            __result = __instance.currentHp;
            return false;
        }

        [HarmonyPatch(typeof(GravePing), "Update")]
        [HarmonyPrefix]
        private static bool ShowIslandGraveMarker(GravePing __instance)
        {
            // Off the island the game's marker update runs as normal. On the island the game's
            // update never runs, because every later path returns false.
            if (!TheOtherMuckRuntime.IsPositionOnOtherMuck(__instance.transform.position)) return true;
            // Without a local player camera the marker is left as it was for this frame.
            if (PlayerMovement.Instance == null || PlayerMovement.Instance.playerCam == null) return false;
            GraveInteract grave = __instance.transform.root.GetComponentInChildren<GraveInteract>();
            if (grave == null || __instance.pingText == null || __instance.transform.childCount == 0) return false;
            __instance.transform.GetChild(0).gameObject.SetActive(true);
            // A positive height means the grave is above the player. The label appears only past 5
            // units: a height of -12.4 gives " · 12m below you".
            float height = grave.transform.position.y - PlayerMovement.Instance.transform.position.y;
            string heightLabel = Mathf.Abs(height) > 5f
                ? " · " + Mathf.RoundToInt(Mathf.Abs(height)) + "m " + (height > 0f ? "above you" : "below you")
                : "";
            // The timer is cut down to a whole number, so a timeLeft of 9.8 shows "(9)". The timer
            // is left out once it reaches 0.
            __instance.pingText.text = "Revive " + grave.username +
                (grave.timeLeft > 0f ? " (" + (int)grave.timeLeft + ")" : "") + heightLabel;
            float distance = Vector3.Distance(__instance.transform.position, PlayerMovement.Instance.playerCam.position);
            // Scale grows with distance beyond 5 units. At 5 units or closer the scale is 0, so
            // the marker is hidden; at 15 units it is 0.4 × 10 = 4.
            __instance.transform.localScale = 0.4f * Mathf.Clamp(distance - 5f, 0f, 5000f) * Vector3.one;
            return false;
        }

        [HarmonyPatch(typeof(ItemManager), "PickupItem")]
        [HarmonyPrefix]
        private static void DiagnoseGemPickup(ItemManager __instance, int objectID)
        {
            // This prefix only logs and returns void, so PickupItem always runs. It logs only for
            // island objects whose item name the pillar policy calls a weapon gem.
            if (__instance.list == null || !__instance.list.TryGetValue(objectID, out GameObject obj) ||
                obj == null || !TheOtherMuckRuntime.IsPositionOnOtherMuck(obj.transform.position)) return;
            Item item = obj.GetComponent<Item>();
            if (item != null && item.item != null && OtherMuckPillarRewardPolicy.IsWeaponGem(item.item.name))
                Debug.Log("[TheOtherMuck] Gem pickup receipt role=" + (LocalClient.serverOwner ? "host" : "peer") +
                    " name=" + item.item.name + " item=" + item.item.id + " object=" + objectID);
        }

        [HarmonyPatch(typeof(GameManager), nameof(GameManager.GetGravePosition))]
        [HarmonyPrefix]
        private static bool FindIslandGrave(GameManager __instance, int playerId, ref Vector3 __result)
        {
            // The game's grave position is used when the player is unknown or not on the island.
            if (GameManager.players == null || !GameManager.players.TryGetValue(playerId, out PlayerManager player) ||
                player == null || !TheOtherMuckRuntime.IsPositionOnOtherMuck(player.transform.position)) return true;
            Vector3 origin = player.transform.position;
            Vector3 fallback = origin;
            float bestHeight = float.NegativeInfinity;
            // Probes the player's own position and four points 1.5 units away on the horizontal
            // axes.
            Vector3[] offsets = { Vector3.zero, Vector3.right * 1.5f, Vector3.left * 1.5f, Vector3.forward * 1.5f, Vector3.back * 1.5f };
            // Each probe casts from 0.3 units above itself down to 8000 units and looks at every
            // ground hit. The highest hit wins if the support policy accepts it and a capsule of
            // radius 0.3, from 0.4 to 1.7 units above it, touches no ground.
            foreach (Vector3 offset in offsets)
            foreach (RaycastHit hit in Physics.RaycastAll(origin + offset + Vector3.up * 0.3f, Vector3.down, 8000f,
                         __instance.whatIsGround, QueryTriggerInteraction.Ignore))
                if (OtherMuckGravePolicy.IsSupport(origin.y, hit.point.y, hit.normal.y, hit.collider.isTrigger) &&
                    hit.point.y > bestHeight &&
                    !Physics.CheckCapsule(hit.point + Vector3.up * 0.4f, hit.point + Vector3.up * 1.7f, .3f,
                        __instance.whatIsGround, QueryTriggerInteraction.Ignore))
                {
                    fallback = hit.point;
                    bestHeight = hit.point.y;
                }
            // If no hit qualifies, the player's own position becomes the grave position.
            __result = fallback;
            return false;
        }

        [HarmonyPatch(typeof(ServerSend), "PlayerDied")]
        [HarmonyPostfix]
        private static void RestoreIslandGrave(int deadPlayerId, Vector3 gravePos)
        {
            // Runs after the game's PlayerDied. The grave policy decides from five inputs: host or
            // not, managers present, boat departed, mode other than Coop, and grave on the island.
            if (!OtherMuckGravePolicy.ShouldRestore(LocalClient.serverOwner, GameManager.instance != null && ResourceManager.Instance != null,
                    GameManager.instance != null && GameManager.instance.boatLeft, GameManager.gameSettings != null && GameManager.gameSettings.gameMode != GameSettings.GameMode.Coop,
                    TheOtherMuckRuntime.IsPositionOnOtherMuck(gravePos))) return;
            // A new run generation makes older claims meaningless, so they are dropped.
            if (graveGeneration != TheOtherMuckRuntime.RunGeneration)
            {
                GraveClaims.Clear();
                graveGeneration = TheOtherMuckRuntime.RunGeneration;
            }
            // Add returns false when this player already has a grave this run, so no second grave
            // is sent.
            if (!GraveClaims.Add(deadPlayerId)) return;
            int objectId = ResourceManager.Instance.GetNextId();
            // The packet carries the dead player's id, a fresh object id and the grave position,
            // in that order. It goes to every client through the private SendTCPDataToAll, found
            // by reflection.
            using (Packet packet = new Packet(53))
            {
                packet.Write(deadPlayerId);
                packet.Write(objectId);
                packet.Write(gravePos);
                AccessTools.Method(typeof(ServerSend), "SendTCPDataToAll", new[] { typeof(Packet) }, null)
                    .Invoke(null, new object[] { packet });
            }
            Debug.Log("[TheOtherMuck] Grave player=" + deadPlayerId + " object=" + objectId +
                " position=" + gravePos);
        }
        [HarmonyPatch(typeof(ServerSend), "RevivePlayer")]
        [HarmonyPostfix]
        private static void ReleaseGraveClaim(int revivedId) { GraveClaims.Remove(revivedId); }

        [HarmonyPatch(typeof(DetectInteractables), "Update")]
        [HarmonyPostfix]
        private static void CenterPillarPrompt(DetectInteractables __instance, Transform ___interactUi)
        {
            // Runs after the game has placed the prompt. For a pillar it moves the prompt to the
            // pillar's anchor child; without that child the game's placement stays.
            OtherMuckAncientPillarInteractable pillar = __instance.currentInteractable as OtherMuckAncientPillarInteractable;
            if (pillar == null || ___interactUi == null) return;
            Transform anchor = pillar.transform.Find("AncientPillarPromptAnchor");
            if (anchor != null) ___interactUi.position = anchor.position;
        }

        [HarmonyPatch(typeof(PickupInteract), nameof(PickupInteract.Interact))]
        [HarmonyPrefix]
        private static bool MuckshroomPickupCapacityPrefix(PickupInteract __instance)
        {
            // Only Muckshroom pickups are checked against local inventory room. If InventoryUI is
            // missing, a Muckshroom interact is skipped.
            return __instance.item == null || __instance.item.name != "Muckshroom" ||
                (InventoryUI.Instance != null && InventoryUI.Instance.CanPickup(__instance.item));
        }

        [HarmonyPatch(typeof(ServerHandle), nameof(ServerHandle.ItemInteract))]
        [HarmonyPrefix]
        private static bool ValidateMuckshroomPickup(int fromClient, Packet packet)
        {
            // Packets too short for an id, and a missing ResourceManager, fall through to the
            // game's handler.
            if (packet == null || packet.UnreadLength() < 4 || ResourceManager.Instance == null) return true;
            // The false argument reads the id without moving the read position, so the game's
            // handler can still read the same id.
            int resourceId = packet.ReadInt(false);
            if (!ResourceManager.Instance.list.TryGetValue(resourceId, out GameObject resource) || resource == null) return true;
            PickupInteract pickup = resource.GetComponent<PickupInteract>();
            if (pickup == null || pickup.item == null || pickup.item.name != "Muckshroom") return true;
            // A request from an unknown client or player is dropped and the game's handler never
            // runs.
            if (!(Server.clients != null && Server.clients.TryGetValue(fromClient, out Client client) && client != null && client.player != null &&
                  GameManager.players != null && GameManager.players.TryGetValue(fromClient, out PlayerManager player) && player != null)) return false;
            player = GameManager.players[fromClient];
            // The policy decides from the alive-and-connected flag and the distance between player
            // and resource.
            return MuckshroomPolicy.CanRequestPickup(true, !player.dead && !player.disconnected, Vector3.Distance(player.transform.position, resource.transform.position));
        }

        [HarmonyPatch(typeof(PlayerStatus), "Awake")]
        [HarmonyPostfix]
        private static void PlayerStatusAwakePostfix(PlayerStatus __instance)
        {
            OtherMuckWindAppearanceRuntime.NotifyPlayerStatusReady(__instance);
        }

        [HarmonyPatch(typeof(AddToResources), "Start")]
        [HarmonyPrefix]
        private static bool AddToResourcesStartPrefix(AddToResources __instance)
        {
            // A true result means the mod registered the resource, so the game's Start is skipped.
            return !TheOtherMuckRuntime.TryRegisterOtherMuckResource(__instance);
        }

        [HarmonyPatch(typeof(LobbyVisuals), nameof(LobbyVisuals.OpenLobby))]
        [HarmonyPostfix]
        private static void LobbyVisualsOpenLobbyPostfix()
        {
            // Opening the lobby clears leftover run UI and controllers, then preloads the mod's
            // audio.
            TheOtherMuckRuntime.CleanupPersistentRunUiAndControllers();
            OtherMuckAudio.PreloadAll();
        }

        [HarmonyPatch(typeof(Dragon), "OnDestroy")]
        [HarmonyPrefix]
        private static bool DragonOnDestroyPrefix(Dragon __instance)
        {
            // The runtime's return value alone decides whether the game's OnDestroy runs.
            return TheOtherMuckRuntime.HandleDragonDestroyed(__instance);
        }

        [HarmonyPatch(typeof(GameManager), "Start")]
        [HarmonyPostfix]
        private static void GameManagerStartPostfix()
        {
            // Each GameManager.Start forgets grave claims before the runtime resets.
            GraveClaims.Clear();
            TheOtherMuckRuntime.ResetForNewGame();
        }

        [HarmonyPatch(typeof(GameManager), nameof(GameManager.LeaveGame))]
        [HarmonyPrefix]
        private static void GameManagerLeaveGamePrefix()
        {
            // Leaving the game and returning to the menu both clean up and release cached clips
            // before the game's method runs.
            TheOtherMuckRuntime.CleanupPersistentRunUiAndControllers();
            OtherMuckAudio.ReleaseCachedClips();
        }

        [HarmonyPatch(typeof(GameManager), nameof(GameManager.ReturnToMenu))]
        [HarmonyPrefix]
        private static void GameManagerReturnToMenuPrefix()
        {
            TheOtherMuckRuntime.CleanupPersistentRunUiAndControllers();
            OtherMuckAudio.ReleaseCachedClips();
        }

        [HarmonyPatch(typeof(Boat), nameof(Boat.LeaveIsland))]
        [HarmonyPrefix]
        private static bool BoatLeaveIslandPrefix(Boat __instance, ref bool ___sinking, FinishGameInteract ___wheelInteract, ObjectivePing ___wheelPing)
        {
            // A true result means the runtime handled the departure, and the game's LeaveIsland is
            // skipped. The ref lets it write the boat's private sinking flag.
            return !TheOtherMuckRuntime.TryPreserveWheelAndLeaveIsland(
                __instance, ref ___sinking, ___wheelInteract, ___wheelPing);
        }

        [HarmonyPatch(typeof(GameManager), nameof(GameManager.UpdateDay))]
        [HarmonyPostfix]
        private static void GameManagerUpdateDayPostfix(int day)
        {
            // The old day is taken before the update, so only a real change is logged, and only
            // after the island has been entered.
            int previousOtherMuckDay = OtherMuckProgressionState.OtherMuckDay;
            OtherMuckProgressionState.OnVanillaDayChanged(day, TheOtherMuckRuntime.State);
            if (OtherMuckProgressionState.HasEnteredOtherMuck && previousOtherMuckDay != OtherMuckProgressionState.OtherMuckDay)
                Debug.Log("[TheOtherMuck] vanillaDay=" + day + ", otherMuckDay=" + OtherMuckProgressionState.OtherMuckDay + ".");
        }

        [HarmonyPatch(typeof(GameLoop), "StartNight")]
        [HarmonyPrefix]
        private static bool GameLoopStartNightPrefix()
        {
            // The same check gates StartNight, StartBoss and CheckMobSpawns.
            return !TheOtherMuckRuntime.ShouldSuppressVanillaNightSystems();
        }

        [HarmonyPatch(typeof(MusicController), nameof(MusicController.PlaySong))]
        [HarmonyPrefix]
        private static bool MusicControllerPlaySongPrefix()
        {
            return !OtherMuckAmbientAudioPolicy.ShouldSuppressVanillaMusic(TheOtherMuckRuntime.State);
        }

        [HarmonyPatch(typeof(GameLoop), "DayLoop")]
        [HarmonyPostfix]
        private static void GameLoopDayLoopPostfix()
        {
            TheOtherMuckRuntime.TryShowFirstNightWarning();
        }

        [HarmonyPatch(typeof(GameLoop), "StartBoss")]
        [HarmonyPrefix]
        private static bool GameLoopStartBossPrefix()
        {
            return !TheOtherMuckRuntime.ShouldSuppressVanillaNightSystems();
        }

        [HarmonyPatch(typeof(GameLoop), "CheckMobSpawns")]
        [HarmonyPrefix]
        private static bool GameLoopCheckMobSpawnsPrefix()
        {
            return !TheOtherMuckRuntime.ShouldSuppressVanillaNightSystems();
        }

        [HarmonyPatch(typeof(MobSpawner), nameof(MobSpawner.SpawnMob))]
        [HarmonyPostfix]
        private static void SpawnMobPostfix(int mobId, float multiplier, float bossMultiplier)
        {
            // Runs after the game has spawned the mob, applying balance, audio, OtherBob visuals
            // and island visuals in that order.
            TheOtherMuckRuntime.ApplyEasyArmyBalance(mobId, bossMultiplier);
            TheOtherMuckRuntime.TryHandleMobSpawnedForAudio(mobId);
            TheOtherMuckRuntime.ApplyOtherBobVisuals(mobId);
            TheOtherMuckRuntime.ApplyOtherMuckMobVisuals(mobId, multiplier);
        }

        [HarmonyPatch(typeof(HitableMob), nameof(HitableMob.OnKill))]
        [HarmonyPrefix]
        private static void HitableMobOnKillPrefix(HitableMob __instance)
        {
            // As a prefix these run before the game's kill handling.
            TheOtherMuckRuntime.TryHandleSmeagullKilled(__instance);
            TheOtherMuckRuntime.TryHandleFinalArmyMobKilled(__instance);
            TheOtherMuckRuntime.TrySplitOtherMuckMob(__instance);
        }

        [HarmonyPatch(typeof(ServerHandle), nameof(ServerHandle.PlayerDamageMob))]
        [HarmonyPrefix]
        private static bool ServerHandlePlayerDamageMobPrefix(ref Packet packet)
        {
            if (packet == null || MobManager.Instance == null || MobManager.Instance.mobs == null)
                return true;

            // Copies the unread bytes without moving the original's read position, so an unchanged
            // packet still reads from the start in the game's handler. The field order is id,
            // damage, crit, owner, direction, flags.
            using (Packet validatedPacket = new Packet(packet.ReadBytes(packet.UnreadLength(), false)))
            {
                int objectId = validatedPacket.ReadInt();
                int damage = validatedPacket.ReadInt();
                float critMultiplier = validatedPacket.ReadFloat();
                int owner = validatedPacket.ReadInt();
                Vector3 dir = validatedPacket.ReadVector3();
                int flags = validatedPacket.ReadInt();

                // Hits on anything other than a Smeagull go to the game's handler untouched.
                if (!MobManager.Instance.mobs.ContainsKey(objectId) ||
                    !TheOtherMuckRuntime.IsSmeagull(MobManager.Instance.mobs[objectId]))
                {
                    return true;
                }

                // While the shield is up, every hit on a Smeagull is dropped.
                if (OtherMuckSmeagullSupportController.IsShielded)
                    return false;

                // Only hits with flags equal to 1 are scaled, and every other flag value passes
                // unchanged.
                if (flags != 1) return true;

                // Damage never drops below 1. If the multiplier were 0.05, 10 damage gives 0.5,
                // which rounds to 0 and is raised to 1.
                damage = Mathf.Max(1, Mathf.RoundToInt(damage * TheOtherMuckTuningPolicy.GetSmeagullDamageMultiplier(true)));
                Packet adjustedPacket = new Packet();
                adjustedPacket.Write(objectId);
                adjustedPacket.Write(damage);
                adjustedPacket.Write(critMultiplier);
                adjustedPacket.Write(owner);
                adjustedPacket.Write(dir);
                adjustedPacket.Write(flags);
                // Replacing the ref argument hands the rebuilt packet, with the same field order,
                // to the game's handler.
                packet = adjustedPacket;
            }

            return true;
        }

        [HarmonyPatch(typeof(GameManager), nameof(GameManager.MobDamageMultiplier))]
        [HarmonyPostfix]
        private static void MobDamageMultiplierPostfix(ref float __result)
        {
            // When the runtime gives a multiplier, it replaces the game's result entirely.
            if (TheOtherMuckRuntime.TryGetOtherMuckDamageMultiplier(out float otherMuckMultiplier))
                __result = otherMuckMultiplier;
        }

        [HarmonyPatch(typeof(BossUI), nameof(BossUI.SetBoss))]
        [HarmonyPostfix]
        private static void BossUiSetBossPostfix(Mob b)
        {
            TheOtherMuckRuntime.RefreshOtherBobBossUi(b);
            TheOtherMuckRuntime.RefreshSmeagullBossUi(b);
        }

        [HarmonyPatch(typeof(MobServerDragon), "GroundedBehaviour")]
        [HarmonyPrefix]
        private static bool DragonGroundedBehaviourPrefix(MobServerDragon __instance)
        {
            Mob mob = MobServerMobField != null ? MobServerMobField.GetValue(__instance) as Mob : null;
            return !TheOtherMuckRuntime.SuppressOtherBobGroundedDragonBehaviour(mob);
        }

        [HarmonyPatch(typeof(MobServerDragon), "Behaviour")]
        [HarmonyPrefix]
        private static bool DragonBehaviourPrefix(MobServerDragon __instance)
        {
            Mob mob = MobServerMobField != null ? MobServerMobField.GetValue(__instance) as Mob : null;
            return !OtherBobCombatRuntime.TryTick(__instance, mob);
        }

        [HarmonyPatch(typeof(MobServerDragon), "FindNextPosition")]
        [HarmonyPrefix]
        private static bool DragonFindNextPositionPrefix(MobServerDragon __instance, ref Vector3 __result)
        {
            Mob mob = MobServerMobField != null ? MobServerMobField.GetValue(__instance) as Mob : null;
            if (!TheOtherMuckRuntime.IsOtherBob(mob))
                return true;

            // For an OtherBob the game's landing search is skipped and Vector3.zero is returned.
            __result = Vector3.zero;
            TheOtherMuckRuntime.LogOtherBobDebug("Blocked vanilla FindNextPosition landing path.");
            return false;
        }

        [HarmonyPatch(typeof(BobMob), "StartLanding")]
        [HarmonyPrefix]
        private static bool BobStartLandingPrefix(BobMob __instance)
        {
            return !OtherBobCombatRuntime.PreventLanding(__instance, "StartLanding");
        }

        [HarmonyPatch(typeof(BobMob), "DragonUpdate")]
        [HarmonyPrefix]
        private static bool BobDragonUpdatePrefix(BobMob __instance, BobMob.DragonState state)
        {
            // An OtherBob never runs the game's DragonUpdate. Other Bobs always run it while
            // Flying; in every other state PreventLanding decides, given a label with the state.
            if (TheOtherMuckRuntime.IsOtherBob(__instance))
                return false;
            if (state == BobMob.DragonState.Flying) return true;
            return !OtherBobCombatRuntime.PreventLanding(__instance, "DragonUpdate " + state);
        }

        [HarmonyPatch(typeof(ProjectileController), nameof(ProjectileController.SpawnMobProjectile))]
        [HarmonyPrefix]
        private static void SpawnMobProjectilePrefix(int mobObjectId, out MobProjectileSpawnState __state)
        {
            // Always creates a state object, so the postfix and the finalizer get one even when
            // nothing changes.
            __state = new MobProjectileSpawnState();
            if (MobManager.Instance == null || MobManager.Instance.mobs == null ||
                !MobManager.Instance.mobs.ContainsKey(mobObjectId))
                return;

            Mob mob = MobManager.Instance.mobs[mobObjectId];
            // Checks run in order: trader, then OtherBob (left unchanged), then non-Smeagull mobs,
            // which get the adaptive multiplier, and last the Smeagull.
            if (OtherMuckTraderRuntime.IsOtherMuckTrader(mob))
            {
                __state.Mob = mob;
                __state.OriginalMultiplier = mob.multiplier;
                __state.TraderProjectileContext = true;
                // Increased here and lowered by RestoreMobProjectileSpawnState, so DisableCollider
                // sees this spawn as a trader spawn.
                traderProjectileSpawnDepth++;
                mob.multiplier = OtherMuckTraderCombatRuntime.GetGuardianProjectileDamageMultiplier();
                return;
            }
            if (TheOtherMuckRuntime.IsOtherBob(mob))
                return;

            if (!TheOtherMuckRuntime.IsSmeagull(mob))
            {
                __state.Mob = mob;
                __state.OriginalMultiplier = mob.multiplier;
                mob.multiplier = OtherMuckLoadoutPolicy.AttackSpawnMultiplier(
                    TheOtherMuckRuntime.UsesAdaptiveMobHealth(mob), mob.multiplier) *
                    TheOtherMuckRuntime.GetArmyAttackScale(mob) * TheOtherMuckRuntime.GetOtherMuckSpeciesAttackScale(mob);
                return;
            }

            __state.Mob = mob;
            __state.OriginalMultiplier = mob.multiplier;
            GameSettings.Difficulty difficulty = GameManager.gameSettings != null
                ? GameManager.gameSettings.difficulty
                : GameSettings.Difficulty.Normal;
            // A Smeagull's projectile multiplier is 7.5 times the boss difficulty scale. Normal
            // difficulty is used when there are no game settings.
            mob.multiplier = 7.5f * TheOtherMuckTuningPolicy.GetBossDifficultyScale(difficulty);
            TheOtherMuckRuntime.LogOtherBobDebug("Smeagull projectile spawn: multiplier=" + mob.multiplier.ToString("0.00"));
        }

        [HarmonyPatch(typeof(ProjectileController), nameof(ProjectileController.SpawnMobProjectile))]
        [HarmonyPostfix]
        private static void SpawnMobProjectilePostfix(int mobObjectId, MobProjectileSpawnState __state)
        {
            // The finalizer also calls the restore method. The Restored flag makes the second call
            // do nothing, and the finalizer still restores when the spawn throws and this postfix
            // never runs.
            OtherMuckTraderCombatRuntime.NotifyGuardianProjectileSpawn(mobObjectId);
            RestoreMobProjectileSpawnState(__state);
        }

        [HarmonyPatch(typeof(EnemyProjectile), nameof(EnemyProjectile.DisableCollider))]
        [HarmonyPrefix]
        private static bool EnemyProjectileDisableColliderPrefix()
        {
            // A depth above zero means the collider is being disabled inside a trader projectile
            // spawn.
            return OtherMuckTraderCombatPolicy.ShouldDisableProjectileCollider(traderProjectileSpawnDepth > 0);
        }

        [HarmonyPatch(typeof(ProjectileController), nameof(ProjectileController.SpawnMobProjectile))]
        [HarmonyFinalizer]
        private static Exception SpawnMobProjectileFinalizer(Exception __exception, MobProjectileSpawnState __state)
        {
            // Returning the exception as it came keeps it thrown. When there is no exception it
            // returns null.
            RestoreMobProjectileSpawnState(__state);
            return __exception;
        }

        private static void RestoreMobProjectileSpawnState(MobProjectileSpawnState state)
        {
            // The Restored flag makes the restore run only once per call, whichever of the postfix
            // and finalizer calls it first.
            if (state == null || state.Restored)
                return;

            state.Restored = true;
            if (state.Mob != null)
                state.Mob.multiplier = state.OriginalMultiplier;
            if (state.TraderProjectileContext)
                traderProjectileSpawnDepth = Math.Max(0, traderProjectileSpawnDepth - 1);
        }

        [HarmonyPatch]
        private static class AdaptiveAttackFxPatches
        {
            /// <summary>
            /// One prefix and one finalizer are shared by three effect methods. There is no
            /// postfix, so the finalizer always restores the multiplier.
            /// </summary>
            [HarmonyTargetMethods]
            private static IEnumerable<MethodBase> TargetMethods() => new[] { AccessTools.Method(typeof(SpawnAttackFx), "SpawnFx"), AccessTools.Method(typeof(Titan), "StompFx"), AccessTools.Method(typeof(Titan), "JumpFx") };

            [HarmonyPrefix]
            private static void Prefix(Component __instance, out MobProjectileSpawnState __state) => SpawnAdaptiveAttackFxPrefix(__instance, out __state);

            [HarmonyFinalizer]
            private static Exception Finalizer(Exception __exception, MobProjectileSpawnState __state) => SpawnAdaptiveAttackFxFinalizer(__exception, __state);
        }

        private static void SpawnAdaptiveAttackFxPrefix(Component __instance, out MobProjectileSpawnState __state)
        {
            __state = new MobProjectileSpawnState();
            Mob mob = __instance != null ? __instance.GetComponent<Mob>() : null;
            // Traders keep their multiplier. Their state's Mob stays null, so the restore changes
            // nothing.
            if (mob == null || OtherMuckTraderRuntime.IsOtherMuckTrader(mob)) return;
            __state.Mob = mob;
            __state.OriginalMultiplier = mob.multiplier;
            mob.multiplier = OtherMuckLoadoutPolicy.AttackSpawnMultiplier(TheOtherMuckRuntime.UsesAdaptiveMobHealth(mob), mob.multiplier) *
                             TheOtherMuckRuntime.GetArmyAttackScale(mob) * TheOtherMuckRuntime.GetOtherMuckSpeciesAttackScale(mob);
        }

        private static Exception SpawnAdaptiveAttackFxFinalizer(Exception __exception, MobProjectileSpawnState __state)
        {
            RestoreMobProjectileSpawnState(__state);
            return __exception;
        }

        /// <summary>
        /// Carries one call's mob, its original multiplier, the trader flag and the restored flag
        /// from prefix to postfix and finalizer.
        /// </summary>
        private sealed class MobProjectileSpawnState
        {
            public Mob Mob;
            public float OriginalMultiplier;
            public bool TraderProjectileContext;
            public bool Restored;
        }
    }
}
