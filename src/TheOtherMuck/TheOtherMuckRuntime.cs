/*
 * Static runtime helpers for the Other Muck mode that act on the live game through its managers.
 * They reserve mob ids whose seeded roll gives an unbuffed Woodman and turn that Woodman into a
 * trader, tint dark mob variants, and restyle fog, lights and grass. They also move players to the
 * island, spawn the Smeagull boss with its support controllers, pick final-army mob types, build
 * and remove the drain pillar, and run the closing sequence. Shared static fields (islandCenter,
 * smeagullMobId, the controller objects, drainPillarObject, State, the water-height fields) link
 * these steps. Controller objects are kept across scene loads and are torn down before being
 * rebuilt. Every object added to ResourceManager gets a fresh id and is removed from
 * ResourceManager.list before it is destroyed.
 */
using BepInEx;
using HarmonyLib;
using Steamworks;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.Serialization.Json;
using TheOtherMuck;
using TMPro;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Rendering;
using UnityEngine.UI;

namespace TheOtherMuck {
    public static partial class TheOtherMuckRuntime {
        /// <summary>
        /// Tries up to 300 ids from GetNextId and returns the first one whose seeded roll predicts
        /// an unbuffed Woodman. Each GetNextId call uses up an id, so rejected candidates are
        /// skipped for good. The roll depends only on the game seed and the candidate id, so the
        /// same pair always gets the same verdict.
        /// </summary>
        private static int GetNextUnbuffedWoodmanMobId() {
            int seed = GameManager.GetSeed();
            for (int i = 0; i < 300; i++) {
                int candidate = MobManager.Instance.GetNextId();
                if (WouldWoodmanSpawnUnbuffed(seed, candidate)) {
                    return candidate;
                }
            }

            // After 300 misses the next id is returned without the check, so the caller gets a
            // plain id with no unbuffed guarantee.
            logWarning("Could not reserve a deterministic unbuffed Woodman id after 300 attempts; falling back to the next mob id.");
            return MobManager.Instance.GetNextId();
        }

        /// <summary>
        /// Seeds a ConsistentRandom with seed + mobId and hands its first NextDouble draw to the
        /// combat policy. For example, seed 1000 and id 42 seed the stream with 1042.
        /// </summary>
        private static bool WouldWoodmanSpawnUnbuffed(int seed, int mobId) {
            ConsistentRandom random = new ConsistentRandom(seed + mobId);
            return OtherMuckTraderCombatPolicy.IsUnbuffedWoodmanRoll(random.NextDouble());
        }

        /// <summary>
        /// Converts the Woodman with this mob id into the mode's trader. It returns false when the
        /// managers, the mob, its WoodmanBehaviour or the interact object are missing. A first
        /// conversion rebuilds the trader component and returns true. A repeat call takes the short
        /// path and returns whatever EnsureTradesConfigured reports.
        /// </summary>
        private static bool TryConfigureOtherMuckTrader(int mobId, int zoneId) {
            if (MobManager.Instance == null || MobManager.Instance.mobs == null) {
                return false;
            }

            Mob mob;
            if (!MobManager.Instance.mobs.TryGetValue(mobId, out mob) || mob == null) {
                return false;
            }

            WoodmanBehaviour behaviour = mob.GetComponent<WoodmanBehaviour>();
            hahahayes visual = mob.GetComponent<hahahayes>();
            if (behaviour == null || behaviour.interactObject == null) {
                return false;
            }

            // A negative zoneId leaves the Woodman's existing zone untouched.
            if (zoneId >= 0) {
                behaviour.mobZoneId = zoneId;
            }

            int seed = GameManager.GetSeed();
            OtherMuckTraderMarker marker = behaviour.interactObject.GetComponent<OtherMuckTraderMarker>();
            TraderInteract[] traders = behaviour.interactObject.GetComponents<TraderInteract>();
            // A marker plus exactly one TraderInteract means this object was converted before. The
            // short path only re-seeds the marker and re-ensures trades and combat, without taking
            // a new ResourceManager id.
            if (marker != null && traders.Length == 1 && traders[0] != null) {
                marker.Configure(seed);
                bool alreadyConfigured = OtherMuckTraderRuntime.EnsureTradesConfigured(traders[0]);
                OtherMuckTraderCombatRuntime.EnsureConfigured(mob);
                return alreadyConfigured;
            }

            // Otherwise every existing TraderInteract is unregistered from ResourceManager.list
            // first, so that no id in the list refers to a removed trader.
            foreach (TraderInteract trader in traders) {
                if (trader == null) {
                    continue;
                }

                int traderId = trader.GetId();
                if (ResourceManager.Instance != null && ResourceManager.Instance.list != null && ResourceManager.Instance.list.ContainsKey(traderId)) {
                    ResourceManager.Instance.list.Remove(traderId);
                }

                // Unity destroys the component at the end of the frame. Until then, GetComponents
                // on this object still returns the old trader next to the new one.
                UnityEngine.Object.Destroy(trader);
            }

            // The replacement trader gets a fresh ResourceManager id and is registered with its
            // GameObject. Without a ResourceManager its id is left unset.
            TraderInteract traderInteract = behaviour.interactObject.AddComponent<TraderInteract>();
            if (ResourceManager.Instance != null) {
                int traderId = ResourceManager.Instance.GetNextId();
                traderInteract.SetId(traderId);
                ResourceManager.Instance.AddObject(traderId, traderInteract.gameObject);
            }

            // An existing marker is reused, otherwise one is added. Once the old traders are gone,
            // later calls meet the short-path condition of one marker and one trader.
            if (marker == null) {
                marker = traderInteract.gameObject.AddComponent<OtherMuckTraderMarker>();
            }
            marker.Configure(seed);

            // The trader's type stream is seeded with seed + mobId + 7781, so it differs from the
            // seed + mobId stream used by the unbuffed check. For example, seed 1000 and id 42
            // give 8823 here.
            ConsistentRandom random = new ConsistentRandom(seed + mobId + 7781);
            traderInteract.SetType(WoodmanBehaviour.WoodmanType.Trader, random);
            OtherMuckTraderRuntime.EnsureTradesConfigured(traderInteract);
            OtherMuckTraderCombatRuntime.EnsureConfigured(mob);

            // The visual component is optional, and props are reset only when it is present.
            if (visual != null) {
                OtherMuckTraderRoleFixer.ResetWoodmanVisualProps(visual);
            }

            logInfo("Forced Other Muck Woodman mobId=" + mobId + " to Trader/Wildcard.");
            return true;
        }

