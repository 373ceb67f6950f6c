/*
 * A Harmony prefix on ResourceGenerator.Start that rewrites the generator's spawn pool before
 * Start reads it. It first rescales coal yield. If the pool then holds one of the first-island
 * ores, it rebuilds the pool with Obamium and Titanium at weights from the spawn policy and stops.
 * Otherwise it asks the policy which late-game ores to add, clones an existing ore prefab for
 * each, and rewires the clone's drops, materials and, for mod ores, stats before appending the
 * clones. The spawn policy decides what goes where; this class finds templates by drop item name
 * and builds the cloned entries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace MoreMod
{
    [HarmonyPatch(typeof(ResourceGenerator), "Start")]
    public static class MoreResourceInjector
    {
        /// <summary>
        /// Static, so the missing-template warning is logged once for all generators rather than
        /// once per generator.
        /// </summary>
        private static bool warnedMissingTemplate;

        private static void Prefix(ResourceGenerator __instance)
        {
            if (__instance == null || __instance.resourcePrefabs == null || __instance.resourcePrefabs.Length == 0)
            {
                return;
            }

            // This runs before the branch below, so coal is adjusted on every generator that has a
            // pool, including first-island ones.
            NormalizeCoalYield(__instance.resourcePrefabs);
            // The ores are checked in this order, and the first one found decides the pool. The
            // method returns right after, so the injection path below is reached only when none of
            // the three ores is present.
            string[] firstIslandOres = new[] { "Adamantite Ore", "Mithril Ore", "Iron Ore" };
            foreach (string firstIslandOre in firstIslandOres)
            {
                StructureSpawner.WeightedSpawn firstIslandTemplate = FindTemplateByDropName(__instance.resourcePrefabs, firstIslandOre);
                if (firstIslandTemplate != null)
                {
                    ApplyFirstIslandPool(__instance, firstIslandTemplate, firstIslandOre);
                    return;
                }
            }

            StructureSpawner.WeightedSpawn adamantiteTemplate = FindTemplateByDropName(__instance.resourcePrefabs, "Adamantite Ore");
            StructureSpawner.WeightedSpawn obamiumTemplate = FindTemplateByDropName(__instance.resourcePrefabs, "Obamium ore");
            if (!MoreSpawnPolicy.ShouldInjectIntoGenerator(adamantiteTemplate != null, obamiumTemplate != null))
            {
                return;
            }

            // The clone source falls back from Adamantite to Obamium to any pickaxe ore. Without a
            // prefab, nothing can be cloned.
            StructureSpawner.WeightedSpawn template = adamantiteTemplate ?? obamiumTemplate ?? FindOreTemplate(__instance.resourcePrefabs);
            if (template == null || template.prefab == null)
            {
                if (!warnedMissingTemplate)
                {
                    Debug.LogWarning("[mORE] Could not find an ore resource prefab to clone; items will still exist, but new ore nodes will not spawn.");
                    warnedMissingTemplate = true;
                }

                return;
            }

            // A generator that has Obamium counts as an Obamium generator even if Adamantite is
            // also present.
            bool isAdamantiteGenerator = adamantiteTemplate != null && obamiumTemplate == null;
            bool isObamiumGenerator = obamiumTemplate != null;
            NormalizeFirstIslandOreWeights(adamantiteTemplate, obamiumTemplate, isAdamantiteGenerator, isObamiumGenerator);

            // Each slot is either a new entry or null, as the policy decides; Runite entries carry
            // weight 0. The filter drops failed clones and any ore whose drop name already appears
            // in the generator's current pool.
            StructureSpawner.WeightedSpawn[] oreSpawns = new[]
            {
                MoreSpawnPolicy.ShouldAddObamiumToAdamantiteGenerator(adamantiteTemplate != null, obamiumTemplate != null)
                    ? CreateWeightedVanillaOre(template, "Obamium ore", "ObamiumResourcePrefab", 10.0f)
                    : null,
                MoreSpawnPolicy.ShouldAddRuniteToAdamantiteGenerator(adamantiteTemplate != null, obamiumTemplate != null)
                    ? CreateWeightedOre(adamantiteTemplate ?? template, obamiumTemplate, MoreDefinitions.RuniteOre, 0.0f)
                    : null,
                MoreSpawnPolicy.ShouldAddTitaniumToAdamantiteGenerator(isAdamantiteGenerator)
                    ? CreateWeightedOre(adamantiteTemplate ?? template, obamiumTemplate, MoreDefinitions.TitaniumOre, 10.0f)
                    : null,
                MoreSpawnPolicy.ShouldAddRuniteToObamiumGenerator((object)obamiumTemplate != null)
                    ? CreateWeightedOre(template, obamiumTemplate, MoreDefinitions.RuniteOre, 0.0f)
                    : null,
                MoreSpawnPolicy.ShouldAddTitaniumToObamiumGenerator((object)obamiumTemplate != null)
                    ? CreateWeightedOre(template, obamiumTemplate, MoreDefinitions.TitaniumOre, 1.0f)
                    : null
            }
            .Where(spawn => spawn != null
                && spawn.prefab != null
                && !HasTemplateByDropName(__instance.resourcePrefabs, GetDropItemName(spawn)))
            .ToArray();

            if (oreSpawns.Length == 0)
            {
                return;
            }

            // New entries are appended rather than merged, so existing entries keep their weights
            // apart from the in-place edits made above.
            __instance.resourcePrefabs = __instance.resourcePrefabs.Concat(oreSpawns).ToArray();
            Debug.Log("[mORE] Injected " + oreSpawns.Length + " late-game ore resource prefabs into ResourceGenerator.");
        }

        /// <summary>
        /// Rebuilds the pool as copies of the current entries, adds Obamium and Titanium when they
        /// are missing, and overwrites the weight of every entry whose drop name is a key in the
        /// policy pool. The pool must contain Obamium ore, Titanium Ore and originalOre as keys,
        /// because all three are read with the indexer.
        /// </summary>
        private static void ApplyFirstIslandPool(ResourceGenerator generator, StructureSpawner.WeightedSpawn original, string originalOre)
        {
            IReadOnlyDictionary<string, float> pool = MoreSpawnPolicy.GetFirstIslandPool(originalOre);
            StructureSpawner.WeightedSpawn obamiumTemplate = FindTemplateByDropName(generator.resourcePrefabs, "Obamium ore");
            // Obamium may be taken from another loaded generator. FindObjectsOfTypeAll also sees
            // inactive objects and assets.
            StructureSpawner.WeightedSpawn obamiumSource = obamiumTemplate ?? FindLoadedObamiumTemplate();
            if (obamiumSource == null)
            {
                Debug.LogWarning("[mORE] Could not locate native Obamium node; leaving " + originalOre + " pool unchanged.");
                return;
            }

            StructureSpawner.WeightedSpawn titaniumTemplate = FindTemplateByDropName(generator.resourcePrefabs, "Titanium Ore");
            // New WeightedSpawn objects are built, so the weight changes below touch only the
            // copies, and null entries stay null. If the method bails out, the original array
            // keeps its weights.
            List<StructureSpawner.WeightedSpawn> updatedPool = generator.resourcePrefabs.Select(entry => entry == null ? null : new StructureSpawner.WeightedSpawn
            {
                prefab = entry.prefab,
                weight = entry.weight
            }).ToList();

            if (obamiumTemplate == null)
            {
                updatedPool.Add(CreateWeightedVanillaOre(
                    obamiumSource,
                    "Obamium ore",
                    "ObamiumResourcePrefab",
                    pool["Obamium ore"]));
            }
            if (titaniumTemplate == null)
            {
                // Titanium is cloned from the Obamium node and uses Obamium's drop table and hit
                // points as templates.
                updatedPool.Add(CreateWeightedOre(
                    obamiumSource,
                    obamiumSource,
                    MoreDefinitions.TitaniumOre,
                    pool["Titanium Ore"]));
            }
            // Any null entry, whether already in the pool or from a failed clone, cancels the
            // whole change, and the generator keeps its original array.
            if (updatedPool.Any(entry => entry == null || entry.prefab == null))
            {
                return;
            }

            foreach (StructureSpawner.WeightedSpawn entry in updatedPool)
            {
                string name = GetDropItemName(entry);
                // Entries whose drop names are not pool keys keep their copied weights.
                if (name != null && pool.TryGetValue(name, out float weight))
                {
                    entry.weight = weight;
                }
            }

            generator.resourcePrefabs = updatedPool.ToArray();
            Debug.Log("[mORE] Configured " + originalOre + " generator: " + pool[originalOre] + "% original, " + pool["Obamium ore"] + "% Obamium, " + pool["Titanium Ore"] + "% Titanium.");
        }

        private static StructureSpawner.WeightedSpawn FindLoadedObamiumTemplate()
        {
            // Returns the first Obamium entry found in any generator in memory, in whatever order
            // Unity lists them. The entry itself is returned, not a copy.
            foreach (ResourceGenerator generator in Resources.FindObjectsOfTypeAll<ResourceGenerator>())
            {
                if (generator == null || generator.resourcePrefabs == null)
                {
                    continue;
                }
                StructureSpawner.WeightedSpawn result = FindTemplateByDropName(generator.resourcePrefabs, "Obamium ore");
                if (result != null)
                {
                    return result;
                }
            }
            return null;
        }

        private static void NormalizeCoalYield(StructureSpawner.WeightedSpawn[] prefabs)
        {
            StructureSpawner.WeightedSpawn coalTemplate = FindTemplateByDropName(prefabs, "Coal");
            if (coalTemplate == null || coalTemplate.prefab == null)
            {
                return;
            }

            // Edits the referenced prefab's HitableResource components in place, including
            // inactive children, but only those that drop Coal by case-insensitive name.
            HitableResource[] resources = coalTemplate.prefab.GetComponentsInChildren<HitableResource>(true);
            for (int i = 0; i < resources.Length; i++)
            {
                HitableResource resource = resources[i];
                if (resource == null || resource.dropItem == null || !string.Equals(resource.dropItem.name, "Coal", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // The table is rebuilt after the amount changes so that drops follow the new
                // amount; swapping these two lines would keep the old yield in the table.
                resource.amount = MoreSpawnPolicy.GetCoalDropAmount(resource.amount);
                resource.dropTable = MoreResourceIdentity.CreateSingleDropTable(resource.dropItem, resource.amount);
            }
        }

        private static void NormalizeFirstIslandOreWeights(StructureSpawner.WeightedSpawn adamantiteTemplate, StructureSpawner.WeightedSpawn obamiumTemplate, bool isAdamantiteGenerator, bool isObamiumGenerator)
        {
            // Weights are set directly on entries of the generator's own array: 80 for an
            // Adamantite-only generator and 1 for an Obamium one.
            if (isAdamantiteGenerator && adamantiteTemplate != null)
            {
                adamantiteTemplate.weight = 80.0f;
            }

            if (isObamiumGenerator && obamiumTemplate != null)
            {
                obamiumTemplate.weight = 1.0f;
            }
        }

        private static StructureSpawner.WeightedSpawn FindOreTemplate(StructureSpawner.WeightedSpawn[] prefabs)
        {
            StructureSpawner.WeightedSpawn fallback = null;

            // Only each prefab's root HitableResource is checked. Returns the first pickaxe-mined
            // entry whose drop name contains "ore" or "rock" in any case. If none matches, it
            // returns the last pickaxe-mined entry seen, or null.
            for (int i = 0; i < prefabs.Length; i++)
            {
                StructureSpawner.WeightedSpawn candidate = prefabs[i];
                if (candidate == null || candidate.prefab == null)
                {
                    continue;
                }

                HitableResource resource = candidate.prefab.GetComponent<HitableResource>();
                if (resource == null || resource.dropItem == null || resource.compatibleItem != InventoryItem.ItemType.Pickaxe)
                {
                    continue;
                }

                fallback = candidate;

                string dropName = resource.dropItem.name ?? string.Empty;
                if (dropName.IndexOf("ore", StringComparison.OrdinalIgnoreCase) >= 0
                    || dropName.IndexOf("rock", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return candidate;
                }
            }

            return fallback;
        }

        private static StructureSpawner.WeightedSpawn FindTemplateByDropName(StructureSpawner.WeightedSpawn[] prefabs, string dropItemName)
        {
            // Returns the first entry whose root HitableResource drops an item with the given
            // name, compared ignoring case. Entries with a null prefab or no drop item are
            // skipped.
            for (int i = 0; i < prefabs.Length; i++)
            {
                StructureSpawner.WeightedSpawn candidate = prefabs[i];
                if (candidate == null || candidate.prefab == null)
                {
                    continue;
                }

                HitableResource resource = candidate.prefab.GetComponent<HitableResource>();
                if (resource == null || resource.dropItem == null)
                {
                    continue;
                }

                if (string.Equals(resource.dropItem.name, dropItemName, StringComparison.OrdinalIgnoreCase))
                {
                    return candidate;
                }
            }

            return null;
        }

        private static bool HasTemplateByDropName(StructureSpawner.WeightedSpawn[] prefabs, string dropItemName)
        {
            // A null or empty name counts as absent.
            return !string.IsNullOrEmpty(dropItemName) && FindTemplateByDropName(prefabs, dropItemName) != null;
        }

        private static string GetDropItemName(StructureSpawner.WeightedSpawn spawn)
        {
            if (spawn == null || spawn.prefab == null)
            {
                return null;
            }

            HitableResource resource = spawn.prefab.GetComponent<HitableResource>();
            return resource != null && resource.dropItem != null ? resource.dropItem.name : null;
        }

        private static StructureSpawner.WeightedSpawn CreateWeightedVanillaOre(StructureSpawner.WeightedSpawn template, string dropItemName, string prefabName, float weight)
        {
            // Returns null when the item is not registered.
            InventoryItem dropItem = MoreItemRegistrar.FindRegisteredItem(dropItemName);
            if (dropItem == null)
            {
                Debug.LogWarning("[mORE] Could not create resource prefab for " + dropItemName + " because the item was not registered.");
                return null;
            }

            GameObject generated = UnityEngine.Object.Instantiate(template.prefab);
            generated.name = prefabName;
            // The clone is kept across scene loads and deactivated, so the template object itself
            // does not stay active in the scene.
            UnityEngine.Object.DontDestroyOnLoad(generated);
            generated.SetActive(false);

            foreach (HitableResource resource in generated.GetComponentsInChildren<HitableResource>(true))
            {
                ConfigureVanillaResource(resource, dropItem);
            }

            // Keep the vanilla ore model, collider and animation; only swap in the item's material.
            if (dropItem.material != null)
            {
                foreach (Renderer renderer in generated.GetComponentsInChildren<Renderer>(true))
                {
                    if (renderer != null)
                    {
                        // Each renderer gets its own copy of the item's material.
                        renderer.material = new Material(dropItem.material) { name = dropItemName + " Resource Material" };
                    }
                }
            }

            return new StructureSpawner.WeightedSpawn
            {
                prefab = generated,
                weight = weight
            };
        }

        private static void ConfigureVanillaResource(HitableResource resource, InventoryItem dropItem)
        {
            if (resource == null)
            {
                return;
            }
            // Swaps in the item and a fixed single-entry table of at least 1, and clears the
            // extra-drop item and chance arrays.
            resource.entityName = GetOreEntityName(dropItem.name);
            resource.dropItem = dropItem;
            resource.dropTable = MoreResourceIdentity.CreateSingleDropTable(dropItem, Math.Max(1, resource.amount));
            resource.dropExtra = new InventoryItem[0];
            resource.dropChance = new float[0];
        }

        /// <summary>
        /// Removes every " Ore", " ore" and "Ore_" anywhere in the name, not only at the end.
        /// "Obamium ore" gives "Obamium"; a null or empty name gives "Ore".
        /// </summary>
        private static string GetOreEntityName(string itemName)
        {
            if (string.IsNullOrEmpty(itemName))
            {
                return "Ore";
            }
            return itemName.Replace(" Ore", string.Empty).Replace(" ore", string.Empty).Replace("Ore_", string.Empty);
        }

        /// <summary>
        /// Clones template for a mod-defined ore and returns null if the item is not registered.
        /// For "Titanium Ore", the prefab is named TitaniumOreResourcePrefab. When given, Obamium's
        /// root HitableResource serves as the template for the drop table and hit points.
        /// </summary>
        public static StructureSpawner.WeightedSpawn CreateWeightedOre(StructureSpawner.WeightedSpawn template, StructureSpawner.WeightedSpawn obamiumTemplate, MoreItemDefinition definition, float weight)
        {
            InventoryItem dropItem = MoreItemRegistrar.FindRegisteredItem(definition.ItemName);
            if (dropItem == null)
            {
                Debug.LogWarning("[mORE] Could not create resource prefab for " + definition.ItemName + " because the item was not registered.");
                return null;
            }

            GameObject generated = UnityEngine.Object.Instantiate(template.prefab);
            generated.name = definition.ItemName.Replace(" ", string.Empty) + "ResourcePrefab";
            UnityEngine.Object.DontDestroyOnLoad(generated);
            generated.SetActive(false);

            HitableResource[] resources = generated.GetComponentsInChildren<HitableResource>(true);
            HitableResource obamiumResource = obamiumTemplate != null && obamiumTemplate.prefab != null
                ? obamiumTemplate.prefab.GetComponent<HitableResource>()
                : null;
            foreach (HitableResource resource in resources)
            {
                ConfigureResource(resource, obamiumResource, dropItem, definition);
            }

            foreach (Renderer renderer in generated.GetComponentsInChildren<Renderer>(true))
            {
                // Every renderer gets its own shiny transparent material in the definition's
                // color. This replaces the template's look entirely, unlike the vanilla path,
                // which copies the item's material.
                MoreMaterials.ApplyToRenderer(renderer, definition.Color, definition.ItemName + " Resource Material");
            }

            return new StructureSpawner.WeightedSpawn
            {
                prefab = generated,
                weight = weight
            };
        }

        private static void ConfigureResource(HitableResource resource, HitableResource obamiumResource, InventoryItem dropItem, MoreItemDefinition definition)
        {
            if (resource == null)
            {
                return;
            }

            resource.entityName = MoreResourceIdentity.GetEntityName(definition);
            resource.dropItem = dropItem;
            // The table is built before amount is overwritten below. So when there is no Obamium
            // template and the clone has no usable table, the fallback amount comes from the
            // clone's original amount.
            HitableResource dropTableTemplate = obamiumResource != null ? obamiumResource : resource;
            resource.dropTable = MoreResourceIdentity.CreateDropTableLikeTemplate(dropItem, dropTableTemplate, definition.DropAmount);
            resource.dropExtra = new InventoryItem[0];
            resource.dropChance = new float[0];
            resource.amount = definition.DropAmount;
            resource.compatibleItem = definition.CompatibleItemType;
            resource.minTier = definition.MinTier;
            resource.maxHp = MoreTuningPolicy.GetResourceHp(obamiumResource, resource, definition);
            // hp is filled to the new maxHp, so new nodes start at full health.
            resource.hp = resource.maxHp;
        }
    }
}
