/*
 * Builds spawnable coal and obsidian ore entries for a StructureSpawner pool by cloning an
 * existing resource prefab and retargeting its drops. CreateCoalObsidianPool splits one bucket
 * weight between the two ores. Each Create method looks up its registered item, then
 * CreateRetargetedResource clones the template and rewires every HitableResource. It also raises
 * obsidian's tier and hp, and recolours the materials. Clones persist across scene loads and stay
 * inactive.
 */
using System.Collections.Generic;
using UnityEngine;

namespace TheOtherMuck
{
    internal static class OtherMuckResourceFactory
    {
        /// <summary>
        /// An iterator: nothing is built until the result is enumerated, and each enumeration
        /// builds new prefabs. A missing coal template or prefab gives an empty sequence, and an
        /// entry whose item is unregistered is skipped.
        /// </summary>
        public static IEnumerable<StructureSpawner.WeightedSpawn> CreateCoalObsidianPool(
            StructureSpawner.WeightedSpawn coalTemplate,
            StructureSpawner.WeightedSpawn obamiumTemplate,
            float bucketWeight)
        {
            if (coalTemplate == null || coalTemplate.prefab == null)
            {
                yield break;
            }

            // Each ore gets bucketWeight times its own weight divided by the pool weight; for
            // example, bucket 10, pool 4, coal 3 and obsidian 1 give 7.5 and 2.5.
            float orePoolWeight = TheOtherMuckOrePolicy.GetWeight("Coal/Obsidian");
            StructureSpawner.WeightedSpawn coal = CreateCoalResource(
                coalTemplate,
                bucketWeight * TheOtherMuckOrePolicy.GetCoalWeight() / orePoolWeight);
            if (coal != null && coal.prefab != null)
            {
                yield return coal;
            }

            StructureSpawner.WeightedSpawn obsidian = CreateObsidianResource(
                coalTemplate,
                obamiumTemplate,
                bucketWeight * TheOtherMuckOrePolicy.GetObsidianWeight() / orePoolWeight);
            if (obsidian != null && obsidian.prefab != null)
            {
                yield return obsidian;
            }
        }

        private static StructureSpawner.WeightedSpawn CreateCoalResource(StructureSpawner.WeightedSpawn template, float weight)
        {
            InventoryItem coal = OtherMuckItemRegistrar.FindRegisteredItem("Coal");
            if (coal == null)
            {
                Debug.LogWarning("[TheOtherMuck] Could not add Coal resource because Coal item was not registered.");
                return null;
            }

            // Coal uses the same template for its body and for its mining stats.
            return CreateRetargetedResource(template, template, coal, "OtherMuckCoalResourcePrefab", weight);
        }

        private static StructureSpawner.WeightedSpawn CreateObsidianResource(StructureSpawner.WeightedSpawn coalTemplate, StructureSpawner.WeightedSpawn obamiumTemplate, float weight)
        {
            InventoryItem obsidian = OtherMuckItemRegistrar.FindRegisteredItem("Obsidian Ore");
            if (obsidian == null)
            {
                Debug.LogWarning("[TheOtherMuck] Could not add Obsidian Ore resource because Obsidian Ore item was not registered.");
                return null;
            }

            // Obsidian keeps coal's body but takes its hp base from obamiumTemplate.
            return CreateRetargetedResource(coalTemplate, obamiumTemplate, obsidian, "ObsidianOreResourcePrefab", weight);
        }

        private static StructureSpawner.WeightedSpawn CreateRetargetedResource(StructureSpawner.WeightedSpawn template, StructureSpawner.WeightedSpawn miningTemplate, InventoryItem dropItem, string prefabName, float weight)
        {
            if (template == null || template.prefab == null || dropItem == null)
            {
                return null;
            }

            // The clone is edited, not the template, so the source prefab keeps its own drops.
            GameObject prefab = UnityEngine.Object.Instantiate(template.prefab);
            prefab.name = prefabName;
            // DontDestroyOnLoad keeps the clone across scene loads, and deactivating it stops it
            // from rendering or updating where it was instantiated.
            UnityEngine.Object.DontDestroyOnLoad(prefab);
            prefab.SetActive(false);

            HitableResource templateResource = GetTemplateResource(template);
            // Falls back to the body template's resource when the mining template has none.
            HitableResource miningResource = GetTemplateResource(miningTemplate) ?? templateResource;
            // Passing true includes inactive children, so every hittable part in the clone is
            // retargeted.
            HitableResource[] hitableResources = prefab.GetComponentsInChildren<HitableResource>(true);
            for (int i = 0; i < hitableResources.Length; i++)
            {
                HitableResource hitableResource = hitableResources[i];
                if (hitableResource == null)
                {
                    continue;
                }

                hitableResource.entityName = dropItem.name;
                hitableResource.dropItem = dropItem;
                hitableResource.dropTable = MoreMod.MoreResourceIdentity.CreateDropTableLikeTemplate(dropItem, templateResource, 1);
                // Clears the extra drops and their chances inherited from the template.
                hitableResource.dropExtra = new InventoryItem[0];
                hitableResource.dropChance = new float[0];

                if (dropItem.name == "Obsidian Ore")
                {
                    // Obsidian requires tier 5 and gets hp scaled from the mining template; hp is
                    // refilled to the new maximum.
                    hitableResource.minTier = 5;
                    hitableResource.maxHp = GetRuniteLikeResourceHp(miningResource, hitableResource);
                    hitableResource.hp = hitableResource.maxHp;
                }
            }

            // Visuals are chosen by the item's name, so an item with any other name keeps the
            // template's materials.
            if (dropItem.name == "Obsidian Ore")
            {
                ApplyObsidianVisuals(prefab);
            }
            else if (dropItem.name == "Coal")
            {
                ApplyCoalVisuals(prefab);
            }

            return new StructureSpawner.WeightedSpawn
            {
                prefab = prefab,
                weight = weight
            };
        }