        /// <summary>
        /// Darkens every renderer under the mob, including inactive ones. darkName is matched by
        /// case-insensitive substring in the order written, and the first match wins. That is why
        /// the Fire, Lightning and Water Dave checks come before the plain "Dave" check, and a name
        /// containing both "Goblin" and "Wolf" takes the Goblin colours. Names that match nothing
        /// keep the default pair declared first.
        /// </summary>
        private static void ApplyDarkMobMaterial(Mob mob, string darkName) {
            Color darkBase = new Color(0.055f, 0.045f, 0.065f, 1f);
            Color glow = new Color(0.22f, 0.06f, 0.02f, 1f);
            if (darkName.IndexOf("Goblin", StringComparison.OrdinalIgnoreCase) >= 0) {
                darkBase = new Color(0.035f, 0.12f, 0.055f, 1f);
                glow = new Color(0.04f, 0.34f, 0.12f, 1f);
            } else if (darkName.IndexOf("Wolf", StringComparison.OrdinalIgnoreCase) >= 0) {
                darkBase = new Color(0.045f, 0.055f, 0.095f, 1f);
                glow = new Color(0.05f, 0.16f, 0.42f, 1f);
            } else if (darkName.IndexOf("Golem", StringComparison.OrdinalIgnoreCase) >= 0) {
                darkBase = new Color(0.08f, 0.075f, 0.085f, 1f);
                glow = new Color(0.36f, 0.08f, 0.04f, 1f);
            } else if (darkName.IndexOf("Wyvern", StringComparison.OrdinalIgnoreCase) >= 0) {
                darkBase = new Color(0.05f, 0.035f, 0.085f, 1f);
                glow = new Color(0.2f, 0.06f, 0.38f, 1f);
            } else if (darkName.IndexOf("Chief", StringComparison.OrdinalIgnoreCase) >= 0) {
                darkBase = new Color(0.07f, 0.055f, 0.035f, 1f);
                glow = new Color(0.38f, 0.16f, 0.04f, 1f);
            } else if (darkName.IndexOf("Gronk", StringComparison.OrdinalIgnoreCase) >= 0) {
                darkBase = new Color(0.045f, 0.04f, 0.055f, 1f);
                glow = new Color(0.26f, 0.08f, 0.3f, 1f);
            } else if (darkName.IndexOf("Chunk", StringComparison.OrdinalIgnoreCase) >= 0) {
                darkBase = new Color(0.035f, 0.032f, 0.04f, 1f);
                glow = new Color(0.28f, 0.1f, 0.04f, 1f);
            } else if (darkName.IndexOf("Fire Dave", StringComparison.OrdinalIgnoreCase) >= 0) {
                darkBase = new Color(0.08f, 0.035f, 0.025f, 1f);
                glow = new Color(0.55f, 0.08f, 0.02f, 1f);
            } else if (darkName.IndexOf("Lightning Dave", StringComparison.OrdinalIgnoreCase) >= 0) {
                darkBase = new Color(0.05f, 0.045f, 0.08f, 1f);
                glow = new Color(0.38f, 0.22f, 0.65f, 1f);
            } else if (darkName.IndexOf("Water Dave", StringComparison.OrdinalIgnoreCase) >= 0) {
                darkBase = new Color(0.025f, 0.055f, 0.075f, 1f);
                glow = new Color(0.04f, 0.25f, 0.52f, 1f);
            } else if (darkName.IndexOf("Dave", StringComparison.OrdinalIgnoreCase) >= 0) {
                darkBase = new Color(0.075f, 0.055f, 0.07f, 1f);
                glow = new Color(0.34f, 0.055f, 0.035f, 1f);
            }

            Renderer[] renderers = mob.GetComponentsInChildren<Renderer>(true);
            foreach (Renderer renderer in renderers) {
                if (renderer == null) {
                    continue;
                }

                // Reading renderer.material gives this renderer its own material instance, so the
                // tint changes only this mob and not the shared asset.
                Material material = renderer.material;
                if (material == null) {
                    continue;
                }

                if (material.HasProperty("_Color")) {
                    // The colour moves 75% of the way toward darkBase. For example, a channel at
                    // 0.8 with base 0.055 becomes 0.8 + (0.055 - 0.8) * 0.75 = 0.241. A second
                    // call would darken it again, leaving 6.25% of the original difference.
                    material.color = Color.Lerp(material.color, darkBase, 0.75f);
                }

                // The _EMISSION keyword is enabled so that shaders exposing _EmissionColor
                // actually render the glow. Materials without that property get only the base
                // tint.
                if (material.HasProperty("_EmissionColor")) {
                    material.EnableKeyword("_EMISSION");
                    material.SetColor("_EmissionColor", glow);
                }
            }
        }

