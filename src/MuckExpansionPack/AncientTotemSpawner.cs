/*
 * Places up to four interactable totems on the first island when PlaceFirstIslandTotems runs. It
 * resets the totem registry and draws seeded random points inside a disk centred on the world
 * origin. For each point it casts a ray down onto the ground and builds a totem where the ray
 * hits. Each totem is a scaled capsule whose colliders become triggers on the Interact layer. It
 * shows either an attached obelisk model, or a stone capsule with glowing runes and a hidden solid
 * body, and is then registered with ResourceManager under a fresh id.
 */
using HarmonyLib;
using MuckPackRuntime = MuckExpansionPack.MuckPackRuntime;
using OtherMuckObeliskLoader = TheOtherMuck.OtherMuckObeliskGlbLoader;
using System;
using UnityEngine;

namespace MuckExpansionPack
{
    internal static class AncientTotemSpawner
    {
        public static void PlaceFirstIslandTotems()
        {
            AncientTotemInteractable.ResetRegistry();

            // With the fallbacks in GetFirstIslandWorldSize, the world size is 241 * 12 = 2892, so
            // totems land within about 1099 units of the origin.
            float fishingRadius = GetFirstIslandWorldSize() * 0.38f;
            // Seeded from the game seed plus a fixed offset rather than from the clock, which ties
            // the candidate points to the seed.
            ConsistentRandom random = new ConsistentRandom(GameManager.GetSeed() + 73731);
            int index = 0;
            // The loop runs at most 128 rounds of up to 16 raycasts each and stops after four
            // totems. index counts only successful placements, so fewer than four are placed if
            // rays keep missing.
            for (int i = 0; i < 128 && index < 4; i++)
            {
                Vector3 position;
                if (!TryFindTotemPosition(random, fishingRadius, out position))
                {
                    continue;
                }

                CreateTotem(position, index);
                index++;
            }

            MuckPackRuntime.LogInfo("Placed " + index + " Ancient Totems on the first island.");
        }

        private static float GetFirstIslandWorldSize()
        {
            // Zero or negative static values fall back to 241 and 12, which gives a world size of
            // 2892.
            int chunkSize = MapGenerator.mapChunkSize > 0 ? MapGenerator.mapChunkSize : 241;
            float scale = MapGenerator.worldScale > 0f ? MapGenerator.worldScale : 12f;
            return chunkSize * scale;
        }

        private static bool TryFindTotemPosition(ConsistentRandom random, float radius, out Vector3 position)
        {
            for (int attempt = 0; attempt < 16; attempt++)
            {
                float angle = (float)random.NextDouble() * Mathf.PI * 2f;
                // Taking the square root of a uniform value spreads points evenly over the disk's
                // area instead of bunching them near the centre.
                float distance = Mathf.Sqrt((float)random.NextDouble()) * radius;
                Vector3 sample = new Vector3(Mathf.Cos(angle) * distance, 500f, Mathf.Sin(angle) * distance);
                RaycastHit hit;
                // The ray starts 500 units up and reaches 1500 units, so ground on the ground mask
                // between heights 500 and -1000 counts as a hit.
                if (Physics.Raycast(sample, Vector3.down, out hit, 1500f, GameManager.instance.whatIsGround))
                {
                    position = hit.point + Vector3.up * 0.2f;
                    return true;
                }
            }

            position = Vector3.zero;
            return false;
        }

        private static void CreateTotem(Vector3 position, int index)
        {
            GameObject totem = GameObject.CreatePrimitive(PrimitiveType.Capsule);
            totem.name = "Ancient Totem";
            totem.transform.position = position;
            totem.transform.localScale = new Vector3(3.2f, 4.4f, 3.2f);
            SetLayerIfExists(totem, "Interact");
            // A capsule primitive normally carries a CapsuleCollider already; the add below only
            // covers the case where none is found.
            Collider[] colliders = totem.GetComponentsInChildren<Collider>(true);
            if (colliders.Length == 0)
            {
                totem.AddComponent<CapsuleCollider>();
                colliders = totem.GetComponentsInChildren<Collider>(true);
            }
            // Every collider on the root becomes a trigger, so the root only detects overlaps.
            // When no model loads, solid collision comes from the separate body child.
            foreach (Collider collider in colliders)
            {
                if (collider != null)
                {
                    collider.enabled = true;
                    collider.isTrigger = true;
                }
            }

            bool loadedObeliskModel = OtherMuckObeliskLoader.TryAttachToScaledParent(totem.transform);
            // Renderers are gathered after the model attaches, so the model's renderers are
            // included. With a model, only the root capsule's renderer is hidden and the model's
            // own renderers are left alone. Without one, every renderer found gets the stone
            // material.
            Renderer[] renderers = totem.GetComponentsInChildren<Renderer>(true);
            foreach (Renderer renderer in renderers)
            {
                if (renderer == null)
                {
                    continue;
                }

                if (!loadedObeliskModel || renderer.gameObject == totem)
                {
                    if (loadedObeliskModel)
                    {
                        renderer.enabled = false;
                    }
                    else
                    {
                        renderer.material = CreateMaterial("Ancient Totem Stone", new Color(0.28f, 0.25f, 0.31f, 1f), false);
                    }
                }
            }

            // Runes are added after the material pass, so they keep the accent material instead of
            // being painted stone.
            if (!loadedObeliskModel)
            {
                CreateTotemDetails(totem.transform);
            }

            if (!loadedObeliskModel)
            {
                CreatePhysicalColliderChild(totem.transform);
            }

            AncientTotemInteractable interactable = totem.AddComponent<AncientTotemInteractable>();
            interactable.ConfigureIndex(index);
            interactable.whatIsGround = GameManager.instance.whatIsGround;

            // The same id is set on the component and used as the ResourceManager key for this
            // object.
            int id = ResourceManager.Instance.GetNextId();
            interactable.SetId(id);
            ResourceManager.Instance.AddObject(id, totem);
        }

