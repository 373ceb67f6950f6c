/*
 * Adds the Muckshroom consumable to the game's item registry and builds its world pickups and glow
 * effects. Register clones the first food item, overwrites its stats, loads the embedded model and
 * icon, and appends the result to both item collections. CreatePickup looks that item up by name,
 * so it returns null until Register has succeeded. MuckshroomGlow shows sparkles on one pickup
 * near the player, while MuckshroomPatchLight lights a whole patch and destroys itself once every
 * member is gone or inactive.
 */
using System;
using System.IO;
using System.Linq;
using UnityEngine;

namespace TheOtherMuck
{
    /// <summary>Registers the authored Muckshroom consumable and spawns its unique pickup model.</summary>
    internal static class MuckshroomRuntime
    {
        public static void Register()
        {
            ItemManager manager = ItemManager.Instance;
            // Checking by name first makes repeated calls harmless: a second call finds the
            // existing entry and returns.
            if (manager.allItems.Values.Any(candidate => candidate != null && candidate.name == MuckshroomPolicy.ItemName))
                return;
            // The copied food item supplies defaults and the prefab; with no food item, or an
            // empty registry, registration stops here, which also keeps the later Max over the
            // keys from running on an empty collection.
            InventoryItem template = manager.allItems.Values.FirstOrDefault(candidate => candidate != null && candidate.tag == InventoryItem.ItemTag.Food);
            if (template == null)
            {
                Debug.LogWarning("[TheOtherMuck] Muckshroom food template missing.");
                return;
            }
            InventoryItem item = ScriptableObject.CreateInstance<InventoryItem>();
            item.Copy(template, 1);
            item.name = MuckshroomPolicy.ItemName;
            item.description = MuckshroomPolicy.Description;
            // The new id is one past the highest key, so keys 0 to 120 give 121 and no existing
            // entry is overwritten.
            item.id = manager.allItems.Keys.Max() + 1;
            item.type = InventoryItem.ItemType.Consumable;
            item.tag = InventoryItem.ItemTag.Food;
            item.heal = MuckshroomPolicy.Health;
            item.stamina = MuckshroomPolicy.Stamina;
            item.hunger = MuckshroomPolicy.Hunger;
            item.amount = 1;
            item.max = 69;
            item.stackable = true;
            item.craftable = false;
            item.requirements = new InventoryItem.CraftRequirement[0];
            item.stationRequirement = null;
            item.processable = false;
            item.processedItem = null;
            item.processTime = 0f;
            item.fuel = null;
            item.buildable = false;
            item.rarity = InventoryItem.ItemRarity.Common;
            item.important = false;
            item.attackDamage = 0;
            item.resourceDamage = 0;
            item.scale = 1f;
            item.positionOffset = Vector3.zero;
            item.rotationOffset = Vector3.zero;
            GameObject modelRoot;
            // On load failure the new item instance is destroyed and nothing is added to the
            // registry.
            if (!OtherMuckDrainToiletGlbLoader.TryInstantiateResource(null, MuckshroomPolicy.ModelResource, MuckshroomPolicy.ItemName, out modelRoot))
            {
                UnityEngine.Object.Destroy(item);
                Debug.LogError("[TheOtherMuck] Muckshroom model could not be loaded; registration aborted.");
                return;
            }
            MeshFilter meshFilter = modelRoot.GetComponentInChildren<MeshFilter>();
            MeshRenderer meshRenderer = modelRoot.GetComponentInChildren<MeshRenderer>();
            // Mesh and material are taken by reference from the first child mesh components found,
            // before modelRoot is destroyed below.
            item.mesh = meshFilter.sharedMesh;
            item.material = meshRenderer.sharedMaterial;
            // Unlit/Texture keeps the imported texture but draws it without scene lighting; if the
            // shader cannot be found, the imported material stays.
            Shader unlitTexture = Shader.Find("Unlit/Texture");
            if (unlitTexture != null)
                item.material = new Material(unlitTexture) { name = "Muckshroom self-lit atlas", mainTexture = meshRenderer.sharedMaterial.mainTexture };
            else
                Debug.LogWarning("[TheOtherMuck] Unlit/Texture unavailable; Muckshroom retains its imported emissive material.");
            UnityEngine.Object.Destroy(modelRoot);
            using (Stream stream = typeof(MuckshroomRuntime).Assembly.GetManifestResourceStream(MuckshroomPolicy.IconResource))
            {
                if (stream == null) throw new FileNotFoundException(MuckshroomPolicy.IconResource);
                byte[] bytes = new byte[stream.Length];
                using (BinaryReader reader = new BinaryReader(stream)) bytes = reader.ReadBytes(bytes.Length);
                // LoadImage resizes the 2x2 placeholder to the decoded image; a missing or
                // undecodable icon throws before the item is added, leaving the registry
                // unchanged.
                Texture2D icon = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                if (!ImageConversion.LoadImage(icon, bytes)) throw new InvalidDataException("Invalid Muckshroom icon.");
                icon.name = "Muckshroom icon";
                // Using the texture width as pixels per unit makes the sprite one unit wide,
                // pivoted at its centre.
                item.sprite = Sprite.Create(icon, new Rect(0f, 0f, icon.width, icon.height), new Vector2(0.5f, 0.5f), icon.width);
            }
            item.prefab = template.prefab;
            manager.allItems.Add(item.id, item);
            // allScriptableItems is an array, so it is rebuilt with the new item appended.
            manager.allScriptableItems = manager.allScriptableItems.Concat(new[] { item }).ToArray();
            Debug.Log("[TheOtherMuck] Registered Muckshroom, restores 50 health/stamina/hunger (id " + item.id + ").");
        }