        /// <summary>
        /// Finds a child by name or creates one, and returns it in both cases. The position is a
        /// world position, and an existing child is moved to it rather than left where it was.
        /// </summary>
        private static Transform EnsureChildTransform(Transform parent, string name, Vector3 position) {
            Transform child = parent.Find(name);
            if (child != null) {
                child.position = position;
                return child;
            }

            GameObject created = new GameObject(name);
            created.transform.SetParent(parent);
            created.transform.position = position;
            return created.transform;
        }

        /// <summary>
        /// Makes sure the night controller exists, then overwrites DayCycle's fog colours, sun and
        /// moon colours and intensities, and skybox exposure. Sun intensity, sky exposure and
        /// ambient colour come from the policy evaluated at 0f. Each DayCycle part is skipped if it
        /// is missing.
        /// </summary>
        private static void ApplyOtherMuckAtmosphere() {
            EnsureOtherMuckNightAtmosphereController();

            DayCycle dayCycle = UnityEngine.Object.FindObjectOfType<DayCycle>();
            if (dayCycle != null) {
                dayCycle.dayFog = new Color(0.085f, 0.026f, 0.03f, 1f);
                dayCycle.nightFog = new Color(0.035f, 0.012f, 0.015f, 1f);
                if (dayCycle.sunLight != null) {
                    dayCycle.sunLight.color = new Color(0.50f, 0.055f, 0.040f, 1f);
                    dayCycle.sunLight.intensity = OtherMuckAtmospherePolicy.SunIntensity(0f);
                }
                if (dayCycle.moonLight != null) {
                    dayCycle.moonLight.color = new Color(1.00f, 0.080f, 0.045f, 1f);
                    dayCycle.moonLight.intensity = 0.682f;
                }
                if (dayCycle.skybox != null && dayCycle.skybox.HasProperty("_Exposure")) {
                    dayCycle.skybox.SetFloat("_Exposure", OtherMuckAtmospherePolicy.SkyExposure(0f));
                }
            }

            // These RenderSettings values apply to the whole scene, even when no DayCycle was
            // found.
            RenderSettings.fog = true;
            RenderSettings.fogColor = new Color(0.045f, 0.012f, 0.015f, 1f);
            RenderSettings.fogDensity = 0.0065f;
            RenderSettings.ambientSkyColor = OtherMuckAtmospherePolicy.AmbientColor(0f);

            // Grass colours are set on the grass material itself, so every renderer that shares it
            // changes.
            ColorAtmosphere colorAtmosphere = UnityEngine.Object.FindObjectOfType<ColorAtmosphere>();
            if (colorAtmosphere != null && colorAtmosphere.grass != null) {
                colorAtmosphere.grass.SetColor("_BottomColor", new Color(0.045f, 0.035f, 0.03f, 1f));
                colorAtmosphere.grass.SetColor("_TopColor", new Color(0.14f, 0.035f, 0.025f, 1f));
            }

        }

        /// <summary>
        /// Keeps a single controller by searching the scene before creating one. FindObjectOfType
        /// skips inactive objects, so a disabled controller would not stop a second one from being
        /// created. DontDestroyOnLoad keeps the new one alive across scene loads.
        /// </summary>
        private static void EnsureOtherMuckNightAtmosphereController() {
            OtherMuckNightAtmosphereController controller = UnityEngine.Object.FindObjectOfType<OtherMuckNightAtmosphereController>();
            if (controller != null) {
                return;
            }

            GameObject controllerObject = new GameObject("The Other Muck Night Atmosphere Controller");
            UnityEngine.Object.DontDestroyOnLoad(controllerObject);
            controllerObject.AddComponent<OtherMuckNightAtmosphereController>();
        }

