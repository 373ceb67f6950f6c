/*
 * Harmony patches that bring the hammer into the game. After ItemManager.InitAllItems, it builds
 * the item from a base weapon template and registers it. After CraftingUI.Awake, it inserts the
 * cached item into an anvil weapon tab. Before each ClientSend.PlayerDamageMob, it raises damage
 * and sometimes spawns lightning while the hammer is held. The later patches depend on ThorHammer
 * having been set, so a crafting UI that wakes before item init gains no hammer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace IxdeTia {
    [HarmonyPatch]
    internal static class ThorHammerItemRegistrar {
        public static InventoryItem ThorHammer { get; private set; }

        /// <summary>
        /// Identity is by name, case-insensitively, so any item with that name counts.
        /// </summary>
        public static bool IsThorHammer(InventoryItem item) {
            return item != null &&
                   string.Equals(item.name, ThorHammerDefinition.ItemName, StringComparison.OrdinalIgnoreCase);
        }

        [HarmonyPatch(typeof(ItemManager), "InitAllItems")]
        [HarmonyPostfix]
        private static void RegisterThorHammer() {
            ItemManager itemManager = ItemManager.Instance;
            if (itemManager == null || itemManager.allItems == null || itemManager.allItems.Count == 0) {
                return;
            }

            // Reusing an existing item keeps repeated InitAllItems calls from adding duplicates.
            InventoryItem existing = FindItem(ThorHammerDefinition.ItemName);
            if (existing != null) {
                ThorHammer = existing;
                return;
            }

            InventoryItem baseWeapon = FindBaseItem();
            InventoryItem anvil = FindItem(ThorHammerDefinition.StationName);
            InventoryItem.CraftRequirement[] requirements = BuildRequirements();

            // BuildRequirements drops names it cannot find, so a shorter array means at least one
            // ingredient is missing.
            if (baseWeapon == null || anvil == null || requirements.Length != ThorHammerDefinition.RequiredItems.Count) {
                UnityEngine.Debug.LogWarning("[GemWeapons] Could not add Captain Bolt because a base weapon, Anvil, or metal bar requirement was missing.");
                return;
            }

            InventoryItem hammer = ScriptableObject.CreateInstance<InventoryItem>();
            hammer.Copy(baseWeapon, 1);
            hammer.name = ThorHammerDefinition.ItemName;
            hammer.description = ThorHammerDefinition.Description;
            // The new id is one above the largest existing key, so keys 0, 5 and 12 give 13.
            // DefaultIfEmpty would give 0 for an empty dictionary, although the check above
            // already excludes that case.
            hammer.id = itemManager.allItems.Keys.DefaultIfEmpty(-1).Max() + 1;
            hammer.amount = 1;
            hammer.max = 1;
            hammer.stackable = false;
            hammer.type = InventoryItem.ItemType.Weapon;
            hammer.tag = InventoryItem.ItemTag.None;
            hammer.rarity = InventoryItem.ItemRarity.Rare;
            hammer.craftable = true;
            hammer.unlockWithFirstRequirementOnly = false;
            hammer.requirements = requirements;
            hammer.craftAmount = ThorHammerDefinition.CraftAmount;
            hammer.stationRequirement = anvil;

            hammer.attackDamage = ThorHammerDefinition.AttackDamage;
            hammer.resourceDamage = ThorHammerDefinition.ResourceDamage;
            hammer.attackSpeed = ThorHammerDefinition.AttackSpeed;
            // The range is never shorter than the template's: a base range of 2.0 is kept, while
            // 1.0 becomes 1.4.
            hammer.attackRange = Math.Max(baseWeapon.attackRange, ThorHammerDefinition.AttackRange);
            hammer.swingFx = true;
            hammer.mesh = ThorHammerAssets.CreateHammerMesh();
            hammer.material = ThorHammerAssets.CreateHammerMaterial(baseWeapon.material);
            // Falls back to the template's icon when the embedded PNG is missing.
            hammer.sprite = ThorHammerAssets.CreateIconSprite() ?? baseWeapon.sprite;
            hammer.rotationOffset = ThorHammerDefinition.HeldRotationOffset;
            hammer.positionOffset = ThorHammerDefinition.HeldPositionOffset;
            hammer.scale = ThorHammerDefinition.HeldScale;

            // The item is registered in both the id dictionary and the scriptable item array.
            itemManager.allItems.Add(hammer.id, hammer);
            itemManager.allScriptableItems = itemManager.allScriptableItems.Concat(new[] { hammer }).ToArray();

            ThorHammer = hammer;
            UnityEngine.Debug.Log("[GemWeapons] Added craftable item: " + hammer.name + " (id " + hammer.id + ").");
        }

        [HarmonyPatch(typeof(CraftingUI), "Awake")]
        [HarmonyPostfix]
        private static void AddThorHammerToAnvilCrafting(CraftingUI __instance) {
            if (ThorHammer == null || __instance == null || __instance.tabs == null) {
                return;
            }

            foreach (CraftingUI.Tab tab in __instance.tabs) {
                // A tab that already lists the hammer is skipped, but the search continues; the
                // first remaining tab containing an Anvil-crafted weapon receives it.
                if (tab == null || tab.items == null || tab.items.Any(IsThorHammer) || !LooksLikeAnvilWeaponTab(tab)) {
                    continue;
                }

                // Sorted ascending by attackDamage. OrderBy is stable, so items with equal damage
                // keep their relative order.
                tab.items = tab.items.Concat(new[] { ThorHammer }).OrderBy(item => item.attackDamage).ToArray();
                UnityEngine.Debug.Log("[GemWeapons] Added Captain Bolt to anvil crafting.");
                return;
            }
        }

        [HarmonyPatch(typeof(ClientSend), "PlayerDamageMob")]
        [HarmonyPrefix]
        private static void ForceThorHammerDamageAndLightning(ref int damage, ref int hitEffect, Vector3 pos) {
            if (Hotbar.Instance == null || !IsThorHammer(Hotbar.Instance.currentItem)) {
                return;
            }

            // Damage is raised to at least 200 and never lowered.
            damage = Math.Max(damage, ThorHammerDefinition.AttackDamage);
            hitEffect = 2;
            // The random roll happens on every hammer hit, before the effect list is checked.
            if (!ThorHammerLightningPolicy.ShouldTriggerLightning(UnityEngine.Random.Range(0f, 1f)) ||
                PowerupCalculations.Instance == null ||
                PowerupCalculations.Instance.onHitEffects == null ||
                PowerupCalculations.Instance.onHitEffects.Length == 0) {
                return;
            }

            // The cast truncates toward zero: damage 250 gives 500, and 201 gives 402.
            int lightningDamage = (int)(damage * ThorHammerDefinition.LightningDamageMultiplier);
            PowerupCalculations.Instance.SpawnOnHitEffect(ThorHammerDefinition.LightningEffectId, true, pos, lightningDamage);
            ClientSend.SpawnEffect(ThorHammerDefinition.LightningEffectId, pos);
        }

        private static InventoryItem FindBaseItem() {
            foreach (string candidate in ThorHammerDefinition.BaseItemCandidates) {
                InventoryItem item = FindItem(candidate);
                if (item != null) {
                    return item;
                }
            }

            // Requires ItemManager.Instance and allItems to be non-null, which RegisterThorHammer
            // checks first. It can still return null when no weapon exists.
            return ItemManager.Instance.allItems.Values.FirstOrDefault(item =>
                item != null && item.type == InventoryItem.ItemType.Weapon);
        }

        private static InventoryItem.CraftRequirement[] BuildRequirements() {
            List<InventoryItem.CraftRequirement> requirements = new List<InventoryItem.CraftRequirement>();
            foreach (KeyValuePair<string, int> requirement in ThorHammerDefinition.RequiredItems) {
                InventoryItem item = FindItem(requirement.Key);
                if (item == null) {
                    UnityEngine.Debug.LogWarning("[GemWeapons] Missing Captain Bolt requirement item: " + requirement.Key);
                    continue;
                }

                requirements.Add(new InventoryItem.CraftRequirement {
                    item = item,
                    amount = requirement.Value
                });
            }

            return requirements.ToArray();
        }

        /// <summary>
        /// A linear, case-insensitive scan; if names repeat, the first match in dictionary order
        /// wins.
        /// </summary>
        private static InventoryItem FindItem(string name) {
            if (ItemManager.Instance == null || ItemManager.Instance.allItems == null) {
                return null;
            }

            return ItemManager.Instance.allItems.Values.FirstOrDefault(item =>
                item != null && string.Equals(item.name, name, StringComparison.OrdinalIgnoreCase));
        }

        private static bool LooksLikeAnvilWeaponTab(CraftingUI.Tab tab) {
            return tab.items.Any(item =>
                item != null &&
                item.type == InventoryItem.ItemType.Weapon &&
                item.stationRequirement != null &&
                string.Equals(item.stationRequirement.name, ThorHammerDefinition.StationName, StringComparison.OrdinalIgnoreCase));
        }
    }
}