        public static GameObject CreatePickup(Transform parent, Vector3 position)
        {
            InventoryItem item = ItemManager.Instance.GetItemByName(MuckshroomPolicy.ItemName);
            if (item == null) return null;
            GameObject root = new GameObject(MuckshroomPolicy.ItemName);
            // Parenting without keeping world position and then setting the world position places
            // the pickup exactly at position whatever the parent's transform.
            root.transform.SetParent(parent, false);
            root.transform.position = position;
            MeshFilter filter = root.AddComponent<MeshFilter>();
            filter.sharedMesh = item.mesh;
            MeshRenderer renderer = root.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = item.material;
            int layer = LayerMask.NameToLayer("Interact");
            if (layer >= 0) root.layer = layer;
            // The trigger box matches the mesh's local bounds, so the interactable area covers the
            // model.
            BoxCollider collider = root.AddComponent<BoxCollider>();
            collider.center = item.mesh.bounds.center;
            collider.size = item.mesh.bounds.size;
            collider.isTrigger = true;
            PickupInteract pickup = root.AddComponent<PickupInteract>();
            pickup.item = item;
            pickup.amount = 1;
            root.AddComponent<MuckshroomGlow>();
            return root;
        }
    }

    /// <summary>
    /// Per-pickup sparkle effect that plays only while the player is within 40 units; the particle
    /// system is built in Start and left stopped until a distance check starts it.
    /// </summary>
    internal sealed class MuckshroomGlow : MonoBehaviour
    {
        private ParticleSystem sparkle;
        private static Material sparkleMaterial;
        private void Start()
        {
            GameObject particles = new GameObject("Muckshroom sparkles");
            particles.transform.SetParent(transform, false);
            particles.transform.localPosition = Vector3.up * 0.4f;
            sparkle = particles.AddComponent<ParticleSystem>();
            ParticleSystem.MainModule main = sparkle.main;
            main.playOnAwake = false;
            main.startLifetime = 1.8f;
            main.startSpeed = 0.12f;
            main.startSize = 0.025f;
            main.startColor = new Color(0.7f, 0.9f, 1f, 0.8f);
            main.maxParticles = 12;
            ParticleSystem.EmissionModule emission = sparkle.emission;
            emission.rateOverTime = 3f;
            ParticleSystem.ShapeModule shape = sparkle.shape;
            shape.shapeType = ParticleSystemShapeType.Sphere;
            shape.radius = 0.35f;
            if (sparkleMaterial == null) sparkleMaterial = new Material(Shader.Find("Sprites/Default"));
            particles.GetComponent<ParticleSystemRenderer>().sharedMaterial = sparkleMaterial;
            sparkle.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            // A random first delay of 0 to 0.5 seconds staggers the half-second checks so many
            // pickups do not all poll in the same frame.
            InvokeRepeating(nameof(RefreshDistance), UnityEngine.Random.Range(0f, 0.5f), 0.5f);
        }
        private void RefreshDistance()
        {
            PlayerMovement player = PlayerMovement.Instance;
            // Squared distance avoids a square root; 1600 is 40 squared, and a missing player
            // counts as infinitely far, which stops the sparkles.
            float distance = player != null ? (player.transform.position - transform.position).sqrMagnitude : float.MaxValue;
            if (distance < 1600f)
            { if (!sparkle.isPlaying) sparkle.Play(); }
            else if (sparkle.isPlaying) sparkle.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        }
    }

    /// <summary>Lights a patch of Muckshroom pickups while the player is near and removes itself once all are gone.</summary>
    internal sealed class MuckshroomPatchLight : MonoBehaviour
    {
        private Transform[] members;
        private Light glow;

        /// <summary>
        /// Must be called after adding the component: it stores the pickups and creates the light
        /// that RefreshDistance reads, then runs one check at once so the light is placed before
        /// the first repeat.
        /// </summary>
        public void Configure(Transform[] pickups)
        {
            members = pickups;
            glow = gameObject.AddComponent<Light>();
            glow.type = LightType.Point;
            glow.color = new Color(0.25f, 0.7f, 1f);
            glow.intensity = 0.5f;
            glow.range = 6f;
            glow.shadows = LightShadows.None;
            glow.renderMode = LightRenderMode.ForcePixel;
            RefreshDistance();
            InvokeRepeating(nameof(RefreshDistance), 0.5f, 0.5f);
        }

        private void RefreshDistance()
        {
            PlayerMovement player = PlayerMovement.Instance;
            Vector3 centre = Vector3.zero;
            int remaining = 0;
            float distance = float.MaxValue;
            foreach (Transform member in members)
            {
                // Destroyed or inactive pickups are skipped, so they neither move the centre nor
                // count as remaining.
                if (member == null || !member.gameObject.activeInHierarchy) continue;
                centre += member.position;
                remaining++;
                if (player != null) distance = Mathf.Min(distance, (player.transform.position - member.position).sqrMagnitude);
            }
            // With no pickups left, the marker turns off its light and destroys its own
            // GameObject, which also ends the repeating check.
            if (remaining == 0)
            {
                glow.enabled = false;
                Destroy(gameObject);
                return;
            }
            // The light sits 0.45 above the average of the remaining pickups, so members at x = 0,
            // 2 and 4 put it at x = 2; it shines only while the nearest one is within 15 units, as
            // 225 is 15 squared.
            transform.position = centre / remaining + Vector3.up * 0.45f;
            glow.enabled = distance < 225f;
        }
    }
}