        /// <summary>
        /// Places connected players on a grid four wide with 4-unit spacing from the landing
        /// centre. For example, index 5 gets an offset of (4, 0, 4). index grows only for
        /// teleported players, so disconnected entries leave no gaps. Each grid spot is then
        /// adjusted by GetSafePosition before SetPlayerAlive.
        /// </summary>
        private static void TeleportPlayersToOtherMuck() {
            Vector3 landingCenter = TheOtherMuckPlacementPolicy.GetLandingPosition(islandCenter);
            int index = 0;
            foreach (KeyValuePair<int, PlayerManager> kvp in GameManager.players) {
                PlayerManager player = kvp.Value;
                if (player == null || player.disconnected) {
                    continue;
                }

                Vector3 preferred = landingCenter + new Vector3((index % 4) * 4f, 0f, (index / 4) * 4f);
                Vector3 safe = TheOtherMuckPlacementPolicy.GetSafePosition(islandCenter, preferred, 10f);
                logInfo("Teleporting player " + kvp.Key + " to Other Muck. Build=0.1.9-resource-boat-shore, target=" + FormatVector(safe) + ", terrainY=" + TheOtherMuckPlacementPolicy.GetTerrainHeight(islandCenter, preferred).ToString("0.00") + ".");
                SetPlayerAlive(kvp.Key, player, safe);
                index++;
            }
        }

        /// <summary>
        /// Uses the same find-or-create pattern as the atmosphere controller, so repeated calls
        /// keep one director.
        /// </summary>
        private static void EnsureSurvivalDirector() {
            if (UnityEngine.Object.FindObjectOfType<OtherMuckSurvivalDirector>() != null) {
                return;
            }

            GameObject directorObject = new GameObject("The Other Muck Survival Director");
            UnityEngine.Object.DontDestroyOnLoad(directorObject);
            directorObject.AddComponent<OtherMuckSurvivalDirector>();
        }

        /// <summary>
        /// Prefers the boat's dragonBoss. Otherwise it returns the first allMobs entry with
        /// GroundedDragon behaviour or the exact name "Bob", or null when nothing matches.
        /// </summary>
        private static MobType FindBobMobType() {
            if (Boat.Instance != null && Boat.Instance.dragonBoss != null) {
                return Boat.Instance.dragonBoss;
            }

            if (MobSpawner.Instance == null || MobSpawner.Instance.allMobs == null) {
                return null;
            }

            foreach (MobType mobType in MobSpawner.Instance.allMobs) {
                if (mobType == null) {
                    continue;
                }

                if (mobType.behaviour == MobType.MobBehaviour.GroundedDragon || mobType.name == "Bob") {
                    return mobType;
                }
            }

            return null;
        }

        /// <summary>
        /// Returns the first non-boss, non-GroundedDragon type whose name contains "Golem",
        /// ignoring case. The order of allMobs decides which one is picked when there are several.
        /// </summary>
        private static MobType FindGolemMobType() {
            if (MobSpawner.Instance == null || MobSpawner.Instance.allMobs == null) {
                return null;
            }

            foreach (MobType mobType in MobSpawner.Instance.allMobs) {
                if (mobType == null || mobType.boss || mobType.behaviour == MobType.MobBehaviour.GroundedDragon) {
                    continue;
                }

                if (!string.IsNullOrEmpty(mobType.name) && mobType.name.IndexOf("Golem", StringComparison.OrdinalIgnoreCase) >= 0) {
                    return mobType;
                }
            }

            return null;
        }

        /// <summary>
        /// Spawns Smeagull from the Golem mob type at a ground-checked position. The shared
        /// smeagullMobId is set before the spawn, so the visuals, support controllers and stats log
        /// all refer to this mob. Visuals are applied only if the mob is already in MobManager.mobs
        /// right after ServerSpawnNewMob.
        /// </summary>
        private static void SpawnSmeagull() {
            MobType smeagullType = FindGolemMobType();
            if (smeagullType == null || MobSpawner.Instance == null || MobManager.Instance == null) {
                logWarning("Could not spawn Smeagull because no Golem mob type was found.");
                return;
            }

            Vector3 spawnPosition = GetValidatedGroundPosition(islandCenter, TheOtherMuckPlacementPolicy.GetSmeagullSpawnPosition(islandCenter), 3f);
            smeagullMobId = MobManager.Instance.GetNextId();
            MobSpawner.Instance.ServerSpawnNewMob(smeagullMobId, smeagullType.id, spawnPosition, GetSmeagullSpawnMultiplier(smeagullType), 1f, Mob.BossType.Actual, -1);
            OtherMuckAudio.PlaySmeagull();
            if (MobManager.Instance.mobs != null && MobManager.Instance.mobs.ContainsKey(smeagullMobId)) {
                ApplySmeagullVisuals(MobManager.Instance.mobs[smeagullMobId]);
            }
            StartSmeagullSupportSpawns();
            NotifyNetworkStateChanged();
            logInfo("Spawned Smeagull at " + FormatVector(spawnPosition) + " with mob id " + smeagullMobId + ".");
            LogSpawnedMobStats(smeagullMobId, "Smeagull");
        }