        private static void CreateTotemDetails(Transform parent)
        {
            Material accent = CreateMaterial("Ancient Totem Accent", new Color(0.72f, 0.18f, 0.95f, 1f), true);
            for (int i = 0; i < 4; i++)
            {
                // Four runes sit at 0, 90, 180 and 270 degrees, one per side.
                float angle = i * 90f;
                GameObject rune = GameObject.CreatePrimitive(PrimitiveType.Cube);
                rune.name = "Ancient Totem Rune";
                rune.transform.SetParent(parent, false);
                rune.transform.localRotation = Quaternion.Euler(0f, angle, 0f);
                // The offset is rotated by the same angle, so each rune sits 0.54 local units out,
                // just past the capsule's 0.5 radius. Under the parent's 3.2 scale that is about
                // 1.73 world units from the centre.
                rune.transform.localPosition = Quaternion.Euler(0f, angle, 0f) * new Vector3(0f, 0.16f, 0.54f);
                rune.transform.localScale = new Vector3(0.06f, 0.46f, 0.03f);
                Renderer renderer = rune.GetComponent<Renderer>();
                if (renderer != null)
                {
                    renderer.material = accent;
                }
                Collider collider = rune.GetComponent<Collider>();
                if (collider != null)
                {
                    // Rune colliders are disabled so they add nothing to the trigger shape or the
                    // solid shape.
                    collider.enabled = false;
                }
            }
        }

        private static void CreatePhysicalColliderChild(Transform parent)
        {
            // Unlike the trigger root on Interact, this child is a solid collider on the Object
            // layer with its renderer hidden, so it blocks movement without drawing a second
            // capsule.
            GameObject body = GameObject.CreatePrimitive(PrimitiveType.Capsule);
            body.name = "Ancient Totem Body";
            body.transform.SetParent(parent, false);
            body.transform.localPosition = Vector3.zero;
            body.transform.localRotation = Quaternion.identity;
            // A unit local scale under the scaled parent makes this capsule match the trigger
            // capsule exactly.
            body.transform.localScale = Vector3.one;
            SetLayerIfExists(body, "Object");

            Renderer renderer = body.GetComponent<Renderer>();
            if (renderer != null)
            {
                renderer.enabled = false;
            }

            Collider collider = body.GetComponent<Collider>();
            if (collider != null)
            {
                collider.enabled = true;
                collider.isTrigger = false;
            }
        }

        private static Material CreateMaterial(string name, Color color, bool emission)
        {
            Shader shader = Shader.Find("Standard");
            // Falls back to the Diffuse shader when Standard is not found.
            Material material = shader != null ? new Material(shader) : new Material(Shader.Find("Diffuse"));
            material.name = name;
            material.color = color;
            if (emission && material.HasProperty("_EmissionColor"))
            {
                material.EnableKeyword("_EMISSION");
                // The accent colour (0.72, 0.18, 0.95) becomes about (0.97, 0.24, 1.28) in
                // emission. The colour multiply also scales alpha to 1.35.
                material.SetColor("_EmissionColor", color * 1.35f);
            }
            return material;
        }

        private static void SetLayerIfExists(GameObject obj, string layerName)
        {
            // NameToLayer returns -1 for an unknown name, which leaves the object's layer
            // unchanged.
            int layer = LayerMask.NameToLayer(layerName);
            if (layer >= 0)
            {
                obj.layer = layer;
            }
        }
    }
}
