/*
 * Populates the island with its resource layer: flat lava crack slabs, seeded Muckshroom pickup
 * patches that each get a light, and harvestable nodes modelled on the scene's existing
 * ResourceGenerators. CreateResourceNodes sorts the generators by a text key, builds one shared
 * ore pool and one shared tree pool from all their prefabs, and then lets each generator spawn
 * nodes from a ConsistentRandom seeded by the game seed and its sorted index. Every spawned object
 * goes through RegisterResourceObject, which keys it in ResourceManager by an id made from its
 * drop name and world position. Axe-harvested nodes are also collected in the shared
 * generatedTowerClearanceTrees list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using BepInEx.Logging;
using UnityEngine;

namespace TheOtherMuck
{
    public static partial class TheOtherMuckRuntime
    {
        /// <summary>
        /// Places 14 lava slabs around the center. Slab i sits at an angle of i*41 degrees and at a
        /// distance that cycles through 45, 80, 115 and 150. For example, i=5 gives an angle of 205
        /// degrees and a distance of 45+1*35=80 before GetSafePosition adjusts the point.
        /// </summary>
        private static void CreateLavaProps(Transform parent, Vector3 center)
        {
            // One material instance is created per call and shared by all 14 slabs, so a change to
            // it shows on every crack.
            Material lava = CreateMaterial("The Other Muck Lava", new Color(1f, 0.22f, 0.02f, 1f), true);
            for (int i = 0; i < 14; i++)
            {
                float angle = i * 41f * Mathf.Deg2Rad;
                float distance = 45f + (i % 4) * 35f;
                Vector3 raw = center + new Vector3(Mathf.Cos(angle) * distance, 0f, Mathf.Sin(angle) * distance);
                Vector3 position = TheOtherMuckPlacementPolicy.GetSafePosition(center, raw, 0.8f);
                GameObject lavaCrack = GameObject.CreatePrimitive(PrimitiveType.Cube);
                lavaCrack.name = "The Other Muck Lava Crack";
                lavaCrack.transform.SetParent(parent);
                lavaCrack.transform.position = position;
                // The yaw steps by 31 degrees per slab, separately from the 41-degree placement
                // angle, so slabs do not all point at the center.
                lavaCrack.transform.rotation = Quaternion.Euler(0f, i * 31f, 0f);
                // Each slab is a thin 42 by 0.4 by 4 cuboid, so the cube primitive reads as a long
                // crack in the ground.
                lavaCrack.transform.localScale = new Vector3(42f, 0.4f, 4f);
                Renderer renderer = lavaCrack.GetComponent<Renderer>();
                if (renderer != null)
                {
                    renderer.material = lava;
                }
            }
        }

        /// <summary>
        /// Spawns Muckshroom pickups in seeded patches. Each patch point is offset from the center,
        /// adjusted by GetSafePosition and dropped if it falls inside the summon tower footprint.
        /// Every pickup that is kept gets registered, and each patch with at least one pickup gets
        /// a light.
        /// </summary>
        private static void CreateMuckshrooms(Transform parent, Vector3 center)
        {
            // Returns before anything is spawned or logged when either manager is missing.
            if (ResourceManager.Instance == null || ItemManager.Instance == null)
            {
                return;
            }

            int generated = 0;
            // The patches depend only on the game seed and the terrain size, so the same seed
            // always gives the same patch points.
            foreach (Vector2[] patch in MuckshroomPolicy.PatchGroups(GameManager.GetSeed(), TheOtherMuckPlacementPolicy.TerrainSize))
            {
                List<Transform> patchMembers = new List<Transform>();
                foreach (Vector2 localXz in patch)
                {
                    Vector3 raw = center + new Vector3(localXz.x, 0f, localXz.y);
                    Vector3 position = TheOtherMuckPlacementPolicy.GetSafePosition(
                        center,
                        raw,
                        0.05f);
                    // Reads summonTowerGroundPosition and summonTowerFootprintRadius. Those must
                    // already hold the tower's values when this runs, or points are tested against
                    // whatever those fields currently contain.
                    if (!OtherMuckTowerPlacementPolicy.OutsideFootprint(
                        position.x,
                        position.z,
                        summonTowerGroundPosition.x,
                        summonTowerGroundPosition.z,
                        summonTowerFootprintRadius,
                        2f))
                    {
                        continue;
                    }

                    GameObject mushroom = MuckshroomRuntime.CreatePickup(parent, position);
                    if (mushroom == null)
                    {
                        // A failed pickup ends the whole method. Later patches are not built, the
                        // current patch gets no light, and the summary log line is skipped.
                        return;
                    }

                    RegisterResourceObject(mushroom);
                    patchMembers.Add(mushroom.transform);
                    generated++;
                }

                // Patches whose points were all filtered out get no light object.
                if (patchMembers.Count > 0)
                {
                    GameObject lightObject = new GameObject("Muckshroom Patch Light");
                    lightObject.transform.SetParent(parent, false);
                    lightObject.AddComponent<MuckshroomPatchLight>().Configure(patchMembers.ToArray());
                }
            }
            logInfo($"Generated {generated} Muckshrooms in seeded Other Muck patches.");
        }

        /// <summary>
        /// Spawns harvestable nodes for each vanilla generator. Ore generators use the custom ore
        /// pool, axe generators use the custom tree pool, and all others use their own prefabs.
        /// </summary>
        private static void CreateResourceNodes(Transform parent, Vector3 center)
        {
            // The list is cleared before the early return, so a failed run still leaves it empty
            // rather than holding trees from an earlier run.
            generatedTowerClearanceTrees.Clear();
            ResourceGenerator[] vanillaGenerators = UnityEngine.Object.FindObjectsOfType<ResourceGenerator>();
            if (vanillaGenerators == null || vanillaGenerators.Length == 0 || ResourceManager.Instance == null)
            {
                return;
            }

            // FindObjectsOfType gives no fixed order. Sorting by the ordinal text key fixes
            // generatorIndex, and that index feeds each generator's random seed, so the same seed
            // and scene always reproduce the same layout.
            Array.Sort(vanillaGenerators, (left, right) =>
            {
                return StringComparer.Ordinal.Compare(
                    GetStableGeneratorKey(left),
                    GetStableGeneratorKey(right));
            });

            // Both pools are built once from every generator and shared by all generators of that
            // kind. The tree pool can be null when no tree variant resolves.
            StructureSpawner.WeightedSpawn[] oreSpawns = BuildOtherMuckOrePrefabs(vanillaGenerators);
            StructureSpawner.WeightedSpawn[] treeSpawns = BuildOtherMuckTreePrefabs(vanillaGenerators);
            int spawned = 0;
            for (int generatorIndex = 0; generatorIndex < vanillaGenerators.Length; generatorIndex++)
            {
                ResourceGenerator generator = vanillaGenerators[generatorIndex];
                if (generator == null || generator.resourcePrefabs == null || generator.resourcePrefabs.Length == 0)
                {
                    continue;
                }

                // The ore test runs first, so a generator holding both pickaxe and axe prefabs is
                // treated as ore. An axe generator given a null tree pool spawns nothing.
                StructureSpawner.WeightedSpawn[] resourcePrefabs = IsOreGenerator(generator)
                    ? oreSpawns
                    : IsAxeResourceGenerator(generator)
                        ? treeSpawns
                        : generator.resourcePrefabs;
                spawned += CreateResourceNodesFromGenerator(parent, center, generator, generatorIndex, resourcePrefabs);
            }

            // The count in this message includes generators that were skipped for having no
            // prefabs.
            logInfo($"Generated Other Muck resources from {vanillaGenerators.Length} vanilla generators. Spawned={spawned}.");
        }

        /// <summary>
        /// Rolls seeded spawn attempts for one generator and returns how many nodes it created. It
        /// returns 0 for a null or empty prefab pool.
        /// </summary>
        private static int CreateResourceNodesFromGenerator(
            Transform parent,
            Vector3 center,
            ResourceGenerator generator,
            int generatorIndex,
            StructureSpawner.WeightedSpawn[] resourcePrefabs)
        {
            if (resourcePrefabs == null || resourcePrefabs.Length == 0)
            {
                return 0;
            }

            // The seed depends on the sorted index. For example, index 2 gives GetSeed()+7441+262,
            // which is GetSeed()+7703.
            ConsistentRandom random = new ConsistentRandom(GameManager.GetSeed() + 7441 + generatorIndex * 131);
            // Axe generators pass 0.5 and all others pass 0.3 into the attempt count, so tree
            // generators get more attempts for the same terrain and world scale.
            float maximumNodes = IsAxeResourceGenerator(generator)
                ? 0.5f
                : 0.3f;
            int attempts = TheOtherMuckSpawnPolicy.GetResourceSpawnAttempts(
                TheOtherMuckPlacementPolicy.TerrainSize,
                generator.worldScale,
                maximumNodes);
            float totalWeight = CalculateWeight(resourcePrefabs);
            // Only this share of attempts proceeds. For example, a spawnThreshold of 0.6 gives
            // (1-0.6)*0.1=0.04, so about 4% of attempts place a node. A threshold of 1 or more
            // gives 0, so nothing spawns.
            float preRejection = Mathf.Clamp01((1f - generator.spawnThreshold) * 0.1f);
            int spawned = 0;
            for (int i = 0; i < attempts; i++)
            {
                // One random number is drawn per attempt, even for rejected attempts, so every
                // attempt consumes the sequence the same way.
                if ((float)random.NextDouble() > preRejection)
                {
                    continue;
                }

                // Random values are drawn in this order: the rejection roll, the point, the
                // prefab, three rotation axes and the scale. Reordering these draws changes every
                // later node for the same seed.
                Vector2 point = RandomPointOnOtherMuck(random, TheOtherMuckPlacementPolicy.TerrainSize * 0.44f);
                Vector3 raw = center + new Vector3(point.x, 0f, point.y);
                Vector3 position = TheOtherMuckPlacementPolicy.GetSafePosition(
                    center,
                    raw,
                    0.5f);
                // A null pick skips the attempt after the point has already been drawn, so the
                // sequence still advances.
                GameObject prefab = FindWeightedPrefab(resourcePrefabs, totalWeight, random);
                if (prefab == null)
                {
                    continue;
                }

                // Each axis is uniform in plus or minus its randomRotation value. For example, a y
                // value of 180 gives a yaw between -180 and 180 degrees.
                Quaternion rotation = Quaternion.Euler(
                    (float)(random.NextDouble() - 0.5) * generator.randomRotation.x * 2f,
                    (float)(random.NextDouble() - 0.5) * generator.randomRotation.y * 2f,
                    (float)(random.NextDouble() - 0.5) * generator.randomRotation.z * 2f);
                // The range is clamped at zero, so when randomScale.y is below randomScale.x every
                // node gets exactly randomScale.x. For example, x=0.8 and y=1.2 gives scales from
                // 0.8 to 1.2.
                float scaleRange = Mathf.Max(0f, generator.randomScale.y - generator.randomScale.x);
                Vector3 scale = Vector3.one * (generator.randomScale.x + (float)random.NextDouble() * scaleRange);

                // The node is created at its final world pose first. SetParent keeps that world
                // pose, so the later position-based id is not affected by parenting.
                GameObject resource = UnityEngine.Object.Instantiate(prefab, position, rotation);
                if (TheOtherMuckSpawnPolicy.ParentGeneratedResourcesUnderIslandRoot)
                {
                    resource.transform.SetParent(parent);
                }
                // Cloned tree templates are stored inactive, so their instances start inactive and
                // must be switched on here.
                resource.SetActive(true);
                // A non-positive scale leaves the prefab's own scale in place, but the random draw
                // has already been consumed.
                if (scale.x > 0f)
                {
                    resource.transform.localScale = scale;
                }
                PrepareGeneratedResourceLayers(resource);
                // The test reads the prefab's HitableResource, not the instance's, to decide
                // whether this node is a tree to record.
                if (GetHitableResource(prefab)?.compatibleItem == InventoryItem.ItemType.Axe)
                {
                    generatedTowerClearanceTrees.Add(resource);
                }

                // Registration must come after the position is final, because the id is derived
                // from the world position.
                RegisterResourceObject(resource);
                RecolorOtherMuckResource(resource);
                spawned++;
            }

            return spawned;
        }

        /// <summary>
        /// Builds the ore pool. A first pass indexes every spawn by its drop name and picks
        /// templates. A second pass walks the policy's ore weights and turns each one into pool
        /// entries, reusing native prefabs where they exist and creating custom ores otherwise.
        /// </summary>
        private static StructureSpawner.WeightedSpawn[] BuildOtherMuckOrePrefabs(ResourceGenerator[] generators)
        {
            // The lookup ignores case and holds spawns of every kind, not only ores, so a policy
            // name matching any native drop reuses that prefab.
            Dictionary<string, StructureSpawner.WeightedSpawn> byDrop = new Dictionary<string, StructureSpawner.WeightedSpawn>(StringComparer.OrdinalIgnoreCase);
            StructureSpawner.WeightedSpawn oreTemplate = null;
            StructureSpawner.WeightedSpawn obamiumTemplate = null;
            StructureSpawner.WeightedSpawn coalTemplate = null;

            foreach (ResourceGenerator generator in generators)
            {
                if (generator == null || generator.resourcePrefabs == null)
                {
                    continue;
                }

                foreach (StructureSpawner.WeightedSpawn spawn in generator.resourcePrefabs)
                {
                    string drop = GetDropItemName(spawn);
                    if (string.IsNullOrEmpty(drop))
                    {
                        continue;
                    }

                    // The first spawn found for a drop name is kept. oreTemplate likewise keeps
                    // the first pickaxe spawn.
                    if (!byDrop.ContainsKey(drop))
                    {
                        byDrop.Add(drop, spawn);
                    }

                    if (IsOreSpawn(spawn) && oreTemplate == null)
                    {
                        oreTemplate = spawn;
                    }

                    // The Obamium and Coal templates are overwritten on every match, so the last
                    // matching spawn in sorted generator order wins.
                    if (string.Equals(drop, "Obamium ore", StringComparison.OrdinalIgnoreCase))
                    {
                        obamiumTemplate = spawn;
                    }
                    // Prefer the exact Coal model when it exists.
                    if (string.Equals(drop, "Coal", StringComparison.OrdinalIgnoreCase))
                    {
                        coalTemplate = spawn;
                    }
                }
            }

            List<StructureSpawner.WeightedSpawn> prefabs = new List<StructureSpawner.WeightedSpawn>();
            foreach (TheOtherMuckOrePolicy.OreWeight ore in TheOtherMuckOrePolicy.OreWeights)
            {
                // The Coal/Obsidian bucket is split by the factory from a coal-like template and
                // the Obamium template. Whatever the factory returns is added before the warnings
                // below report which template was used.
                if (string.Equals(ore.ItemName, "Coal/Obsidian", StringComparison.OrdinalIgnoreCase))
                {
                    // When there is no Coal spawn, the first pickaxe spawn is used as the template
                    // instead.
                    StructureSpawner.WeightedSpawn coalLikeTemplate = coalTemplate != null
                        ? coalTemplate
                        : oreTemplate;
                    IEnumerable<StructureSpawner.WeightedSpawn> coalObsidianSpawns = OtherMuckResourceFactory.CreateCoalObsidianPool(
                        coalLikeTemplate,
                        obamiumTemplate,
                        ore.Weight);
                    foreach (StructureSpawner.WeightedSpawn spawn in coalObsidianSpawns)
                    {
                        prefabs.Add(spawn);
                    }

                    if (coalLikeTemplate == null)
                    {
                        logWarning("Could not add Coal/Obsidian to The Other Muck ore pool because no Coal prefab template was available.");
                    }
                    else if (coalTemplate == null)
                    {
                        logWarning("No Coal prefab was found; Coal/Obsidian will use the fallback ore mesh until a Coal template is available.");
                    }
                    else
                    {
                        logInfo($"Other Muck coal bucket uses Coal/Obsidian split at total weight {ore.Weight:0.##}.");
                    }
                    continue;
                }

                StructureSpawner.WeightedSpawn spawnTemplate;
                // A native prefab is reused, but its weight is replaced by the policy weight.
                if (byDrop.TryGetValue(ore.ItemName, out spawnTemplate) && spawnTemplate != null && spawnTemplate.prefab != null)
                {
                    prefabs.Add(new StructureSpawner.WeightedSpawn { prefab = spawnTemplate.prefab, weight = ore.Weight });
                    continue;
                }

                // Only Runite Ore and Dragon Ore can be created here. Any other name without a
                // native prefab is logged and left out of the pool.
                StructureSpawner.WeightedSpawn customOre = CreateOtherMuckCustomOre(oreTemplate, obamiumTemplate, ore);
                if (customOre != null && customOre.prefab != null)
                {
                    prefabs.Add(customOre);
                }
                else
                {
                    logWarning($"Could not add {ore.ItemName} to The Other Muck ore pool because no prefab template was available.");
                }
            }

            // This can return an empty array. An ore generator given an empty pool spawns nothing.
            return prefabs.ToArray();
        }

        /// <summary>
        /// Builds the tree pool from axe-harvested spawns only. It returns null rather than an
        /// empty array when no variant resolves.
        /// </summary>
        private static StructureSpawner.WeightedSpawn[] BuildOtherMuckTreePrefabs(ResourceGenerator[] generators)
        {
            Dictionary<string, StructureSpawner.WeightedSpawn> byDrop = new Dictionary<string, StructureSpawner.WeightedSpawn>(StringComparer.OrdinalIgnoreCase);
            // axeTemplate keeps the first axe spawn seen. woodTemplate keeps the last Wood spawn
            // seen.
            StructureSpawner.WeightedSpawn axeTemplate = null;
            StructureSpawner.WeightedSpawn woodTemplate = null;
            // This stays 0 when no Dark oak entity is found. That 0 is passed on to the Ebony HP
            // calculation.
            int darkOakHp = 0;

            foreach (ResourceGenerator generator in generators)
            {
                if (generator == null || generator.resourcePrefabs == null)
                {
                    continue;
                }

                foreach (StructureSpawner.WeightedSpawn spawn in generator.resourcePrefabs)
                {
                    if (!IsAxeSpawn(spawn))
                    {
                        continue;
                    }

                    string drop = GetDropItemName(spawn);
                    if (!string.IsNullOrEmpty(drop) && !byDrop.ContainsKey(drop))
                    {
                        byDrop.Add(drop, spawn);
                    }

                    if (axeTemplate == null)
                    {
                        axeTemplate = spawn;
                    }
                    if (string.Equals(drop, "Wood", StringComparison.OrdinalIgnoreCase))
                    {
                        woodTemplate = spawn;
                    }
                    HitableResource prefabResource = GetHitableResource(spawn.prefab);
                    if (prefabResource != null
                        && prefabResource.maxHp > 0f
                        && string.Equals(prefabResource.entityName, "Dark oak", StringComparison.OrdinalIgnoreCase))
                    {
                        // The HP is rounded up, so a max HP of 412.3 is stored as 413.
                        darkOakHp = Mathf.CeilToInt((float)prefabResource.maxHp);
                    }
                }
            }

            List<StructureSpawner.WeightedSpawn> prefabs = new List<StructureSpawner.WeightedSpawn>();
            foreach (TheOtherMuckTreePolicy.TreeWeight treeWeight in TheOtherMuckTreePolicy.TreeWeights)
            {
                StructureSpawner.WeightedSpawn template = null;
                // Ebony skips the name lookup entirely and uses the Wood tree, or the first axe
                // tree when Wood is missing.
                if (string.Equals(treeWeight.ItemName, "Ebony Wood", StringComparison.OrdinalIgnoreCase))
                {
                    // Ebony is a new item without a native source model. Its
                    // dedicated spawn clones the world's normal Wood tree.
                    template = woodTemplate ?? axeTemplate;
                    StructureSpawner.WeightedSpawn ebonySpawn = CreateOtherMuckTreeSpawn(template, treeWeight.ItemName, treeWeight.Weight, darkOakHp);
                    if (ebonySpawn != null)
                    {
                        prefabs.Add(ebonySpawn);
                        LogTreeVariant(treeWeight.ItemName, "Wood", ebonySpawn.prefab);
                    }
                    continue;
                }
                // The policy maps a drop name to the name of the tree whose model it copies, and
                // that name is what gets looked up.
                string templateItemName = GetCorrectedTreeTemplateItemName(treeWeight.ItemName);
                if (!byDrop.TryGetValue(templateItemName, out template))
                {
                    // A variant that needs its exact model is dropped when that model is missing,
                    // before any fallback is tried.
                    if (TheOtherMuckTreePolicy.RequiresExactTemplate(treeWeight.ItemName))
                    {
                        logWarning($"Skipping Other Muck tree variant '{treeWeight.ItemName}' because exact visual template '{templateItemName}' was not found.");
                        continue;
                    }
                    // The first axe tree is assigned here but only used when the policy allows the
                    // fallback. If it does not, the variant is skipped.
                    template = axeTemplate;
                    if (!TheOtherMuckTreePolicy.AllowsIntentionalTemplateFallback(treeWeight.ItemName))
                    {
                        logWarning($"Skipping Other Muck tree variant '{treeWeight.ItemName}' because no intentional fallback is configured.");
                        continue;
                    }
                }

                StructureSpawner.WeightedSpawn spawn = CreateOtherMuckTreeSpawn(template, treeWeight.ItemName, treeWeight.Weight);
                if (spawn != null)
                {
                    prefabs.Add(spawn);
                    LogTreeVariant(treeWeight.ItemName, templateItemName, spawn.prefab);
                }
            }
            return prefabs.Count > 0 ? prefabs.ToArray() : null;
        }

        /// <summary>
        /// Makes a persistent, inactive clone of a template tree that drops the named item. The
        /// drop item is looked up in MoreItemRegistrar first and then in ItemManager. It returns
        /// null when the template or the item cannot be resolved.
        /// </summary>
        private static StructureSpawner.WeightedSpawn CreateOtherMuckTreeSpawn(
            StructureSpawner.WeightedSpawn template,
            string dropItemName,
            float weight,
            int darkOakHp = 0)
        {
            if (template == null || template.prefab == null || string.IsNullOrEmpty(dropItemName))
            {
                return null;
            }

            InventoryItem dropItem = MoreMod.MoreItemRegistrar.FindRegisteredItem(dropItemName);
            if (dropItem == null && ItemManager.Instance != null)
            {
                dropItem = ItemManager.Instance.GetItemByName(dropItemName);
            }
            if (dropItem == null)
            {
                return null;
            }

            GameObject clone = UnityEngine.Object.Instantiate(template.prefab);
            // Spaces are stripped from the item name, so Ebony Wood yields
            // OtherMuckEbonyWoodTreePrefab.
            clone.name = "OtherMuck" + dropItemName.Replace(" ", string.Empty) + "TreePrefab";
            // The clone survives scene loads. It is kept inactive so it acts only as a spawn
            // template and not as a live tree in the scene.
            UnityEngine.Object.DontDestroyOnLoad(clone);
            clone.SetActive(false);
            HitableResource templateResource = GetHitableResource(template.prefab);

            // Every HitableResource in the clone, including inactive children, gets the new drop
            // and entity name.
            foreach (HitableResource resource in clone.GetComponentsInChildren<HitableResource>(true))
            {
                ConfigureOtherMuckTree(resource, templateResource, darkOakHp, dropItem);
            }
            RecolorOtherMuckTree(clone, dropItemName);

            return new StructureSpawner.WeightedSpawn
            {
                prefab = clone,
                weight = weight
            };
        }
        /// <summary>
        /// Rewrites one HitableResource so it drops only dropItem. When the item is Ebony Wood, it
        /// also sets tier 6 and a computed HP.
        /// </summary>
        private static void ConfigureOtherMuckTree(
            HitableResource resource,
            HitableResource templateResource,
            int darkOakHp,
            InventoryItem dropItem)
        {
            if (resource == null || dropItem == null)
            {
                return;
            }

            resource.entityName = TheOtherMuckTreePolicy.GetEntityName(dropItem.name);
            resource.dropItem = dropItem;
            // A tree has one drop; the source tree's optional extra drops
            // are cleared so no second item stacks into the same node.
            HitableResource template = templateResource != null ? templateResource : resource;
            // The drop table copies the template tree's setup when one exists, falling back to the
            // resource itself. It uses the resource's amount with a minimum of 1.
            resource.dropTable = MoreMod.MoreResourceIdentity.CreateDropTableLikeTemplate(dropItem, template, Math.Max(1, resource.amount));
            resource.dropExtra = new InventoryItem[0];
            resource.dropChance = new float[0];

            if (string.Equals(dropItem.name, "Ebony Wood", StringComparison.OrdinalIgnoreCase))
            {
                resource.minTier = 6;
                // This value comes from the template tree, which is the Wood or first axe tree,
                // and is not necessarily Dark oak. GetEbonyMaxHp receives both this value and
                // darkOakHp.
                int resolvedDarkOakHp = templateResource != null && templateResource.maxHp > 0f
                    ? Mathf.CeilToInt((float)templateResource.maxHp)
                    : Mathf.CeilToInt((float)resource.maxHp);
                resource.maxHp = TheOtherMuckTreePolicy.GetEbonyMaxHp(darkOakHp, resolvedDarkOakHp);
                // Current HP is reset to the new maximum so the tree starts at full health.
                resource.hp = resource.maxHp;
            }
        }

        private static string GetCorrectedTreeTemplateItemName(string itemName)
        {
            return TheOtherMuckTreePolicy.GetTemplateItemName(itemName);
        }

        /// <summary>
        /// Logs the resolved variant. A prefab without a HitableResource is logged with maxHp 0 and
        /// entity &lt;missing&gt;.
        /// </summary>
        private static void LogTreeVariant(string dropItemName, string templateItemName, GameObject prefab)
        {
            HitableResource resource = GetHitableResource(prefab);
            int maxHp = resource != null ? Mathf.CeilToInt((float)resource.maxHp) : 0;
            string entityName = resource != null ? resource.entityName : "<missing>";
            logInfo($"Resolved Other Muck tree variant drop={dropItemName}, entity={entityName}, template={templateItemName}, maxHp={maxHp}.");
        }

        /// <summary>
        /// Returns a custom weighted ore for Runite Ore or Dragon Ore built from the fallback and
        /// Obamium templates. It returns null for any other name or when there is no fallback
        /// template.
        /// </summary>
        private static StructureSpawner.WeightedSpawn CreateOtherMuckCustomOre(StructureSpawner.WeightedSpawn fallbackOre, StructureSpawner.WeightedSpawn obamiumTemplate, TheOtherMuckOrePolicy.OreWeight weight)
        {
            if (fallbackOre == null)
            {
                return null;
            }

            if (string.Equals(weight.ItemName, "Runite Ore", StringComparison.OrdinalIgnoreCase))
            {
                return MoreMod.MoreResourceInjector.CreateWeightedOre(fallbackOre, obamiumTemplate, MoreMod.MoreDefinitions.RuniteOre, weight.Weight);
            }

            if (string.Equals(weight.ItemName, "Dragon Ore", StringComparison.OrdinalIgnoreCase))
            {
                return MoreMod.MoreResourceInjector.CreateWeightedOre(fallbackOre, obamiumTemplate, MoreMod.MoreDefinitions.DragonOre, weight.Weight);
            }

            return null;
        }

        /// <summary>
        /// Returns true when any of the generator's spawns is harvested with a pickaxe.
        /// </summary>
        private static bool IsOreGenerator(ResourceGenerator generator)
        {
            if (generator == null || generator.resourcePrefabs == null)
            {
                return false;
            }

            foreach (StructureSpawner.WeightedSpawn spawn in generator.resourcePrefabs)
            {
                if (IsOreSpawn(spawn))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Returns true when any spawn's prefab, searched on the root and then in children
        /// including inactive ones, is harvested with an axe.
        /// </summary>
        private static bool IsAxeResourceGenerator(ResourceGenerator generator)
        {
            if (generator == null || generator.resourcePrefabs == null)
            {
                return false;
            }

            foreach (StructureSpawner.WeightedSpawn spawn in generator.resourcePrefabs)
            {
                if (spawn == null || spawn.prefab == null)
                {
                    continue;
                }

                HitableResource hitable = spawn.prefab.GetComponent<HitableResource>();
                if (hitable == null)
                {
                    hitable = spawn.prefab.GetComponentInChildren<HitableResource>(true);
                }
                if (hitable != null && hitable.compatibleItem == InventoryItem.ItemType.Axe)
                {
                    return true;
                }
            }

            return false;
        }

        private static bool IsOreSpawn(StructureSpawner.WeightedSpawn spawn)
        {
            if (spawn == null || spawn.prefab == null)
            {
                return false;
            }

            HitableResource hitable = GetHitableResource(spawn.prefab);
            return hitable != null && hitable.compatibleItem == InventoryItem.ItemType.Pickaxe;
        }

        private static bool IsAxeSpawn(StructureSpawner.WeightedSpawn spawn)
        {
            HitableResource hitable = spawn != null && spawn.prefab != null ? GetHitableResource(spawn.prefab) : null;
            return hitable != null && hitable.compatibleItem == InventoryItem.ItemType.Axe;
        }

        /// <summary>
        /// Checks the root object first and then its children, including inactive ones. It returns
        /// null for a null prefab.
        /// </summary>
        private static HitableResource GetHitableResource(GameObject prefab)
        {
            if (prefab == null)
            {
                return null;
            }

            HitableResource resource = prefab.GetComponent<HitableResource>();
            if (resource == null)
            {
                resource = prefab.GetComponentInChildren<HitableResource>(true);
            }
            return resource;
        }

        /// <summary>
        /// Returns null when the spawn, its prefab, its HitableResource or its drop item is
        /// missing. Callers treat null as having no usable drop name.
        /// </summary>
        private static string GetDropItemName(StructureSpawner.WeightedSpawn spawn)
        {
            if (spawn == null || spawn.prefab == null)
            {
                return null;
            }

            HitableResource resource = GetHitableResource(spawn.prefab);
            if (resource == null || resource.dropItem == null)
            {
                return null;
            }

            return resource.dropItem.name;
        }

        /// <summary>
        /// Keys a spawned object in ResourceManager. A HitableResource takes priority, and a
        /// SharedObject is the fallback. An object with neither is not registered.
        /// ResourceManager.Instance must be non-null, which both spawn paths check first.
        /// </summary>
        private static void RegisterResourceObject(GameObject resource)
        {
            HitableResource hitable = resource.GetComponent<HitableResource>();
            if (hitable == null)
            {
                hitable = resource.GetComponentInChildren<HitableResource>(true);
            }

            if (hitable != null)
            {
                // The id comes from the GameObject holding the HitableResource. That may be a
                // child, whose position can differ from the root's.
                int stableId = GetStableOtherMuckResourceId(hitable.gameObject);
                hitable.SetId(stableId);
                ResourceManager.Instance.AddObject(stableId, hitable.gameObject);
                // The default scale is recorded from the final spawned scale before PopIn, so the
                // pop-in animation grows toward that size.
                hitable.SetDefaultScale(hitable.transform.localScale);
                hitable.PopIn();
                return;
            }

            SharedObject shared = resource.GetComponentInChildren<SharedObject>(true);
            if (shared != null)
            {
                // In the SharedObject path the id is taken from the root object, but the object
                // stored in ResourceManager is the GameObject holding the SharedObject.
                int stableId = GetStableOtherMuckResourceId(resource);
                shared.SetId(stableId);
                Component sharedComponent = shared as Component;
                ResourceManager.Instance.AddObject(stableId, sharedComponent != null ? sharedComponent.gameObject : resource);
            }
        }

        /// <summary>
        /// Builds the sort key as policy role-and-drops key | object name | x | y | z. The "R"
        /// invariant format keeps the text the same under any culture, so the sort order and the
        /// seeds do not change with locale.
        /// </summary>
        private static string GetStableGeneratorKey(ResourceGenerator generator)
        {
            if (generator == null)
            {
                return string.Empty;
            }

            string role = IsOreGenerator(generator)
                ? "ore"
                : IsAxeResourceGenerator(generator)
                    ? "tree"
                    : "resource";
            // Each spawn contributes its drop name, or its prefab name when it has no drop, or an
            // empty string.
            IEnumerable<string> drops = (generator.resourcePrefabs ?? new StructureSpawner.WeightedSpawn[0])
                .Select(spawn =>
                {
                    string dropName = GetDropItemName(spawn);
                    return string.IsNullOrEmpty(dropName)
                        ? spawn != null && spawn.prefab != null ? spawn.prefab.name : string.Empty
                        : dropName;
                });
            Vector3 position = generator.transform.position;
            return TheOtherMuckNetworkIdentityPolicy.GetGeneratorKey(role, drops)
                + "|"
                + generator.name
                + "|"
                + position.x.ToString("R", System.Globalization.CultureInfo.InvariantCulture)
                + "|"
                + position.y.ToString("R", System.Globalization.CultureInfo.InvariantCulture)
                + "|"
                + position.z.ToString("R", System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Derives an id from a name and the world position. The name is the drop item name when
        /// one exists, otherwise the object name without "(Clone)", otherwise "resource".
        /// </summary>
        private static int GetStableOtherMuckResourceId(GameObject resource)
        {
            HitableResource hitable = resource != null ? resource.GetComponentInChildren<HitableResource>(true) : null;
            string prefabName = hitable != null && hitable.dropItem != null
                ? hitable.dropItem.name
                : resource != null ? resource.name.Replace("(Clone)", string.Empty) : "resource";
            Vector3 position = resource != null ? resource.transform.position : Vector3.zero;
            int id = TheOtherMuckNetworkIdentityPolicy.GetResourceId(prefabName, position.x, position.y, position.z);
            // A collision is only logged, and the same id is still returned. Registering the same
            // object again does not count as a collision.
            if (ResourceManager.Instance != null
                && ResourceManager.Instance.list.ContainsKey(id)
                && ResourceManager.Instance.list[id] != resource)
            {
                logWarning($"Other Muck network ID collision for {prefabName} at {FormatVector(position)} ({id}).");
            }
            return id;
        }

        /// <summary>
        /// Registers an AddToResources object that lies on The Other Muck under the same
        /// position-based id. It returns false and does nothing when the object is elsewhere, when
        /// ResourceManager is missing or when the object has no Hitable.
        /// </summary>
        internal static bool TryRegisterOtherMuckResource(AddToResources registration)
        {
            if (registration == null || ResourceManager.Instance == null || !IsPositionOnOtherMuck(registration.transform.position))
            {
                return false;
            }

            Hitable hitable = registration.GetComponent<Hitable>();
            if (hitable == null)
            {
                return false;
            }

            int id = GetStableOtherMuckResourceId(registration.gameObject);
            hitable.SetId(id);
            ResourceManager.Instance.AddObject(id, registration.gameObject);
            // A chest is added under the same id, unless ChestManager already holds an entry for
            // that id.
            if (registration.chest && ChestManager.Instance != null)
            {
                Chest chest = registration.GetComponentInChildren<Chest>();
                if (chest != null && !ChestManager.Instance.chests.ContainsKey(id))
                {
                    ChestManager.Instance.AddChest(chest, id);
                }
            }

            // Destroy removes only the AddToResources component, and Unity defers that until the
            // end of the frame. The GameObject is then detached from its parent.
            UnityEngine.Object.Destroy(registration);
            registration.transform.SetParent(null);
            return true;
        }

        /// <summary>
        /// Tints a spawned node for The Other Muck. Obsidian Ore keeps its look, axe trees use the
        /// tree recolor, and everything else is darkened 45% toward dark brown.
        /// </summary>
        private static void RecolorOtherMuckResource(GameObject resource)
        {
            HitableResource hitable = resource.GetComponent<HitableResource>();
            if (hitable == null)
            {
                hitable = resource.GetComponentInChildren<HitableResource>(true);
            }

            if (hitable != null
                && hitable.dropItem != null
                && string.Equals(hitable.dropItem.name, "Obsidian Ore", StringComparison.OrdinalIgnoreCase))
            {
                return;
            }
            if (hitable != null && hitable.compatibleItem == InventoryItem.ItemType.Axe)
            {
                string dropItemName = hitable.dropItem != null ? hitable.dropItem.name : null;
                RecolorOtherMuckTree(resource, dropItemName);
                return;
            }
            foreach (Renderer renderer in resource.GetComponentsInChildren<Renderer>(true))
            {
                if (renderer == null)
                {
                    continue;
                }

                // Reading renderer.material gives this renderer its own material copy, so the
                // prefab's shared material is not changed.
                Material material = renderer.material;
                if (material != null && material.HasProperty("_Color"))
                {
                    // For example, a white material becomes about (0.604, 0.582, 0.575).
                    material.color = Color.Lerp(material.color, new Color(0.12f, 0.07f, 0.055f, 1f), 0.45f);
                }
            }
        }

        /// <summary>
        /// Puts the whole hierarchy on the Object layer, but only when it has a HitableResource.
        /// </summary>
        private static void PrepareGeneratedResourceLayers(GameObject resource)
        {
            if (resource == null)
            {
                return;
            }

            HitableResource hitable = resource.GetComponent<HitableResource>();
            if (hitable == null)
            {
                hitable = resource.GetComponentInChildren<HitableResource>(true);
            }
            if (hitable != null)
            {
                SetLayerRecursively(resource, "Object");
            }
        }

        /// <summary>
        /// Darkens the renderers that LooksLikeTreeTop picks, moving their color 90% toward
        /// near-black and turning off their emission.
        /// </summary>
        private static void RecolorOtherMuckTreeTops(GameObject resource)
        {
            foreach (Renderer renderer in resource.GetComponentsInChildren<Renderer>(true))
            {
                if (renderer == null)
                {
                    continue;
                }

                Material material = renderer.material;
                if (material == null || !material.HasProperty("_Color"))
                {
                    continue;
                }

                if (LooksLikeTreeTop(resource, renderer, material.color))
                {
                    Color dark = new Color(0.02f, 0.035f, 0.025f, 1f);
                    // For example, a green of (0.2, 0.6, 0.2) becomes about (0.038, 0.092, 0.043).
                    ApplyRendererColor(renderer, Color.Lerp(material.color, dark, 0.90f));
                    if (material.HasProperty("_EmissionColor"))
                    {
                        material.SetColor("_EmissionColor", Color.black);
                    }
                }
            }
        }

        /// <summary>
        /// Ebony Wood trees are fully repainted. Every other tree only has its tops darkened.
        /// </summary>
        private static void RecolorOtherMuckTree(GameObject resource, string dropItemName)
        {
            if (string.Equals(dropItemName, "Ebony Wood", StringComparison.OrdinalIgnoreCase))
            {
                RecolorEbonyTree(resource);
                return;
            }
            RecolorOtherMuckTreeTops(resource);
        }

        /// <summary>
        /// Replaces every material slot on every renderer with one new Ebony material, shared by
        /// all renderers of this object.
        /// </summary>
        private static void RecolorEbonyTree(GameObject resource)
        {
            Material ebony = CreateEbonyTreeMaterial();
            foreach (Renderer renderer in resource.GetComponentsInChildren<Renderer>(true))
            {
                if (renderer == null)
                {
                    continue;
                }
                Material[] materials = renderer.materials;
                for (int i = 0; i < materials.Length; i++)
                {
                    // Treat the whole source tree as the held material.
                    materials[i] = ebony;
                }
                // Renderer.materials returns a copied array, so the edited array has to be
                // assigned back for the change to take effect.
                renderer.materials = materials;
            }
        }

        /// <summary>
        /// Creates a near-black, slightly metallic, glossy material with a faint bluish emission.
        /// Each property is set only if the shader has it, so the Diffuse fallback simply skips the
        /// Standard-only settings.
        /// </summary>
        private static Material CreateEbonyTreeMaterial()
        {
            Shader standard = Shader.Find("Standard");
            Material material = standard != null ? new Material(standard) : new Material(Shader.Find("Diffuse"));
            material.name = "TheOtherMuckEbonyTreeMaterial";
            material.color = new Color(0.008f, 0.009f, 0.01f, 1f);
            if (material.HasProperty("_Metallic"))
            {
                material.SetFloat("_Metallic", 0.22f);
            }
            if (material.HasProperty("_Glossiness"))
            {
                material.SetFloat("_Glossiness", 0.68f);
            }
            if (material.HasProperty("_EmissionColor"))
            {
                material.EnableKeyword("_EMISSION");
                material.SetColor("_EmissionColor", new Color(0.025f, 0.028f, 0.034f, 1f));
            }
            return material;
        }
    }
}