        /// <summary>
        /// Logs live hp, maxHp and both multipliers for a tracked mob. An untracked id, a null mob
        /// or a missing hitable produces a warning instead.
        /// </summary>
        public static void LogSpawnedMobStats(int mobId, string label) {
            if (MobManager.Instance == null || MobManager.Instance.mobs == null || !MobManager.Instance.mobs.ContainsKey(mobId)) {
                logWarning("Could not inspect " + label + " stats because mob id " + mobId + " was not tracked.");
                return;
            }

            Mob mob = MobManager.Instance.mobs[mobId];
            if (mob == null || mob.hitable == null) {
                logWarning("Could not inspect " + label + " stats because the mob or hitable component was missing.");
                return;
            }

            logInfo(label + " live stats: hp=" + mob.hitable.hp + "/" + mob.hitable.maxHp + ", multiplier=" + mob.multiplier.ToString("0.00") + ", bossMultiplier=" + mob.bossMultiplier.ToString("0.00"));
        }

        /// <summary>
        /// Always tears down the previous support object first, so at most one exists. Only the
        /// server owner builds a new one, so other clients end up with none. The support and
        /// boulder controllers share one GameObject, so StopSmeagullSupportSpawns removes both
        /// together.
        /// </summary>
        private static void StartSmeagullSupportSpawns() {
            StopSmeagullSupportSpawns();
            if (!LocalClient.serverOwner) {
                return;
            }

            smeagullSupportControllerObject = new GameObject("Smeagull Support Spawn Controller");
            UnityEngine.Object.DontDestroyOnLoad(smeagullSupportControllerObject);
            OtherMuckSmeagullSupportController controller = smeagullSupportControllerObject.AddComponent<OtherMuckSmeagullSupportController>();
            controller.Begin(smeagullMobId);

            OtherMuckSmeagullBoulderController boulderController = smeagullSupportControllerObject.AddComponent<OtherMuckSmeagullBoulderController>();
            boulderController.Begin(smeagullMobId);
        }

        /// <summary>
        /// Clearing the field after Destroy makes start and stop safe to call any number of times.
        /// </summary>
        private static void StopSmeagullSupportSpawns() {
            if (smeagullSupportControllerObject == null) {
                return;
            }

            UnityEngine.Object.Destroy(smeagullSupportControllerObject);
            smeagullSupportControllerObject = null;
        }

        /// <summary>
        /// The captured cap is floored at 1, so a current cap of 0 or below is recorded as 1.
        /// </summary>
        private static void CaptureOriginalIslandMobCap() {
            originalIslandMobCap = Mathf.Max(1, GameLoop.currentMobCap);
            logInfo("Captured original island mob cap for final army pressure: " + originalIslandMobCap + ".");
        }

        /// <summary>
        /// Uses the same stop-then-create pattern as the Smeagull support, but with no server-owner
        /// check. Begin runs on every caller.
        /// </summary>
        private static void ScheduleFinalArmyWave() {
            StopFinalArmyController();
            finalArmyControllerObject = new GameObject("The Bobs Army Controller");
            UnityEngine.Object.DontDestroyOnLoad(finalArmyControllerObject);
            OtherMuckFinalArmyController controller = finalArmyControllerObject.AddComponent<OtherMuckFinalArmyController>();
            controller.Begin();
        }

        private static void StopFinalArmyController() {
            if (finalArmyControllerObject != null) {
                UnityEngine.Object.Destroy(finalArmyControllerObject);
                finalArmyControllerObject = null;
            }
        }