        /// <summary>
        /// The base hp is the first positive maxHp from the mining template, then from the clone's
        /// own resource, else 100. It is multiplied by 1.75, rounded up, and kept at least 1: 200
        /// gives 350, the fallback 100 gives 175, and 7 gives ceil(12.25) = 13.
        /// </summary>
        private static int GetRuniteLikeResourceHp(HitableResource templateResource, HitableResource rubberResource)
        {
            int baseHp = templateResource != null && templateResource.maxHp > 0
                ? templateResource.maxHp
                : (rubberResource != null && rubberResource.maxHp > 0 ? rubberResource.maxHp : 100);

            return Mathf.Max(1, Mathf.CeilToInt(baseHp * 1.75f));
        }

        /// <summary>
        /// Looks on the root first, then in children including inactive ones; returns null when
        /// neither has one.
        /// </summary>
        private static HitableResource GetTemplateResource(StructureSpawner.WeightedSpawn template)
        {
            if (template == null || template.prefab == null)
            {
                return null;
            }

            HitableResource hitableResource = template.prefab.GetComponent<HitableResource>();
            if (hitableResource == null)
            {
                hitableResource = template.prefab.GetComponentInChildren<HitableResource>(true);
            }

            return hitableResource;
        }

        private static void ApplyObsidianVisuals(GameObject prefab)
        {
            Renderer[] renderers = prefab.GetComponentsInChildren<Renderer>(true);
            for (int i = 0; i < renderers.Length; i++)
            {
                Renderer renderer = renderers[i];
                if (renderer == null)
                {
                    continue;
                }

                // Reading renderer.material gives this renderer its own material instance, so
                // these edits leave the template's shared material unchanged.
                Material material = renderer.material;
                if (material == null)
                {
                    continue;
                }

                if (material.HasProperty("_Color"))
                {
                    material.color = MoreMod.MoreObsidianVisualProfile.Tint;
                }

                if (material.HasProperty("_Glossiness"))
                {
                    material.SetFloat("_Glossiness", 0.82f);
                }

                if (material.HasProperty("_Metallic"))
                {
                    material.SetFloat("_Metallic", 0.18f);
                }

                if (material.HasProperty("_EmissionColor"))
                {
                    // The _EMISSION keyword must be on for the emission colour to show in shaders
                    // that use it.
                    material.EnableKeyword("_EMISSION");
                    material.SetColor("_EmissionColor", new Color(0.025f, 0.04f, 0.07f, 1f));
                }

                // The shared profile keeps the last non-null main texture found, so with several
                // renderers the last one wins.
                if (material.mainTexture != null)
                {
                    MoreMod.MoreObsidianVisualProfile.OreTexture = material.mainTexture;
                }
            }

            // Added once; the shimmer then animates the emission every frame.
            if (prefab.GetComponent<OtherMuckRubberShimmer>() == null)
            {
                prefab.AddComponent<OtherMuckRubberShimmer>();
            }
        }

        private static void ApplyCoalVisuals(GameObject prefab)
        {
            Renderer[] renderers = prefab.GetComponentsInChildren<Renderer>(true);
            for (int i = 0; i < renderers.Length; i++)
            {
                Renderer renderer = renderers[i];
                if (renderer == null)
                {
                    continue;
                }

                Material material = renderer.material;
                if (material == null)
                {
                    continue;
                }

                if (material.HasProperty("_Color"))
                {
                    material.color = new Color(0.005f, 0.005f, 0.006f, 1f);
                }

                if (material.HasProperty("_Glossiness"))
                {
                    material.SetFloat("_Glossiness", 0.08f);
                }

                if (material.HasProperty("_Metallic"))
                {
                    material.SetFloat("_Metallic", 0f);
                }

                // Coal sets a black emission but never enables the keyword.
                if (material.HasProperty("_EmissionColor"))
                {
                    material.SetColor("_EmissionColor", Color.black);
                }
            }
        }
    }
}
