/*
 * Defines records for three gem tools (a sword, a pickaxe and an axe) and a static table that
 * builds one record per tool. Each record holds stats, mesh name, colors, recipe, attack types and
 * an optional icon resource name. Callers can reach a tool through its named field or loop over
 * every tool through All. MaterialName is derived from the item name, and the harvest tier falls
 * back to an inherited value when a tool sets none.
 */
using System.Collections.Generic;
using UnityEngine;

namespace IxdeTia
{
    // Holds the data needed to register a gem sword, pickaxe, or axe with Muck's item system.
    public sealed class GemToolDefinition
    {
        /// <summary>
        /// Stores each argument as given, with no validation. The recipe dictionary and attack-type
        /// array are kept by reference, so later changes the caller makes to them show through the
        /// properties. When omitted, the optional arguments leave the tool with no icon, make it
        /// craftable, and give it no harvest tier of its own.
        /// </summary>
        public GemToolDefinition(string itemName, string kind, string baseItemName, string description, int resourceDamage, int attackDamage, string meshName, GemToolMeshLongAxis meshLongAxis, Vector3 heldRotationOffset, Color primaryColor, Color secondaryColor, Dictionary<string, int> requiredItems, MobType.Weakness[] attackTypes, string iconResourceName = null, bool craftable = true, int? harvestTier = null)
        {
            ItemName = itemName;
            Kind = kind;
            BaseItemName = baseItemName;
            Description = description;
            ResourceDamage = resourceDamage;
            AttackDamage = attackDamage;
            MeshName = meshName;
            MeshLongAxis = meshLongAxis;
            HeldRotationOffset = heldRotationOffset;
            PrimaryColor = primaryColor;
            SecondaryColor = secondaryColor;
            RequiredItems = requiredItems;
            AttackTypes = attackTypes;
            IconResourceName = iconResourceName;
            Craftable = craftable;
            HarvestTier = harvestTier;
            // Removes only spaces and appends a suffix, so "Pink Pony Axe" becomes
            // "PinkPonyAxeMaterial" and apostrophes survive, giving
            // "Charizard'sArchNemesisMaterial". A null itemName throws here, because Replace is
            // called on it.
            MaterialName = itemName.Replace(" ", string.Empty) + "Material";
        }

        public string ItemName { get; private set; }
        public string Kind { get; private set; }
        public string BaseItemName { get; private set; }
        /// <summary>
        /// The crafting station and craft amount are fixed for every gem tool and cannot be set per
        /// instance.
        /// </summary>
        public string StationName { get { return "Anvil"; } }
        public string Description { get; private set; }
        public int ResourceDamage { get; private set; }
        public int AttackDamage { get; private set; }
        public string MeshName { get; private set; }
        public GemToolMeshLongAxis MeshLongAxis { get; private set; }
        public Vector3 HeldRotationOffset { get; private set; }
        public int CraftAmount { get { return 1; } }
        public Color PrimaryColor { get; private set; }
        public Color SecondaryColor { get; private set; }
        public Dictionary<string, int> RequiredItems { get; private set; }
        public MobType.Weakness[] AttackTypes { get; private set; }
        public string IconResourceName { get; private set; }
        public bool Craftable { get; private set; }
        /// <summary>
        /// Null means the tool has no tier of its own; read it through ResolveHarvestTier rather
        /// than directly.
        /// </summary>
        public int? HarvestTier { get; private set; }

        /// <summary>
        /// Returns the tool's own tier when it is set, otherwise the caller's value. For example,
        /// GreenPickaxe holds 7, so ResolveHarvestTier(4) gives 7, while RedSword holds null, so
        /// the same call gives 4.
        /// </summary>
        public int ResolveHarvestTier(int inheritedTier)
        {
            return HarvestTier ?? inheritedTier;
        }

        public string MaterialName { get; private set; }
    }

    // Central list of all gem tool definitions so the plugin only needs to iterate one source.
    public static class GemToolDefinitions
    {
        /// <summary>
        /// The sword uses the fire weakness as its only attack type and has a resource damage of 1.
        /// It leaves the last optional arguments at their defaults, so it is craftable and inherits
        /// its harvest tier.
        /// </summary>
        public static readonly GemToolDefinition RedSword = new GemToolDefinition(
            "Charizard's Arch Nemesis",
            "Sword",
            "Adamantite Sword",
            "smell that? smells like fire",
            1,
            130,
            "RedGemCrystalSwordMesh",
            GemToolMeshLongAxis.LocalZ,
            Vector3.zero,
            new Color(1f, 0.08f, 0.02f, 1f),
            new Color(0.34f, 0.06f, 0.55f, 1f),
            new Dictionary<string, int>
            {
                { "Red Gem", 1 },
                { "Obamium bar", 5 },
                { "Dragon Bar", 5 },
                { "Fireball", 1 }
            },
            new[] { MobType.Weakness.Fire },
            "IxdeTia.Assets.FireSwordIcon.png");

        /// <summary>
        /// The pickaxe and axe pass an empty attack-type array rather than null, and they set
        /// harvest tier 7 explicitly, so it overrides any inherited tier.
        /// </summary>
        public static readonly GemToolDefinition GreenPickaxe = new GemToolDefinition(
            "Pop's Pick",
            "Pickaxe",
            "Adamantite Pickaxe",
            "if it's pop's sickle, it's possible",
            200,
            120,
            "GreenGemObamiumPickaxeMesh",
            GemToolMeshLongAxis.LocalZ,
            Vector3.zero,
            new Color(0.12f, 1f, 0.28f, 1f),
            new Color(0.34f, 0.06f, 0.55f, 1f),
            new Dictionary<string, int>
            {
                { "Green Gem", 1 },
                { "Ebony Wood", 5 },
                { "Obsidian Bar", 5 }
            },
            new MobType.Weakness[0],
            "IxdeTia.Assets.green_gem_pickaxe.png",
            true,
            7);

        public static readonly GemToolDefinition PinkAxe = new GemToolDefinition(
            "Pink Pony Axe",
            "Axe",
            "Adamantite Axe",
            "its big, scary, and pink",
            250,
            100,
            "PinkGemObamiumAxeMesh",
            GemToolMeshLongAxis.LocalZ,
            Vector3.zero,
            new Color(0.72f, 0.1f, 1f, 1f),
            new Color(0.34f, 0.06f, 0.55f, 1f),
            new Dictionary<string, int>
            {
                { "Pink Gem", 1 },
                { "Ebony Wood", 5 },
                { "Obsidian Bar", 5 }
            },
            new MobType.Weakness[0],
            "IxdeTia.Assets.Pink_gem_axe.png",
            true,
            7);

        /// <summary>
        /// Static field initializers run in textual order, so this array must stay below the three
        /// fields it reads; moved above them, it would capture nulls.
        /// </summary>
        public static readonly GemToolDefinition[] All = new[] { RedSword, GreenPickaxe, PinkAxe };
    }
}