        /// <summary>
        /// Builds the pillar only once: it is skipped if it already exists, if there is no
        /// ResourceManager, or if the presentation policy hides it for the current State. It tries
        /// to load the GLB toilet first, and its lid starts open without animation when the State
        /// requires it. If the model or its lid is missing, the golden cylinder is used instead.
        /// </summary>
        private static void EnsureDrainPillar() {
            if (drainPillarObject != null || ResourceManager.Instance == null) {
                return;
            }
            if (!OtherMuckPresentationPolicy.ShouldShowDrainPresentation(State)) {
                return;
            }

            Vector3 position = GetMuckGroundPosition(GetDrainPillarPreferredPosition(), 0.1f);
            drainPillarObject = new GameObject("Golden Balance Drain Pillar");
            drainPillarObject.name = "Golden Balance Drain Pillar";
            drainPillarObject.transform.position = position;
            drainPillarObject.transform.rotation = Quaternion.identity;
            drainPillarObject.transform.localScale = Vector3.one;
            SetLayerIfExists(drainPillarObject, "Interact");
            OtherMuckDrainToiletInstance toilet;
            bool visualLoaded = OtherMuckDrainToiletGlbLoader.TryInstantiate(drainPillarObject.transform, out toilet);
            if (visualLoaded && toilet != null && toilet.Lid != null) {
                OtherMuckDrainToiletAnimator animator = drainPillarObject.AddComponent<OtherMuckDrainToiletAnimator>();
                animator.Initialize(toilet.Lid);
                if (OtherMuckDrainToiletPolicy.ShouldLidBeOpen(State)) {
                    animator.Open(false);
                }
                logInfo("Loaded Drain Muck toilet presentation from embedded GLB.");
            } else {
                CreateDrainPillarFallbackVisual(drainPillarObject.transform);
                logWarning("Drain Muck toilet GLB was unavailable; using the golden pillar fallback.");
            }

            // The trigger box fits whichever visual was built. For the fallback, the cylinder is
            // 2.2 scale times a primitive height of 2, which is 4.4 tall, centred 2.2 up. Being a
            // trigger, the box does not block movement, so a separate child supplies the physical
            // collider.
            BoxCollider collider = drainPillarObject.AddComponent<BoxCollider>();
            collider.center = visualLoaded ? new Vector3(0f, 1.25f, 0f) : new Vector3(0f, 2.2f, 0f);
            collider.size = visualLoaded ? new Vector3(3f, 2.8f, 3.8f) : new Vector3(2.6f, 4.4f, 2.6f);
            collider.isTrigger = true;
            collider.enabled = true;
            CreateDrainPillarPhysicalColliderChild(drainPillarObject.transform, visualLoaded);

            // Registering under a fresh ResourceManager id makes the pillar reachable by id.
            // DestroyDrainPillarPresentation removes that same id.
            OtherMuckDrainPillarInteractable interactable = drainPillarObject.AddComponent<OtherMuckDrainPillarInteractable>();
            int objectId = ResourceManager.Instance.GetNextId();
            interactable.SetId(objectId);
            ResourceManager.Instance.AddObject(objectId, drainPillarObject);
        }

        /// <summary>
        /// Does nothing when there is no pillar or when it was built with the fallback, which has
        /// no animator.
        /// </summary>
        private static void OpenDrainToiletLid(bool animate) {
            if (drainPillarObject == null) {
                return;
            }
            OtherMuckDrainToiletAnimator animator = drainPillarObject.GetComponent<OtherMuckDrainToiletAnimator>();
            if (animator != null) {
                animator.Open(animate);
            }
        }

        /// <summary>
        /// With a height of 4.4 and a local y of 2.2, the cylinder's base sits at the parent's
        /// origin. Its own collider is turned off, so only the pillar's trigger and its physical
        /// child collide.
        /// </summary>
        private static void CreateDrainPillarFallbackVisual(Transform parent) {
            GameObject visual = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
            visual.name = "Golden Balance Drain Pillar Fallback";
            visual.transform.SetParent(parent, false);
            visual.transform.localPosition = Vector3.up * 2.2f;
            visual.transform.localRotation = Quaternion.identity;
            visual.transform.localScale = new Vector3(2.6f, 2.2f, 2.6f);
            Renderer renderer = visual.GetComponent<Renderer>();
            if (renderer != null) {
                Material material = new Material(Shader.Find("Standard"));
                material.name = "Golden Balance Drain Pillar Material";
                material.color = new Color(1.0f, 0.72f, 0.12f, 1f);
                if (material.HasProperty("_EmissionColor")) {
                    material.EnableKeyword("_EMISSION");
                    material.SetColor("_EmissionColor", new Color(0.55f, 0.34f, 0.04f, 1f));
                }
                renderer.material = material;
            }
            Collider collider = visual.GetComponent<Collider>();
            if (collider != null) {
                collider.enabled = false;
            }
        }

        /// <summary>
        /// The objective ping is removed even when the pillar is already gone. The id is
        /// unregistered before Destroy, and the field is cleared so EnsureDrainPillar can build the
        /// pillar again later.
        /// </summary>
        private static void DestroyDrainPillarPresentation() {
            DestroyDrainPillarObjectivePing();

            if (drainPillarObject == null) {
                return;
            }

            OtherMuckDrainPillarInteractable interactable = drainPillarObject.GetComponent<OtherMuckDrainPillarInteractable>();
            if (interactable != null && ResourceManager.Instance != null && ResourceManager.Instance.list != null && ResourceManager.Instance.list.ContainsKey(interactable.GetId())) {
                ResourceManager.Instance.list.Remove(interactable.GetId());
            }

            UnityEngine.Object.Destroy(drainPillarObject);
            drainPillarObject = null;
        }

