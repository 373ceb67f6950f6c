/*
 * Builds the Other Muck's world content on top of the generated island: five vanilla combat
 * shrines, four ancient pillars, the summon tower and boss arena, and a trader camp with a
 * Woodman-based trader mob. Placement goes through TheOtherMuckPlacementPolicy and
 * GetValidatedGroundPosition, with seeded ConsistentRandom streams so every peer lays the world
 * out the same way. CreateBossArena writes summonTowerGroundPosition and
 * summonTowerFootprintRadius, and the pillar and trader-camp code reads those fields to keep out
 * of the tower. Generated objects get stable ids and are registered with ResourceManager,
 * MobManager or MobZoneManager so the game's networking can find them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace TheOtherMuck {
    public static partial class TheOtherMuckRuntime {
        /// <summary>
        /// Tints a renderer only when its shader exposes _Color. Reading renderer.material makes a
        /// per-renderer instance, but the shared asset is also recoloured, so every other renderer
        /// using that material changes too.
        /// </summary>
        private static void ApplyRendererColor(Renderer renderer, Color color) {
            if (renderer == null) {
                return;
            }

            Material material = renderer.material;
            if (material != null && material.HasProperty("_Color")) {
                material.color = color;
            }

            Material sharedMaterial = renderer.sharedMaterial;
            if (sharedMaterial != null && sharedMaterial.HasProperty("_Color")) {
                sharedMaterial.color = color;
            }
        }

        /// <summary>
        /// Decides whether a resource's renderer is foliage rather than wood. Checks run in order
        /// and the first match wins: a wood-like name rejects before any leaf-like name is tested.
        /// A greenish colour accepts, for example r=0.3, g=0.5, b=0.2 passes because 0.5 &gt; 0.324
        /// and 0.5 &gt; 0.216. Otherwise a renderer whose bounds centre is more than 2.2 units
        /// above the resource's pivot counts as a top.
        /// </summary>
        private static bool LooksLikeTreeTop(GameObject resource, Renderer renderer, Color color) {
            // Null object names become empty so the IndexOf checks below never throw.
            string rendererName = renderer.gameObject.name ?? string.Empty;
            if (rendererName.IndexOf("trunk", StringComparison.OrdinalIgnoreCase) >= 0
                || rendererName.IndexOf("stem", StringComparison.OrdinalIgnoreCase) >= 0
                || rendererName.IndexOf("log", StringComparison.OrdinalIgnoreCase) >= 0
                || rendererName.IndexOf("wood", StringComparison.OrdinalIgnoreCase) >= 0
                || rendererName.IndexOf("bark", StringComparison.OrdinalIgnoreCase) >= 0) {
                return false;
            }

            if (rendererName.IndexOf("leaf", StringComparison.OrdinalIgnoreCase) >= 0
                || rendererName.IndexOf("leaves", StringComparison.OrdinalIgnoreCase) >= 0
                || rendererName.IndexOf("top", StringComparison.OrdinalIgnoreCase) >= 0
                || rendererName.IndexOf("crown", StringComparison.OrdinalIgnoreCase) >= 0) {
                return true;
            }

            if (color.g > color.r * 1.08f && color.g > color.b * 1.08f) {
                return true;
            }

            // With no resource there is no pivot height to compare against, so the height test is
            // skipped.
            if (resource != null) {
                return renderer.bounds.center.y > resource.transform.position.y + 2.2f;
            }

            return false;
        }

        /// <summary>
        /// Only runs when ResourceManager exists, because each shrine's SharedObject must be
        /// registered there.
        /// </summary>
        private static void CreateCombatShrines(Transform parent, Vector3 center) {
            if (ResourceManager.Instance == null) {
                return;
            }

            // FindObjectsOfType gives no guaranteed order, so the candidates are sorted by prefab
            // name. This keeps the seeded weighted pick choosing the same prefab on every peer.
            // Null entries sort as empty names.
            List<StructureSpawner.WeightedSpawn> shrinePrefabs = FindCombatShrinePrefabs();
            shrinePrefabs.Sort(delegate(StructureSpawner.WeightedSpawn left, StructureSpawner.WeightedSpawn right) {
                string leftName = left != null && left.prefab != null ? left.prefab.name : string.Empty;
                string rightName = right != null && right.prefab != null ? right.prefab.name : string.Empty;
                return string.CompareOrdinal(leftName, rightName);
            });

            if (shrinePrefabs.Count == 0) {
                logWarning("Could not find vanilla combat shrine prefabs for The Other Muck.");
                return;
            }

            // Seeded from the world seed with its own offset, so the shrine layout repeats for a
            // given seed and stays apart from the pillar stream.
            ConsistentRandom random = new ConsistentRandom(GameManager.GetSeed() + 9917);
            float totalWeight = CalculateWeight(shrinePrefabs);
            const int shrineCount = 5;

            // Each iteration draws an offset and then a prefab. A skipped null prefab still uses
            // its draws, so later shrines keep the same random sequence.
            for (int i = 0; i < shrineCount; i++) {
                Vector2 offset = RandomPointOnOtherMuck(random, TheOtherMuckPlacementPolicy.TerrainSize * 0.34f);
                // Zero clearance puts the shrine's pivot directly on the ground hit.
                Vector3 position = GetValidatedGroundPosition(center, center + new Vector3(offset.x, 0f, offset.y), 0f);
                GameObject shrinePrefab = FindWeightedPrefab(shrinePrefabs, totalWeight, random);
                if (shrinePrefab == null) {
                    continue;
                }

                GameObject shrine = UnityEngine.Object.Instantiate(shrinePrefab, position, shrinePrefab.transform.rotation);
                shrine.transform.SetParent(parent);
                shrine.AddComponent<OtherMuckCombatShrineMarker>();

                // Includes inactive children. The shrine gets the game's ground mask so it works
                // against the same layers as vanilla shrines.
                ShrineInteractable shrineInteractable = shrine.GetComponentInChildren<ShrineInteractable>(true);
                if (shrineInteractable != null && GameManager.instance != null) {
                    shrineInteractable.whatIsGround = GameManager.instance.whatIsGround;
                }

                // Each shrine gets an invisible solid footing under it, built at the same ground
                // position.
                CreateCombatShrineFooting(parent, position);

                SharedObject sharedObject = shrine.GetComponentInChildren<SharedObject>();
                if (sharedObject != null) {
                    // The id comes from the shrine object itself rather than a running counter. It
                    // is registered under that id so ResourceManager lookups resolve to this
                    // shrine.
                    int resourceId = GetStableOtherMuckResourceId(shrine);
                    sharedObject.SetId(resourceId);
                    ResourceManager.Instance.AddObject(resourceId, shrine);
                }
            }

            logInfo($"Generated {shrineCount} combat shrines on The Other Muck.");
        }

        /// <summary>
        /// Places four ancient pillars with their own seeded stream. Each pillar must lie outside
        /// the tower footprint plus a 12-unit margin and at least 24 units from every pillar
        /// already placed. If any one of them finds no spot, the method throws instead of placing
        /// fewer.
        /// </summary>
        private static void CreateOtherMuckAncientPillars(Transform parent, Vector3 center) {
            if (ResourceManager.Instance == null) {
                return;
            }

            ConsistentRandom random = new ConsistentRandom(GameManager.GetSeed() + 20031);
            Material stoneMaterial = CreateMaterial("Other Muck Ancient Pillar Stone", new Color(0.18f, 0.16f, 0.19f, 1f), false);
            Material runeMaterial = CreateMaterial("Other Muck Ancient Pillar Rune", new Color(0.92f, 0.16f, 0.04f, 1f), true);
            const int pillarCount = 4;
            int generatedCount = 0;
            List<Vector3> acceptedPositions = new List<Vector3>();

            // generatedCount advances together with index, so it equals the number of pillars
            // built once the loop ends.
            for (int index = 0; index < pillarCount; index++, generatedCount++) {
                Vector3 position = Vector3.zero;
                bool foundSafePosition = false;
                // The first 200 attempts are random points within 0.30 of the terrain size.
                // Attempts 200 to 719 walk a ring at 0.34 of the terrain size, one degree per
                // attempt, which covers the full circle. For example, attempt 270 gives direction
                // (0, -1), straight down the negative z axis.
                for (int attempt = 0; attempt < 720; attempt++) {
                    Vector2 offset = attempt < 200
                        ? RandomPointOnOtherMuck(random, TheOtherMuckPlacementPolicy.TerrainSize * 0.30f)
                        : new Vector2(Mathf.Cos(attempt * Mathf.PI / 180f), Mathf.Sin(attempt * Mathf.PI / 180f)) * (TheOtherMuckPlacementPolicy.TerrainSize * 0.34f);
                    // A clearance of 0.2 lifts the pillar slightly above the ground hit.
                    position = GetValidatedGroundPosition(center, center + new Vector3(offset.x, 0f, offset.y), 0.2f);
                    // Reads the tower position and radius written by CreateBossArena. Those fields
                    // must already hold the built tower's values for this check to mean anything.
                    if (!OtherMuckTowerPlacementPolicy.OutsideFootprint(position.x, position.z, summonTowerGroundPosition.x, summonTowerGroundPosition.z, summonTowerFootprintRadius, 12f)) {
                        continue;
                    }

                    // Compares squared distances against 24 squared (576), which avoids a square
                    // root. The list is empty for the first pillar, so TrueForAll passes.
                    if (!acceptedPositions.TrueForAll(position_ => (position_ - position).sqrMagnitude >= 24f * 24f)) {
                        continue;
                    }

                    foundSafePosition = true;
                    break;
                }

                if (!foundSafePosition) {
                    throw new InvalidOperationException("No accessible ancient pillar position outside tower");
                }

                GameObject pillar = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
                pillar.name = "Other Muck Ancient Pillar";
                pillar.transform.SetParent(parent);
                pillar.transform.position = position;
                pillar.transform.localScale = TheOtherMuckSpawnPolicy.AncientPillarScale;
                SetLayerIfExists(pillar, "Interact");

                // The primitive's own collider becomes a trigger that acts as the interaction
                // volume. Solid blocking comes from a separate child collider added further down.
                Collider rootCollider = pillar.GetComponent<Collider>();
                if (rootCollider != null) {
                    rootCollider.enabled = true;
                    rootCollider.isTrigger = true;
                }

                // When the obelisk model loads under the scaled pillar, its bounds are used to
                // refit the capsule. The primitive's own mesh is then hidden in favour of the
                // model.
                bool usingDungeonPillarModel = OtherMuckObeliskGlbLoader.TryAttachToScaledParent(
                    pillar.transform,
                    out Bounds pillarModelBounds);
                CapsuleCollider capsuleCollider = pillar.GetComponent<CapsuleCollider>();
                // A bounds height of zero would produce a degenerate capsule, so the fit only runs
                // with a positive height. Direction 1 makes the capsule's axis the Y axis.
                if (usingDungeonPillarModel && capsuleCollider != null && pillarModelBounds.size.y > 0f) {
                    OtherMuckPillarCapsuleFit fit = OtherMuckPillarColliderPolicy.Fit(pillarModelBounds);
                    capsuleCollider.direction = 1;
                    capsuleCollider.center = fit.Center;
                    capsuleCollider.height = fit.Height;
                    capsuleCollider.radius = fit.Radius;
                }

                Renderer pillarRenderer = pillar.GetComponent<Renderer>();
                if (pillarRenderer != null) {
                    if (usingDungeonPillarModel) {
                        pillarRenderer.enabled = false;
                    } else {
                        pillarRenderer.material = stoneMaterial;
                    }
                }

                // Rune strips are only added to the plain stone fallback, not to the loaded model.
                if (!usingDungeonPillarModel) {
                    CreateAncientPillarDetails(pillar.transform, runeMaterial);
                }

                // The body collider is built from the capsule after any refit, so the solid shape
                // matches the model when one loaded.
                CreatePhysicalColliderChild(pillar.transform, "Other Muck Ancient Pillar Body", capsuleCollider);
                OtherMuckAncientPillarInteractable interactable = pillar.AddComponent<OtherMuckAncientPillarInteractable>();
                // Falls back to a fixed mask when GameManager is missing.
                interactable.whatIsGround = GameManager.instance != null ? GameManager.instance.whatIsGround : (LayerMask)(-5);
                interactable.ConfigureIndex(index);

                int resourceId = GetStableOtherMuckResourceId(pillar);
                interactable.SetId(resourceId);
                ResourceManager.Instance.AddObject(resourceId, pillar);
                // The position is only recorded after the pillar is built, so the spacing check
                // covers only pillars that actually exist.
                acceptedPositions.Add(position);
            }

            logInfo($"Generated {generatedCount} ancient pillars on The Other Muck.");
        }

        /// <summary>
        /// Adds four thin glowing strips around a pillar at 90-degree steps. Each strip's offset is
        /// rotated by its own yaw, so yaw 0 sits at local (0, 0.16, 0.54) and yaw 90 at (0.54,
        /// 0.16, 0). That places each strip just outside the unit cylinder's 0.5 radius.
        /// </summary>
        private static void CreateAncientPillarDetails(Transform parent, Material runeMaterial) {
            for (int i = 0; i < 4; i++) {
                float yaw = i * 90f;
                GameObject rune = GameObject.CreatePrimitive(PrimitiveType.Cube);
                rune.name = "Other Muck Ancient Pillar Rune";
                rune.transform.SetParent(parent, false);
                rune.transform.localRotation = Quaternion.Euler(0f, yaw, 0f);
                rune.transform.localPosition = Quaternion.Euler(0f, yaw, 0f) * new Vector3(0f, 0.16f, 0.54f);
                rune.transform.localScale = new Vector3(0.06f, 0.46f, 0.03f);
                Renderer renderer = rune.GetComponent<Renderer>();
                if (renderer != null) {
                    renderer.material = runeMaterial;
                }

                // The strips are decoration, so their colliders are disabled and do not block or
                // catch interaction raycasts.
                Collider collider = rune.GetComponent<Collider>();
                if (collider != null) {
                    collider.enabled = false;
                }
            }
        }

        /// <summary>
        /// Server-only reward drop for a shrine on the Other Muck. It returns false without acting
        /// when the caller is not the server owner, the shrine or ItemManager is missing, the state
        /// is not on-island or boss-summoned, or the shrine lies off the island.
        /// </summary>
        public static bool TryDropOtherMuckShrineReward(ShrineInteractable shrine) {
            if (!LocalClient.serverOwner
                || shrine == null
                || ItemManager.Instance == null
                || (State != TheOtherMuckState.OnOtherMuck && State != TheOtherMuckState.OtherBobSummoned)
                || !IsPositionOnOtherMuck(shrine.transform.position)) {
                return false;
            }

            // The three arguments are passed to the game's own powerup roll unchanged.
            Powerup rewardPrefab = ItemManager.Instance.GetRandomPowerup(0.3f, 0.2f, 0.1f);
            if (rewardPrefab == null) {
                return false;
            }

            // One id is used for both the local drop and the network message, so all peers refer
            // to the same pickup.
            int rewardId = ItemManager.Instance.GetNextId();
            Vector3 rewardPosition = shrine.transform.position + TheOtherMuckSpawnPolicy.CombatShrineRewardOffset;
            // Grounded with 2.5 units of clearance so the pickup appears above the shrine's
            // footing rather than inside it.
            Vector3 groundedRewardPosition = GetValidatedGroundPosition(islandCenter, rewardPosition, 2.5f);
            ItemManager.Instance.DropPowerupAtPosition(rewardPrefab.id, groundedRewardPosition, rewardId);
            ServerSend.DropPowerupAtPosition(rewardPrefab.id, rewardId, groundedRewardPosition);
            logInfo($"Dropped Other Muck combat shrine reward at {FormatVector(groundedRewardPosition)}.");
            return true;
        }

        /// <summary>
        /// Ignores height and tests horizontal distance from the island centre against 0.55 of the
        /// terrain size. Shrines are placed using a 0.34 factor, so they normally fall within this
        /// radius.
        /// </summary>
        internal static bool IsPositionOnOtherMuck(Vector3 position) {
            return Vector3.Distance(new Vector3(position.x, 0f, position.z), new Vector3(islandCenter.x, 0f, islandCenter.z)) < TheOtherMuckPlacementPolicy.TerrainSize * 0.55f;
        }

        /// <summary>
        /// First clamps the preferred point through the placement policy. It then casts a ray from
        /// 80 units above, 180 units long, so it finds ground from 80 above to 100 below the safe
        /// point. It returns the hit plus clearance, or the policy's point unchanged when nothing
        /// is hit.
        /// </summary>
        internal static Vector3 GetValidatedGroundPosition(Vector3 center, Vector3 preferredPosition, float clearance) {
            Vector3 safePosition = TheOtherMuckPlacementPolicy.GetSafePosition(center, preferredPosition, clearance);
            int groundMask = GameManager.instance != null ? GameManager.instance.whatIsGround.value : -5;
            if (Physics.Raycast(
                safePosition + Vector3.up * 80f,
                Vector3.down,
                out RaycastHit hit,
                180f,
                groundMask)) {
                return hit.point + Vector3.up * clearance;
            }

            return safePosition;
        }

        /// <summary>
        /// Adds an invisible, static, solid box on the ground layer, set 0.2 units below the
        /// shrine. This gives the shrine a flat contact surface. The footing is parented to the
        /// shared world root, not to the shrine.
        /// </summary>
        private static void CreateCombatShrineFooting(Transform parent, Vector3 position) {
            GameObject footing = GameObject.CreatePrimitive(PrimitiveType.Cube);
            footing.name = "The Other Muck Combat Shrine Footing";
            footing.transform.SetParent(parent);
            footing.transform.position = position + Vector3.down * 0.2f;
            footing.transform.localScale = TheOtherMuckSpawnPolicy.CombatShrineFootingScale;
            footing.isStatic = true;
            SetGroundLayer(footing);

            Renderer renderer = footing.GetComponent<Renderer>();
            if (renderer != null) {
                renderer.enabled = false;
            }

            Collider collider = footing.GetComponent<Collider>();
            if (collider != null) {
                collider.isTrigger = false;
                collider.enabled = true;
            }
        }

        /// <summary>
        /// Collects every weighted structure entry whose prefab holds a ShrineInteractable
        /// anywhere, including inactive children. The same entry listed by two spawners is added
        /// twice, so its weight counts twice.
        /// </summary>
        private static List<StructureSpawner.WeightedSpawn> FindCombatShrinePrefabs() {
            List<StructureSpawner.WeightedSpawn> results = new List<StructureSpawner.WeightedSpawn>();
            StructureSpawner[] spawners = UnityEngine.Object.FindObjectsOfType<StructureSpawner>();
            foreach (StructureSpawner spawner in spawners) {
                if (spawner == null || spawner.structurePrefabs == null) {
                    continue;
                }

                foreach (StructureSpawner.WeightedSpawn candidate in spawner.structurePrefabs) {
                    if (candidate == null || candidate.prefab == null) {
                        continue;
                    }

                    if (candidate.prefab.GetComponentInChildren<ShrineInteractable>(true) != null) {
                        results.Add(candidate);
                    }
                }
            }

            return results;
        }

        /// <summary>
        /// Builds the summon tower beside the arena and drops it onto the terrain. It then wires
        /// the orb, gate, lighting, rooms and ambush runtimes. The boat's dragon arena is
        /// configured on every exit path, including the early ones.
        /// </summary>
        private static void CreateBossArena(Transform parent) {
            bossArenaRoot = new GameObject("The Other Bob Arena");
            bossArenaRoot.transform.SetParent(parent);
            bossArenaRoot.transform.position = bossArenaPosition;

            // The anchor starts 45 units left of the arena. It is moved below once the built tower
            // reports its real arena offset and ground contacts.
            GameObject anchor = new GameObject("Summon Tower Ground Anchor");
            anchor.transform.SetParent(bossArenaRoot.transform, false);
            anchor.transform.position = TheOtherMuckPlacementPolicy.GetSafePosition(
                islandCenter,
                bossArenaPosition + Vector3.left * 45f,
                0f);

            OtherMuckSummonTowerInstance tower = OtherMuckSummonTowerBuilder.Build(anchor.transform);
            float offset = tower.ArenaOffset;
            summonTowerFootprintRadius = tower.FootprintRadius;
            Vector3 towerCenter = TheOtherMuckPlacementPolicy.GetSafePosition(
                islandCenter,
                bossArenaPosition + Vector3.left * offset,
                0f);
            // Ground contacts are in the tower's local space. Without any, the terrain cannot be
            // sampled, so only the dragon arena is set up.
            Vector3[] footprintGroundContacts = tower.GroundContacts;
            if (footprintGroundContacts == null || footprintGroundContacts.Length == 0) {
                ConfigureBoatDragonArena();
                return;
            }

            float[] terrainHeights = new float[footprintGroundContacts.Length];
            float[] structureHeights = new float[footprintGroundContacts.Length];
            // For each contact, stores the terrain height under its world XZ and the contact's own
            // height in the structure. GroundAnchorY turns these pairs into one anchor height.
            for (int index = 0; index < footprintGroundContacts.Length; index++) {
                Vector3 localContact = footprintGroundContacts[index];
                Vector3 sampled = towerCenter + new Vector3(localContact.x, 0f, localContact.z);
                terrainHeights[index] = TheOtherMuckPlacementPolicy.GetTerrainHeight(islandCenter, sampled);
                structureHeights[index] = localContact.y;
            }

            towerCenter.y = OtherMuckTowerPlacementPolicy.GroundAnchorY(terrainHeights, structureHeights, 0.5f);
            // The anchor moves by this delta. Room anchors and the beacon summit are not children
            // that follow automatically, so they are shifted by the same amount.
            Vector3 towerShift = towerCenter - anchor.transform.position;
            anchor.transform.position = towerCenter;
            if (tower.Rooms != null) {
                foreach (OtherMuckTowerRoomAnchor room in tower.Rooms) {
                    room.Shift(towerShift);
                }
            }
            Vector3 beaconSummit = tower.BeaconSummit + towerShift;
            // Written before the validity check, so pillars and the trader camp still avoid the
            // tower's position even when it is invalid.
            summonTowerGroundPosition = towerCenter;

            if (!tower.Valid) {
                ConfigureBoatDragonArena();
                return;
            }

            // Must run after the anchor has moved, because staircase bounds are read in world
            // space.
            ClearGeneratedTreesFromTowerStaircase(tower.Root);
            GameObject orb = OtherMuckSummonTowerBuilder.CreateOrbInteraction(tower, towerShift);
            Vector3 orbSearchOrigin = orb.transform.position;
            Vector3 beaconPosition = orbSearchOrigin;
            // Casts against all layers, ignoring triggers, up to 40 units below the orb. The
            // beacon sits 2 units above whatever is hit, or at the orb itself when nothing is hit.
            if (Physics.Raycast(orbSearchOrigin, Vector3.down, out RaycastHit orbGroundHit, 40f, ~0, QueryTriggerInteraction.Ignore)) {
                beaconPosition = orbGroundHit.point + Vector3.up * 2f;
            }

            OtherMuckSummitRuntime.BindTower(tower.Root, beaconPosition);
            otherBobSummonInteractObject = orb;
            SetLayerIfExists(orb, "Interact");
            OtherBobSummonInteract interactable = orb.AddComponent<OtherBobSummonInteract>();
            // Takes a fresh id from ResourceManager instead of a stable one, then registers the
            // orb under that id.
            int resourceId = ResourceManager.Instance.GetNextId();
            interactable.SetId(resourceId);
            ResourceManager.Instance.AddObject(resourceId, orb);
            tower.Root.gameObject.AddComponent<OtherMuckTowerGateRuntime>()
                .Bind(tower.Root, tower.LeftHinge, tower.RightHinge, orb.transform);
            tower.Root.gameObject.AddComponent<OtherMuckTowerLighting>().Initialize(tower);
            tower.Root.gameObject.AddComponent<OtherMuckTowerRoomRuntime>().Bind(tower.Rooms);
            tower.Root.gameObject.AddComponent<OtherMuckTowerAmbushRuntime>().Initialize(tower);
            bossArenaRoot.AddComponent<OtherMuckPillarConvergence>().Initialize(beaconSummit);

            ConfigureBoatDragonArena();
        }

        /// <summary>
        /// Removes generated trees that stand under the tower's staircase. The stair sections are
        /// the tower meshes named exactly "Cube", "Cube.006" and "Cube.007", measured in world
        /// space. A tree is removed when it fails the clearance test, with a 3-unit margin, against
        /// any one section.
        /// </summary>
        private static void ClearGeneratedTreesFromTowerStaircase(Transform tower) {
            Bounds[] stairboxBounds = tower.GetComponentsInChildren<MeshFilter>(true)
                .Where((MeshFilter m) => m.name == "Cube"
                    || m.name == "Cube.006"
                    || m.name == "Cube.007")
                .Select((MeshFilter m) => OtherMuckTowerGeometry.WorldBounds(m.transform))
                .ToArray();

            int removed = 0;
            foreach (GameObject tree in generatedTowerClearanceTrees) {
                if (tree == null) {
                    continue;
                }

                Vector3 position = tree.transform.position;
                bool underStaircase = stairboxBounds.Any(
                    (Bounds b) => !OtherMuckTowerPlacementPolicy.TreeClearsStaircase(
                        position.x,
                        position.z,
                        b.min.x,
                        b.max.x,
                        b.min.z,
                        b.max.z,
                        3f));
                if (!underStaircase) {
                    continue;
                }

                HitableResource structure = GetHitableResource(tree);
                // The registry entry is removed only if that id still maps to this tree, so
                // another object that shares the id stays registered.
                if (structure != null && ResourceManager.Instance != null
                    && ResourceManager.Instance.list.TryGetValue(structure.GetId(), out GameObject registered)
                    && registered == structure.gameObject) {
                    ResourceManager.Instance.list.Remove(structure.GetId());
                }

                // Deactivated first because Destroy is deferred to the end of the frame, and the
                // tree would otherwise stay visible and hittable until then.
                tree.SetActive(false);
                UnityEngine.Object.Destroy(tree);
                removed++;
            }

            // The list is emptied whatever was removed, so a second call finds no trees.
            generatedTowerClearanceTrees.Clear();
            logInfo($"Tower staircase tree clearance removed={removed}; stair sections={stairboxBounds.Length}.");
        }

        /// <summary>
        /// Dresses a tower transform with four dark braces on a 0.62 local radius at 90-degree
        /// steps, plus a flattened glowing ember sphere on top.
        /// </summary>
        private static void CreateSummonTowerDetails(Transform tower) {
            Material stoneMaterial = CreateMaterial("The Other Bob Tower Stone", new Color(0.055f, 0.045f, 0.045f, 1f), false);
            Material emberMaterial = CreateMaterial("The Other Bob Tower Ember", new Color(0.95f, 0.08f, 0.02f, 1f), true);

            for (int i = 0; i < 4; i++) {
                float angle = i * Mathf.PI * 0.5f;
                GameObject brace = GameObject.CreatePrimitive(PrimitiveType.Cube);
                brace.name = "The Other Bob Tower Brace";
                brace.transform.SetParent(tower, false);
                brace.transform.localPosition = new Vector3(Mathf.Cos(angle) * 0.62f, 0.1f, Mathf.Sin(angle) * 0.62f);
                brace.transform.localRotation = Quaternion.Euler(0f, i * 90f, 0f);
                brace.transform.localScale = new Vector3(0.16f, 1.12f, 0.16f);
                Renderer renderer = brace.GetComponent<Renderer>();
                if (renderer != null) {
                    renderer.material = stoneMaterial;
                }
            }

            GameObject ember = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            ember.name = "The Other Bob Tower Ember";
            ember.transform.SetParent(tower, false);
            ember.transform.localPosition = new Vector3(0f, 1.08f, 0f);
            ember.transform.localScale = new Vector3(0.55f, 0.28f, 0.55f);
            Renderer emberRenderer = ember.GetComponent<Renderer>();
            if (emberRenderer != null) {
                emberRenderer.material = emberMaterial;
            }
        }

        /// <summary>
        /// Points the boat's dragon-fight transforms at the Other Muck arena. It does nothing
        /// without a Boat instance. If no arena root exists yet, it creates an unparented one at
        /// the arena position.
        /// </summary>
        private static void ConfigureBoatDragonArena() {
            if (Boat.Instance == null) {
                return;
            }

            if (bossArenaRoot == null) {
                bossArenaRoot = new GameObject("The Other Bob Arena Runtime");
                bossArenaRoot.transform.position = bossArenaPosition;
            }

            // Every node is offset from one safe point with 1.5 units of clearance: the flight
            // centre 10 above, the approach nodes and spawn behind on negative z. The spawn is 58
            // back and 16 up.
            Vector3 safeArena = TheOtherMuckPlacementPolicy.GetSafePosition(islandCenter, bossArenaPosition, 1.5f);
            Transform center = EnsureChildTransform(bossArenaRoot.transform, "OtherBobFlightCenter", safeArena + Vector3.up * 10f);
            Transform landing = EnsureChildTransform(bossArenaRoot.transform, "OtherBobLanding", safeArena);
            Transform nodeA = EnsureChildTransform(bossArenaRoot.transform, "OtherBobLandingNodeA", safeArena + new Vector3(0f, 22f, -42f));
            Transform nodeB = EnsureChildTransform(bossArenaRoot.transform, "OtherBobLandingNodeB", safeArena + new Vector3(0f, 10f, -16f));
            Transform spawn = EnsureChildTransform(bossArenaRoot.transform, "OtherBobSpawn", safeArena + new Vector3(0f, 16f, -58f));

            Boat.Instance.rbTransform = center;
            Boat.Instance.dragonLandingPosition = landing;
            // Node order matters for the approach: node A is farther and higher (22 up, 42 back)
            // than node B (10 up, 16 back).
            Boat.Instance.landingNodes = new Transform[] { nodeA, nodeB };
            Boat.Instance.dragonSpawnPos = spawn;
        }

        /// <summary>
        /// Guarded by the stored camp object, so repeated calls build only one camp. Every peer
        /// builds the fire pit, but only the server owner spawns the trader mob.
        /// </summary>
        private static void CreateOtherMuckTraderCamp(Transform parent, Vector3 center) {
            if (otherMuckTraderCampObject != null) {
                return;
            }

            otherMuckTraderCampObject = new GameObject("The Other Muck Trader Camp");
            otherMuckTraderCampObject.transform.SetParent(parent);

            // The trader spot is derived from the seed and kept clear of the tower footprint. This
            // relies on CreateBossArena having set those fields.
            Vector3 traderPosition = GetValidatedGroundPosition(
                center,
                TheOtherMuckPlacementPolicy.GetTraderCampPosition(
                    center,
                    GameManager.GetSeed(),
                    summonTowerGroundPosition,
                    summonTowerFootprintRadius),
                0.15f);
            // The fire pit is placed relative to the trader's final grounded position, not the
            // unvalidated one.
            Vector3 firePitPosition = GetValidatedGroundPosition(
                center,
                TheOtherMuckPlacementPolicy.GetTraderFirePitPosition(center, traderPosition),
                0.05f);
            CreateOtherMuckTraderFirePit(otherMuckTraderCampObject.transform, firePitPosition);

            if (LocalClient.instance != null && LocalClient.serverOwner) {
                SpawnOtherMuckTrader(traderPosition);
            }
        }

        /// <summary>
        /// Uses the vanilla camp fireplace when one exists in the scene, and otherwise a flattened
        /// stone cylinder. Its light is then forced to a warm soft-shadowed point light, overriding
        /// any settings the prefab's light had.
        /// </summary>
        private static void CreateOtherMuckTraderFirePit(Transform parent, Vector3 position) {
            GameObject fireplacePrefab = FindCampFireplacePrefab();
            GameObject firePit = fireplacePrefab != null
                ? UnityEngine.Object.Instantiate(fireplacePrefab, position, Quaternion.identity)
                : GameObject.CreatePrimitive(PrimitiveType.Cylinder);
            firePit.name = "The Other Muck Trader Fire Pit";
            firePit.transform.SetParent(parent);
            // Set again after parenting because the primitive fallback is created at the origin.
            firePit.transform.position = position;

            if (fireplacePrefab == null) {
                firePit.transform.localScale = new Vector3(2.8f, 0.35f, 2.8f);
                Renderer renderer = firePit.GetComponent<Renderer>();
                if (renderer != null) {
                    renderer.material = CreateMaterial("The Other Muck Fire Pit Stone", new Color(0.09f, 0.075f, 0.065f, 1f), false);
                }
            }

            Light glow = firePit.GetComponentInChildren<Light>(true);
            if (glow == null) {
                GameObject glowObject = new GameObject("The Other Muck Trader Fire Pit Glow");
                glowObject.transform.SetParent(firePit.transform);
                glowObject.transform.localPosition = Vector3.up * 1.25f;
                glow = glowObject.AddComponent<Light>();
            }

            glow.type = LightType.Point;
            glow.color = new Color(1f, 0.42f, 0.12f, 1f);
            glow.range = 20f;
            glow.intensity = 2.4f;
            glow.shadows = LightShadows.Soft;
            // Registration needs ResourceManager, so the pit simply stays unregistered when it is
            // absent.
            if (ResourceManager.Instance != null) {
                RegisterResourceObject(firePit);
            }
        }

        /// <summary>
        /// Returns the fireplace of the first GenerateCamp found that has one. FindObjectsOfType
        /// order is not guaranteed, so with several camps the choice may vary.
        /// </summary>
        private static GameObject FindCampFireplacePrefab() {
            GenerateCamp[] camps = UnityEngine.Object.FindObjectsOfType<GenerateCamp>();
            foreach (GenerateCamp camp in camps) {
                if (camp != null && camp.fireplace != null) {
                    return camp.fireplace;
                }
            }

            return null;
        }

        /// <summary>
        /// Spawns the trader as a Woodman mob using a dedicated zone. It stops silently when any of
        /// the three mob singletons is missing.
        /// </summary>
        private static void SpawnOtherMuckTrader(Vector3 position) {
            if (MobSpawner.Instance == null || MobManager.Instance == null || MobZoneManager.Instance == null) {
                return;
            }

            MobType woodmanType = FindWoodmanMobType();
            if (woodmanType == null) {
                logWarning("Could not spawn Other Muck Trader because Woodman mob type was not found.");
                return;
            }

            // The zone is created before the mob so its id can be handed to both the role fixer
            // and the spawned mob's behaviour.
            int zoneId = CreateOtherMuckTraderZone(position, woodmanType);
            int mobId = GetNextUnbuffedWoodmanMobId();
            // Stored before spawning so that the network state sent below already carries the
            // trader's id.
            otherMuckTraderMobId = mobId;
            MobSpawner.Instance.ServerSpawnNewMob(mobId, woodmanType.id, position, 1f, 1f, Mob.BossType.None, -1);
            ScheduleOtherMuckTraderRoleFix(mobId, zoneId);
            NotifyNetworkStateChanged();

            // Binds the behaviour to the new zone only if the spawn registered the mob in
            // MobManager synchronously. Otherwise the role fixer is left to handle it.
            if (MobManager.Instance.mobs != null && MobManager.Instance.mobs.TryGetValue(mobId, out Mob mob) && mob != null) {
                WoodmanBehaviour behaviour = mob.GetComponent<WoodmanBehaviour>();
                if (behaviour != null) {
                    behaviour.mobZoneId = zoneId;
                }
            }

            logInfo($"Spawned Other Muck Trader at {FormatVector(position)} with mobId={mobId}.");
        }

        /// <summary>
        /// Creates a helper object, under the camp when one exists, that carries the mob and zone
        /// ids to OtherMuckTraderRoleFixer.
        /// </summary>
        private static void ScheduleOtherMuckTraderRoleFix(int mobId, int zoneId) {
            GameObject fixerObject = new GameObject("The Other Muck Trader Role Fixer");
            if (otherMuckTraderCampObject != null) {
                fixerObject.transform.SetParent(otherMuckTraderCampObject.transform);
            }

            OtherMuckTraderRoleFixer fixer = fixerObject.AddComponent<OtherMuckTraderRoleFixer>();
            fixer.Configure(mobId, zoneId);
        }

        /// <summary>
        /// Returns the first mob type named Woodman, compared case-insensitively, or null if the
        /// spawner or its list is missing.
        /// </summary>
        private static MobType FindWoodmanMobType() {
            if (MobSpawner.Instance == null || MobSpawner.Instance.allMobs == null) {
                return null;
            }

            foreach (MobType candidate in MobSpawner.Instance.allMobs) {
                if (candidate != null && string.Equals(candidate.name, "Woodman", StringComparison.OrdinalIgnoreCase)) {
                    return candidate;
                }
            }

            return null;
        }

        /// <summary>
        /// Builds a MobZone at the trader's position with an 18-unit roam distance and a 180-unit
        /// render distance. The zone itself is given a zero entity cap, a negative respawn time and
        /// despawn disabled, while the mob is spawned directly by SpawnOtherMuckTrader.
        /// </summary>
        private static int CreateOtherMuckTraderZone(Vector3 position, MobType woodmanType) {
            GameObject zoneObject = new GameObject("The Other Muck Trader Zone");
            if (otherMuckTraderCampObject != null) {
                zoneObject.transform.SetParent(otherMuckTraderCampObject.transform);
            }

            zoneObject.transform.position = position;
            MobZone zone = zoneObject.AddComponent<MobZone>();
            zone.mobType = woodmanType;
            zone.roamDistance = 18f;
            zone.renderDistance = 180f;
            zone.entityCap = 0;
            zone.respawnTime = -1f;
            zone.despawn = false;
            zone.whatIsGround = GameManager.instance != null ? GameManager.instance.whatIsGround : (LayerMask)(-5);
            zone.entities = new List<GameObject>();
            // The zone is given its id through SpawnZone's SetId and registered under the same id,
            // so the mob's mobZoneId resolves to it.
            int zoneId = MobZoneManager.Instance.GetNextId();
            (zone as SpawnZone).SetId(zoneId);
            MobZoneManager.Instance.AddZone(zone, zoneId);
            return zoneId;
        }

    }
}
