/*
 * Swaps the game map's image and scale for an Other Muck picture while the run is in one of the
 * listed Other Muck states, and puts the original back when it leaves them. Refresh drives this on
 * each call: it binds to a Map, saves its renderer and private sizing fields once when switching,
 * reapplies the replacement, and keeps pillar markers in step with registered anchors and
 * completion. All of this lives in static fields shared across calls, and Reset tears down
 * markers, anchors and generated assets. Alongside sit a deterministic resource-id hash and an ore
 * weight table.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using HarmonyLib;
using TMPro;
using TheOtherMuck;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace TheOtherMuck
{
   public static class TheOtherMuckMapRuntime
   {
      /// <summary>
      /// Reflection handles for Map's private mapRatio, mapSize and maxPos, filled lazily by
      /// EnsureFields; any may stay null, and SetField then skips that write.
      /// </summary>
      private static FieldInfo mapRatioField;
      private static FieldInfo mapSizeField;
      private static FieldInfo maxPosField;
      /// <summary>
      /// Generated or loaded map image and the UI material that draws it; both are created on
      /// demand and destroyed in Reset.
      /// </summary>
      private static Texture2D otherMuckTexture;
      private static Material otherMuckMaterial;
      /// <summary>
      /// Terrain size the cached texture was built for; a different requested size forces a
      /// rebuild.
      /// </summary>
      private static float textureTerrainSize;
      private static Map.MapMarker voyageMarker;
      /// <summary>
      /// Map and RawImage the saved snapshot belongs to; Refresh rebinds and clears per-map state
      /// when either changes.
      /// </summary>
      private static Map owner;
      private static RawImage renderOwner;
      /// <summary>
      /// Keyed by pillar index; anchors persist across maps while markers are rebuilt for each
      /// owner.
      /// </summary>
      private static readonly Dictionary<int, Transform> pillarAnchors = new Dictionary<int, Transform>();
      private static readonly Dictionary<int, Map.MapMarker> pillarMarkers = new Dictionary<int, Map.MapMarker>();
      private static readonly HashSet<int> completedPillars = new HashSet<int>();
      /// <summary>
      /// Snapshot taken once on switching to the Other Muck map and written back by
      /// RestoreOriginalMap.
      /// </summary>
      private static bool originalRenderEnabled;
      private static bool originalRenderActive;
      private static Vector3 originalRenderScale;
      /// <summary>
      /// Makes the open log fire once per opening; it is cleared whenever the map is inactive.
      /// </summary>
      private static bool loggedOpen;
      /// <summary>
      /// True between taking the snapshot and restoring it, so the snapshot is never overwritten
      /// with replacement values.
      /// </summary>
      private static bool showingOtherMuck;
      private static Texture originalTexture;
      private static Material originalMaterial;
      private static Rect originalUv;
      private static Color originalColor;
      private static float originalRatio;
      private static float originalMapSize;
      private static Vector3 originalMaxPos;

      /// <summary>
      /// Registers a map anchor placed at the position of an Ancient Pillar.
      /// </summary>
      public static void RegisterPillar(int index, Transform pillar)
      {
         // Duplicate indices are ignored, so the first pillar registered for an index keeps its
         // anchor.
         if (pillar == null || pillarAnchors.ContainsKey(index)) return;
         // A separate object with the same parent and a one-time copy of the world position gives
         // markers a target that does not follow the pillar itself.
         var anchor = new GameObject("Ancient Pillar Map Anchor " + index).transform;
         anchor.SetParent(pillar.parent, false);
         anchor.position = pillar.position;
         pillarAnchors[index] = anchor;
      }

      public static void MarkPillarCompleted(int index)
      {
         // A set, so repeated calls are harmless; Refresh reads it on its next pass.
         completedPillars.Add(index);
      }

      public static void BeforeGenerateMap()
      {
         // Puts the regular image and sizing fields back before a new map is built.
         RestoreOriginalMap();
      }

      public static void Reset()
      {
         // Restore must run while owner and renderOwner are still set; once they are nulled below
         // it returns early.
         RestoreOriginalMap();
         RemoveUnlockMarker();
         foreach (var marker in pillarMarkers.Values)
         {
            // Markers go through the owner only when it still has a marker list; otherwise the
            // dictionary is simply cleared.
            if (owner != null && owner.mapMarkers != null) owner.RemoveMarker(marker);
         }
         pillarMarkers.Clear();
         foreach (Transform anchor in pillarAnchors.Values)
         {
            if (anchor != null) UnityEngine.Object.Destroy(anchor.gameObject);
         }
         pillarAnchors.Clear();
         completedPillars.Clear();
         if (otherMuckTexture != null) UnityEngine.Object.Destroy(otherMuckTexture);
         if (otherMuckMaterial != null) UnityEngine.Object.Destroy(otherMuckMaterial);
         otherMuckMaterial = null;
         otherMuckTexture = null;
         owner = null;
         renderOwner = null;
         loggedOpen = false;
         showingOtherMuck = false;
         originalTexture = null;
         originalMaterial = null;
      }

      private static void RestoreOriginalMap()
      {
         // Does nothing unless a snapshot exists for a still-bound map, so repeated calls are
         // harmless.
         if (!showingOtherMuck || owner == null || renderOwner == null) return;
         renderOwner.texture = originalTexture;
         renderOwner.material = originalMaterial;
         renderOwner.uvRect = originalUv;
         renderOwner.color = originalColor;
         renderOwner.enabled = originalRenderEnabled;
         renderOwner.gameObject.SetActive(originalRenderActive);
         renderOwner.transform.localScale = originalRenderScale;
         SetField(mapRatioField, owner, originalRatio);
         SetField(mapSizeField, owner, originalMapSize);
         SetField(maxPosField, owner, originalMaxPos);
         // Clears pan and zoom so the restored image is not left at the offset used on the
         // replacement.
         CenterMap(owner);
         showingOtherMuck = false;
      }

      private static void CenterMap(Map map)
      {
         // Zero offset and unit scale undo any pan or zoom applied to the map's RectTransform.
         if (map.map == null) return;
         map.map.anchoredPosition = Vector2.zero;
         map.map.localScale = Vector3.one;
      }

      public static bool ShouldUseOtherMuckMap()
      {
         return ShouldUseOtherMuckMapForState(TheOtherMuckRuntime.State);
      }

      public static bool ShouldUseOtherMuckMapForState(TheOtherMuckState state)
      {
         // Only these states show the replacement map; every other state keeps the regular one.
         return state == TheOtherMuckState.OnOtherMuck ||
            state == TheOtherMuckState.OtherBobSummoned ||
            state == TheOtherMuckState.Complete ||
            state == TheOtherMuckState.SmeagullSummoned ||
            state == TheOtherMuckState.SmeagullDefeated ||
            state == TheOtherMuckState.PortalOpened;
      }

      public static void AddUnlockMarker(Transform target)
      {
         AddUnlockMarker(target, "The Other Muck");
      }

      public static void AddUnlockMarker(Transform target, string label)
      {
         if (target == null || Map.Instance == null) return;
         // Re-adding for the same live target is a no-op, so this can run every frame without
         // churning markers.
         if (voyageMarker != null && voyageMarker.marker != null && voyageMarker.worldObject == target) return;
         // A different target replaces the old marker, keeping at most one voyage marker.
         RemoveUnlockMarker();
         voyageMarker = Map.Instance.AddMarker(target, Map.MarkerType.Hostile, null,
            new Color(1, 0.35f, 0.15f, 1), label, 1.35f);
      }

      public static void RemoveUnlockMarker()
      {
         if (voyageMarker == null) return;
         // Without a map instance the marker's UI object is destroyed directly so it does not
         // linger.
         if (Map.Instance != null) Map.Instance.RemoveMarker(voyageMarker);
         else if (voyageMarker.marker != null) UnityEngine.Object.Destroy(voyageMarker.marker.gameObject);
         voyageMarker = null;
      }

      public static void Refresh(Map map)
      {
         if (map == null) return;
         // Skip until the map renderer has been set up.
         if (map.mapRender == null) return;
         EnsureFields();
         // On a binding change the previous map is restored and its pillar markers removed, then
         // fresh flags make the branch below snapshot the new map.
         if (owner != map || renderOwner != map.mapRender)
         {
            RestoreOriginalMap();
            if (owner != null && owner.mapMarkers != null)
            {
               foreach (var marker in pillarMarkers.Values) owner.RemoveMarker(marker);
            }
            owner = map;
            renderOwner = map.mapRender;
            showingOtherMuck = false;
            loggedOpen = false;
            pillarMarkers.Clear();
         }
         if (ShouldUseOtherMuckMap())
         {
            // Snapshot only on the transition; later calls would otherwise capture the replacement
            // texture as the original.
            if (!showingOtherMuck)
            {
              originalTexture = map.mapRender.texture;
              originalMaterial = map.mapRender.material;
              originalUv = map.mapRender.uvRect;
              originalColor = map.mapRender.color;
              originalRenderEnabled = map.mapRender.enabled;
              originalRenderActive = map.mapRender.gameObject.activeSelf;
              originalRenderScale = map.mapRender.transform.localScale;
              originalRatio = GetMapRatio(map);
              // Falls back to 512 and zero when the reflected fields are missing.
              originalMapSize = mapSizeField != null ? (float)mapSizeField.GetValue(map) : 512f;
              originalMaxPos = maxPosField != null ? (Vector3)maxPosField.GetValue(map) : Vector3.zero;
              // Center the map before showing the Other Muck.
              CenterMap(map);
              showingOtherMuck = true;
            }
            // Reapplied on every call so the sizing fields follow the current rect width.
            ApplyOtherMuckMap(map);
            if (!map.active) loggedOpen = false;
            else if (!loggedOpen)
            {
               loggedOpen = true;
               Debug.Log("[TheOtherMuck] Map opened: host=" + LocalClient.serverOwner +
                  ", state=" + TheOtherMuckRuntime.State + ", owner=" + map.GetInstanceID() +
                  ", texture=" + map.mapRender.texture?.name + ", rect=" + map.mapRender.rectTransform.rect +
                  ", uv=" + map.mapRender.uvRect + ", visible=" + map.mapRender.gameObject.activeInHierarchy +
                  ", ratio=" + GetMapRatio(map) + ", player=" + (PlayerMovement.Instance != null ?
                  PlayerMovement.Instance.transform.position.ToString() : "unavailable"));
            }
         }
         else
         {
            RestoreOriginalMap();
         }

         // Pillars show only on the replacement map and once the policy allows it for the current
         // completed count.
         bool showPillars = ShouldUseOtherMuckMap() &&
            TheOtherMuckMapPolicy.ShouldRevealPillars(TheOtherMuckRuntime.AncientPillarsCompleted);
         foreach (KeyValuePair<int, Transform> pillar in pillarAnchors)
         {
            if (pillar.Value == null) continue;
            Map.MapMarker marker;
            // Markers are created lazily, and created again when a stored marker's UI object has
            // been destroyed.
            if (!pillarMarkers.TryGetValue(pillar.Key, out marker) || marker.marker == null)
            {
               // No marker is created while hidden; existing ones are deactivated below instead.
               if (!showPillars) continue;
               marker = map.AddMarker(pillar.Value, Map.MarkerType.Hostile, null, Color.yellow,
                  "Ancient Pillar " + (pillar.Key + 1), 1.2f);
               pillarMarkers[pillar.Key] = marker;
            }
            marker.marker.gameObject.SetActive(showPillars);
            // A pillar counts as completed if it was marked on its own or if the whole set is
            // complete.
            bool completed = completedPillars.Contains(pillar.Key) ||
               TheOtherMuckRuntime.AreAncientPillarsComplete();
            RawImage image = marker.marker.GetComponent<RawImage>();
            if (image != null) image.color = completed ? Color.gray : Color.yellow;
            TextMeshProUGUI label = marker.marker.GetComponentInChildren<TextMeshProUGUI>();
            // Labels are 1-based: index 0 shows as "Ancient Pillar 1", with " (completed)"
            // appended when done.
            if (label != null) label.text = "Ancient Pillar " + (pillar.Key + 1) + (completed ? " (completed)" : "");
         }
      }

      public static bool TryWorldPositionToMap(Vector3 worldPosition, out Vector3 mapPosition)
      {
         mapPosition = Vector3.zero;
         // Returns false with a zero position outside the Other Muck states, so callers can tell
         // no conversion was applied.
         if (!ShouldUseOtherMuckMap() || Map.Instance == null) return false;
         // Uses the map's current ratio, which ApplyOtherMuckMap sets to visual width over terrain
         // size.
         mapPosition = TheOtherMuckMapPolicy.WorldPositionToOtherMuckMap(
            worldPosition, TheOtherMuckRuntime.IslandCenter, GetMapRatio(Map.Instance));
         return true;
      }

      /// <summary>
      /// Places and rotates the player icon in Other Muck map space.
      /// </summary>
      public static bool TryShowPlayerOnOtherMuckMap(Map map)
      {
         if (!ShouldUseOtherMuckMap() || map == null || map.playerIcon == null ||
             PlayerMovement.Instance == null) return false;
         map.playerIcon.transform.localPosition = TheOtherMuckMapPolicy.WorldPositionToOtherMuckMap(
            PlayerMovement.Instance.transform.position, TheOtherMuckRuntime.IslandCenter,
            GetMapRatio(map));
         // A missing orientation gives yaw 0, so the icon points straight up.
         float yaw = PlayerMovement.Instance.orientation == null ? 0f :
            PlayerMovement.Instance.orientation.eulerAngles.y;
         // World yaw turns clockwise seen from above, while a positive UI z rotation turns
         // counter-clockwise, so it is negated: yaw 90 gives z -90.
         map.playerIcon.transform.localRotation = Quaternion.Euler(0, 0, -yaw);
         return true;
      }

      private static void ApplyOtherMuckMap(Map map)
      {
         // Example: rect width 512 with a terrain size of 1024 gives mapSize 512, mapRatio 0.5 and
         // maxPos (256, 256, 0), half the width on each axis.
         float terrainSize = TheOtherMuckPlacementPolicy.TerrainSize;
         // A zero or missing rect width falls back to 512.
         float visualSize = map.map != null && map.map.rect.width > 0 ? map.map.rect.width : 512f;
         EnsureFields();
         SetField(mapSizeField, map, visualSize);
         SetField(mapRatioField, map, visualSize / terrainSize);
         SetField(maxPosField, map, new Vector3(visualSize / 2f, visualSize / 2f, 0));

         if (map.mapRender != null)
         {
            // Replace the map image and material with the Other Muck map.
            Texture2D texture = GetOtherMuckTexture(terrainSize);
            map.mapRender.texture = texture;
            if (otherMuckMaterial == null)
            {
               otherMuckMaterial = new Material(Shader.Find("UI/Default"));
               otherMuckMaterial.name = "The Other Muck Map UI Material";
            }
            otherMuckMaterial.mainTexture = texture;
            map.mapRender.material = otherMuckMaterial;
            // A full UV rect shows the whole texture, undoing any cropping left from the regular
            // map.
            map.mapRender.uvRect = new Rect(0, 0, 1, 1);
            map.mapRender.color = Color.white;
            map.mapRender.enabled = true;
            map.mapRender.gameObject.SetActive(true);
            // A near-zero scale would hide the image, so it is reset to one; any other scale is
            // kept.
            if (map.mapRender.transform.localScale.sqrMagnitude < 0.0001f)
               map.mapRender.transform.localScale = Vector3.one;
         }
      }

      private static float GetMapRatio(Map map)
      {
         EnsureFields();
         object value = mapRatioField == null ? null : mapRatioField.GetValue(map);
         // A missing field or a non-float value yields 1, mapping world units one-to-one.
         return value is float ? (float)value : 1f;
      }

      private static void EnsureFields()
      {
         // Returns once any one field has resolved, so lookups repeat only while all three are
         // null.
         if (mapRatioField != null || mapSizeField != null || maxPosField != null) return;
         mapRatioField = AccessTools.Field(typeof(Map), "mapRatio");
         mapSizeField = AccessTools.Field(typeof(Map), "mapSize");
         maxPosField = AccessTools.Field(typeof(Map), "maxPos");
      }

      private static void SetField(FieldInfo field, object instance, object value)
      {
         if (field != null) field.SetValue(instance, value);
      }

      private static Texture2D GetOtherMuckTexture(float terrainSize)
      {
         // The cached texture is reused only while the terrain size matches.
         if (otherMuckTexture != null && Mathf.Approximately(textureTerrainSize, terrainSize))
            return otherMuckTexture;
         Texture2D texture = new Texture2D(256, 256, TextureFormat.RGBA32, false);
         texture.name = "The Other Muck Map Texture";
         bool loadedFile = false;
         // The embedded PNG is tried first; LoadImage resizes the 256x256 texture to the image's
         // size, and true drops its CPU-readable copy.
         using (Stream stream = typeof(TheOtherMuckMapRuntime).Assembly
            .GetManifestResourceStream("TheOtherMuck.Assets.OtherMuckMap.png"))
         {
            if (stream != null)
            {
               using (MemoryStream buffer = new MemoryStream())
               {
                  stream.CopyTo(buffer);
                  loadedFile = ImageConversion.LoadImage(texture, buffer.ToArray(), true);
               }
            }
         }
         // A missing resource and a failed decode both end up here.
         if (!loadedFile)
         {
            Debug.LogWarning("[TheOtherMuck] Authored map unavailable; using terrain backdrop.");
            for (int y = 0; y < 256; y++)
            {
               for (int x = 0; x < 256; x++)
               {
                  // Dividing by 255 spans 0 to 1 inclusive: x 0 gives 0 and x 255 gives 1, so edge
                  // pixels sample the area's boundaries.
                  float worldX = x / 255f;
                  float worldZ = y / 255f;
                  Color color = TheOtherMuckMapPolicy.GetOtherMuckMapColor(worldX, worldZ);
                  texture.SetPixel(x, y, color);
               }
            }
            // Uploads the pixels without mipmaps and releases the CPU copy.
            texture.Apply(false, true);
         }
         // The old cache is destroyed only after its replacement is ready.
         if (otherMuckTexture != null) UnityEngine.Object.Destroy(otherMuckTexture);
         texture.wrapMode = TextureWrapMode.Clamp;
         texture.filterMode = FilterMode.Bilinear;
         otherMuckTexture = texture;
         textureTerrainSize = terrainSize;
         return otherMuckTexture;
      }
   }

   public static class TheOtherMuckNetworkIdentityPolicy
   {
      public const int MinimumResourceId = 10000000;
      public const int MaximumResourceId = 2000000000;

      /// <summary>
      /// Derives a deterministic resource id from an identity and a quantized world position.
      /// </summary>
      public static int GetResourceId(string identity, float x, float y, float z)
      {
         // Identity is trimmed and lower-cased, so case and whitespace do not change the id: "
         // Tree " at (12.5, 0, -0.125) hashes "tree|12.50|0.00|-0.13".
         uint hash = StableHash((identity ?? string.Empty).Trim().ToLowerInvariant() + "|" +
            Quantize(x) + "|" + Quantize(y) + "|" + Quantize(z));
         // range = 2000000000 − 10000000 + 1 = 1990000001, so results stay within both bounds
         // inclusive; a hash of 1990000005 gives 10000004.
         uint range = MaximumResourceId - MinimumResourceId + 1;
         return MinimumResourceId + (int)(hash % range);
      }

      public static string GetGeneratorKey(string category, IEnumerable<string> prefabNames)
      {
         var names = new List<string>();
         if (prefabNames != null)
         {
            foreach (string name in prefabNames) names.Add((name ?? string.Empty).Trim().ToLowerInvariant());
         }
         // Ordinal sorting makes the key independent of input order: category " Ores " with names
         // "B" and "a" gives "ores|a|b".
         names.Sort(StringComparer.Ordinal);
         return (category ?? string.Empty).Trim().ToLowerInvariant() + "|" + string.Join("|", names.ToArray());
      }

      /// <summary>
      /// Offsets under half a centimetre produce the same string, so nearly identical positions
      /// share an id.
      /// </summary>
      private static string Quantize(float value)
      {
         // Rounds to centimetre precision with invariant formatting.
         return Math.Round(value, 2, MidpointRounding.AwayFromZero).ToString("0.00",
            System.Globalization.CultureInfo.InvariantCulture);
      }

      private static uint StableHash(string value)
      {
         // unchecked lets the multiply wrap modulo 2^32 instead of throwing in checked builds.
         unchecked
         {
            uint hash = 2166136261u;
            for (int i = 0; i < value.Length; i++)
            {
               // Each UTF-16 char is XORed in and then multiplied, in FNV-1a style, so the hash
               // depends on character order and is the same on every run.
               hash ^= value[i];
               hash *= 16777619u;
            }
            return hash;
         }
      }
   }

   public static class TheOtherMuckOrePolicy
   {
      /// <summary>
      /// Immutable pair of item name and relative weight.
      /// </summary>
      public sealed class OreWeight
      {
         public OreWeight(string itemName, float weight)
         {
            ItemName = itemName;
            Weight = weight;
         }
         public string ItemName { get; private set; }
         public float Weight { get; private set; }
      }

      public const string Rock = "Rock";
      public const string Iron = "Iron Ore";
      public const string Gold = "Gold Ore";
      public const string CoalObsidian = "Coal/Obsidian";
      public const string CoalRubber = "Coal/Obsidian";
      public const string Mithril = "Mithril Ore";
      public const string Adamantite = "Adamantite Ore";
      public const string Obamium = "Obamium ore";
      public const string Runite = "Runite Ore";
      public const string Dragon = "Dragon Ore";
      public const int ObsidianMinTier = 5;
      public const float ObsidianMiningMultiplier = 1.75f;
      private const float CoalWeight = 15f;
      private const float ObsidianWeight = 20f;

      /// <summary>
      /// The weights sum to 100 (10+7+35+7+6+15+20), so each reads as a percentage share.
      /// </summary>
      public static readonly OreWeight[] OreWeights = new OreWeight[]
      {
         new OreWeight(Rock, 10f), new OreWeight(Iron, 7f), new OreWeight(CoalObsidian, 35f),
         new OreWeight(Gold, 7f), new OreWeight(Obamium, 6f), new OreWeight(Runite, 15f),
         new OreWeight(Dragon, 20f)
      };

      public static float TotalWeight
      {
         // Recomputed on every read by summing the table.
         get { float t = 0; foreach (var w in OreWeights) t += w.Weight; return t; }
      }
      public static float LateGameAndGoldWeight
      {
         // 7 + 6 + 15 + 20 = 48 with the current table.
         get { return GetWeight(Gold) + GetWeight(Obamium) + GetWeight(Runite) + GetWeight(Dragon); }
      }
      public static float GetWeight(string itemName)
      {
         // Case-insensitive match that returns the first entry found; a name not in the table,
         // such as Mithril Ore, yields 0.
         foreach (var w in OreWeights)
            if (string.Equals(w.ItemName, itemName, StringComparison.OrdinalIgnoreCase)) return w.Weight;
         return 0f;
      }
      /// <summary>
      /// 15 + 20 equals the 35 that the table gives the shared Coal/Obsidian entry.
      /// </summary>
      public static float GetCoalWeight() { return CoalWeight; }
      public static float GetObsidianWeight() { return ObsidianWeight; }
   }

   internal sealed class OtherMuckMommyNeckMarker : MonoBehaviour { }
}