        /// <summary>
        /// Places the pillar offsetDistance away from the world origin, on the side facing away
        /// from the players. The distance is chunk size × world scale × 0.2, floored at 70 and
        /// capped at 145. For example, 241 × 12 × 0.2 = 578.4, which becomes 145. Inside this
        /// method, islandCenter is a local set to the origin, not the shared field.
        /// </summary>
        private static Vector3 GetDrainPillarPreferredPosition() {
            Vector3 muckReturn = GetMuckReturnPosition();
            float mapScale = Mathf.Max(70f, MapGenerator.mapChunkSize * MapGenerator.worldScale * 0.2f);
            float offsetDistance = Mathf.Clamp(mapScale, 70f, 145f);
            Vector3 islandCenter = Vector3.zero;
            Vector3 direction = new Vector3(0.7f, 0f, -0.7f).normalized;

            if (GameManager.players != null && GameManager.players.Count > 0) {
                Vector3 playerCenter = Vector3.zero;
                int count = 0;
                foreach (KeyValuePair<int, PlayerManager> kvp in GameManager.players) {
                    PlayerManager player = kvp.Value;
                    if (player == null || player.disconnected || player.transform == null) {
                        continue;
                    }
                    playerCenter += player.transform.position;
                    count++;
                }

                // outward points from the players' average position toward the origin. If that
                // average is within 1 unit of the origin, the default diagonal direction is kept.
                if (count > 0) {
                    playerCenter /= count;
                    Vector3 outward = islandCenter - playerCenter;
                    outward.y = 0f;
                    if (outward.sqrMagnitude > 1f) {
                        direction = outward.normalized;
                    }
                }
            }

            Vector3 preferred = islandCenter + direction * offsetDistance;
            // A spot closer than 55 units to the Muck return point is replaced by an offset from
            // that point. For example, a distance of 145 gives muckReturn + (145, 0, -104.4).
            if (Vector3.Distance(preferred, muckReturn) < 55f) {
                preferred = muckReturn + new Vector3(offsetDistance, 0f, -offsetDistance * 0.72f);
            }
            // The 12-unit lift only raises the starting point. GetMuckGroundPosition then casts
            // down from 90 units above it.
            return preferred + Vector3.up * 12f;
        }

        /// <summary>
        /// In the first wave, the slots chosen by the tuning policy get plain Dave or Goblin types.
        /// Every other slot, and every later wave, gets a random dark-variant mob.
        /// </summary>
        private static MobType SelectFinalArmyNonBossMob(int slot, int waveIndex) {
            if (waveIndex == 0 && TheOtherMuckTuningPolicy.IsFinalArmyOpeningDaveSlot(slot)) {
                return SelectFinalArmyMobByName("Dave");
            }
            if (waveIndex == 0 && TheOtherMuckTuningPolicy.IsFinalArmyOpeningGoblinSlot(slot)) {
                return SelectFinalArmyMobByName("Goblin");
            }
            return SelectFinalArmyDarkMob();
        }

        /// <summary>
        /// Picks one non-null boss uniformly with UnityEngine.Random, whose integer upper bound is
        /// exclusive. Returns null when there are no bosses.
        /// </summary>
        private static MobType SelectFinalArmyBoss() {
            if (GameLoop.Instance != null && GameLoop.Instance.bosses != null) {
                List<MobType> bosses = new List<MobType>();
                foreach (MobType boss in GameLoop.Instance.bosses) {
                    if (boss != null) {
                        bosses.Add(boss);
                    }
                }
                if (bosses.Count > 0) {
                    return bosses[UnityEngine.Random.Range(0, bosses.Count)];
                }
            }
            return null;
        }

        /// <summary>
        /// Returns the first non-boss type whose name contains the fragment. For "Dave" it skips
        /// Fire, Water, Electric and Lightning names, so only a plain Dave qualifies. With no match
        /// it falls back to a random dark mob, which may itself be null.
        /// </summary>
        private static MobType SelectFinalArmyMobByName(string fragment) {
            if (MobSpawner.Instance == null || MobSpawner.Instance.allMobs == null) {
                return null;
            }

            foreach (MobType mobType in MobSpawner.Instance.allMobs) {
                if (mobType == null || mobType.boss || string.IsNullOrEmpty(mobType.name)) {
                    continue;
                }
                if (mobType.name.IndexOf(fragment, StringComparison.OrdinalIgnoreCase) < 0) {
                    continue;
                }
                if (fragment == "Dave" && (mobType.name.IndexOf("Fire", StringComparison.OrdinalIgnoreCase) >= 0 || mobType.name.IndexOf("Water", StringComparison.OrdinalIgnoreCase) >= 0 || mobType.name.IndexOf("Electric", StringComparison.OrdinalIgnoreCase) >= 0 || mobType.name.IndexOf("Lightning", StringComparison.OrdinalIgnoreCase) >= 0)) {
                    continue;
                }
                return mobType;
            }

            return SelectFinalArmyDarkMob();
        }

        /// <summary>
        /// Candidates are non-boss Enemy or Flying types whose dark variant name is non-empty and
        /// differs from their own name. The pick uses UnityEngine.Random, not the game seed, so
        /// repeated calls can return different types. Returns null when there are no candidates.
        /// </summary>
        private static MobType SelectFinalArmyDarkMob() {
            if (MobSpawner.Instance == null || MobSpawner.Instance.allMobs == null) {
                return null;
            }

            List<MobType> candidates = new List<MobType>();
            foreach (MobType mobType in MobSpawner.Instance.allMobs) {
                if (mobType == null || mobType.boss) {
                    continue;
                }
                if (mobType.behaviour != MobType.MobBehaviour.Enemy && mobType.behaviour != MobType.MobBehaviour.Flying) {
                    continue;
                }
                string darkName = TheOtherMuckTuningPolicy.GetDarkVariantName(mobType.name);
                if (!string.IsNullOrEmpty(darkName) && !string.Equals(darkName, mobType.name, StringComparison.Ordinal)) {
                    candidates.Add(mobType);
                }
            }

            if (candidates.Count <= 0) {
                return null;
            }
            return candidates[UnityEngine.Random.Range(0, candidates.Count)];
        }

        /// <summary>
        /// The dark marker makes this idempotent: a mob that already has it returns early, so the
        /// compounding material darkening runs once per mob. It renames both Hitable.entityName and
        /// the GameObject to the dark variant name.
        /// </summary>
        private static void ApplyFinalArmyMobVisuals(int mobId) {
            if (MobManager.Instance == null || !MobManager.Instance.mobs.ContainsKey(mobId)) {
                return;
            }

            Mob mob = MobManager.Instance.mobs[mobId];
            if (mob == null || mob.mobType == null || mob.GetComponent<OtherMuckFinalArmyDarkMarker>() != null) {
                return;
            }

            string darkName = TheOtherMuckTuningPolicy.GetDarkVariantName(mob.mobType.name);
            if (string.IsNullOrEmpty(darkName)) {
                return;
            }

            Hitable hitable = mob.GetComponent<Hitable>();
            if (hitable != null) {
                hitable.entityName = darkName;
            }
            mob.gameObject.name = darkName;
            ApplyDarkMobMaterial(mob, darkName);
            mob.gameObject.AddComponent<OtherMuckFinalArmyDarkMarker>();
        }

        /// <summary>
        /// Casts from 90 units above the point down 180 units, so ground within 90 units above or
        /// below is found. For example, a point at y 12 casts from 102 down to -78. On a miss, the
        /// point itself plus the clearance is returned. Without a GameManager, a fixed fallback
        /// mask is used.
        /// </summary>
        private static Vector3 GetMuckGroundPosition(Vector3 preferredPosition, float clearance) {
            int groundMask = GameManager.instance != null ? GameManager.instance.whatIsGround.value : -5;
            RaycastHit hit;
            if (Physics.Raycast(preferredPosition + Vector3.up * 90f, Vector3.down, out hit, 180f, groundMask)) {
                return hit.point + Vector3.up * clearance;
            }
            return preferredPosition + Vector3.up * clearance;
        }

        /// <summary>
        /// Coroutine that shows the restoration message, waits 4 s, and lowers the water over 12 s.
        /// It then waits 15 s, advances State and triggers game over, about 31 s in all. The water
        /// returns to the captured pre-Bob height, or to 0 if none was captured. The start height
        /// falls back to preBobWaterHeight when the world has no water transform.
        /// </summary>
        private static IEnumerator RestoreBalanceAndEndRun() {
            TheOtherMuckBanner.ShowCenterBanner("The balance of Muck has been restored", 8f);
            DisplayMessage("The balance of Muck has been restored");
            SendHostChat("The balance of Muck has been restored");
            yield return new WaitForSeconds(4f);

            float start = World.Instance != null && World.Instance.water != null ? World.Instance.water.position.y : preBobWaterHeight;
            float target = capturedPreBobWaterHeight ? preBobWaterHeight : 0f;
            float elapsed = 0f;
            while (elapsed < 12f) {
                elapsed += Time.deltaTime;
                // Interpolates linearly with a clamped fraction. For example, from 10 to 2 with 3
                // s elapsed, t = 0.25 and the height is 8.
                SetWorldWaterHeight(Mathf.Lerp(start, target, Mathf.Clamp01(elapsed / 12f)));
                yield return null;
            }
            // The loop's last frame can stop just short of 12 s, so the target height is set
            // exactly once more.
            SetWorldWaterHeight(target);

            yield return new WaitForSeconds(15f);

            State = TheOtherMuckStateMachine.OnFinalGameOver(State);
            if (GameManager.instance != null) {
                GameManager.instance.GameOver(-3, 4f);
            }
            // The local GameOver runs on every client that reaches this point, but only the server
            // owner broadcasts it.
            if (LocalClient.serverOwner) {
                ServerSend.GameOver(-3);
            }
        }

        /// <summary>
        /// Destroys every active loaded object whose name matches exactly, duplicates included. A
        /// null or empty name does nothing.
        /// </summary>
        private static void DestroyGameObjectsByName(string objectName) {
            if (string.IsNullOrEmpty(objectName)) {
                return;
            }

            GameObject[] objects = UnityEngine.Object.FindObjectsOfType<GameObject>();
            foreach (GameObject gameObject in objects) {
                if (gameObject != null && gameObject.name == objectName) {
                    UnityEngine.Object.Destroy(gameObject);
                }
            }
        }
    }
}
