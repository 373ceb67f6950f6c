/*
 * Maps item names and prefixed keys for the expansion pack's items to one canonical lowercase key,
 * and maps retired names onto current items. It also answers display-name and membership
 * questions. GetPackItemNames assembles the pack's names from several definition tables plus fixed
 * entries. GetCanonicalKey turns any name or key into key form through Slugify. GetDisplayName and
 * IsPackItem compare an input's key against the key of every listed name. The second alias table
 * is derived from the first, so an alias added to the first also applies to prefixed keys.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using IxdeTia;
using ObamiumToolsMod;

namespace MuckExpansionPack;

/// <summary>Canonical names for the pack items and save compatibility aliases.</summary>
public static class MuckPackItemCatalog
{
    /// <summary>
    /// Every canonical key starts with this prefix; GetCanonicalKey also uses it to tell an
    /// already-formed key from a plain name.
    /// </summary>
    private const string KeyPrefix = "daltetra:item/";

    /// <summary>
    /// Case-insensitive map from retired item names to current names; several retired names can
    /// share one target, and targets are plain names, not keys.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> LegacyAliases = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
    {
        ["Rubber"] = "Obsidian Ore",
        ["Mommy's Heart"] = "Bob's Heart",
        ["The Euthanizer"] = "Captain Bolt",
        ["Needlenick's Warhammer"] = "Captain Bolt",
        ["Thor's Hammer"] = "Captain Bolt",
        ["Green Gem Obamium Pickaxe"] = "Green Gem Pickaxe",
        ["Pink Gem Obamium Axe"] = "Pink Gem Axe",
        ["Pop's Pick"] = "Green Gem Pickaxe",
        ["Pink Pony Axe"] = "Pink Gem Axe"
    };

    /// <summary>
    /// Same aliases in key form, for inputs that already carry the prefix; for example "Pop's Pick"
    /// becomes daltetra:item/pops-pick, which maps to daltetra:item/green-gem-pickaxe.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> LegacyCanonicalAliases = LegacyAliases.ToDictionary(
        pair => KeyPrefix + Slugify(pair.Key),
        pair => KeyPrefix + Slugify(pair.Value),
        StringComparer.OrdinalIgnoreCase);

    public static IReadOnlyList<string> GetPackItemNames()
    {
        // A fresh list is built on every call; the final Distinct drops case-insensitive repeats
        // but keeps each first occurrence, so the order follows the insertion order below.
        List<string> names =
        [
            "Captain Bolt"
        ];
        names.AddRange(GemToolDefinitions.All.Select(definition => definition.ItemName));
        names.AddRange(ObamiumToolDefinitions.All.Select(definition => definition.ItemName));
        names.AddRange(MoreMod.MoreDefinitions.Bars.Select(definition => definition.ItemName));
        names.AddRange(MoreMod.MoreDefinitions.Ores.Select(definition => definition.ItemName));
        names.AddRange(MoreMod.MoreDefinitions.Materials.Select(definition => definition.ItemName));
        names.AddRange(MoreMod.MoreSpecialItemDefinitions.All.Select(definition => definition.ItemName));
        names.AddRange(MoreMod.MoreStationDefinitions.All.Select(definition => definition.ItemName));
        names.AddRange(MoreMod.MoreEquipmentDefinitions.All.Select(definition => definition.ItemName));
        names.AddRange(MoreMod.MoreArmorDefinitions.All.Select(definition => definition.ItemName));
        names.Add("Obsidian Ore");
        names.Add("Black Lung");
        names.Add("Portal Key");
        names.Add("Scuba Gear");
        names.Add("Muckshroom");
        names.Add("Dark Torch");
        names.AddRange(MuckPackShieldDefinitions.All.Select(definition => definition.ItemName));
        // The two ability names are listed too, so their keys count as pack items.
        names.Add(MuckPackAbilityPolicy.GetAbilityName(MuckPackAbility.Shield));
        names.Add(MuckPackAbilityPolicy.GetAbilityName(MuckPackAbility.DualWield));
        return names.Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
    }

    public static string GetCanonicalKey(string itemNameOrKey)
    {
        if (string.IsNullOrWhiteSpace(itemNameOrKey))
        {
            return string.Empty;
        }

        string value = itemNameOrKey.Trim();
        // An input already in key form has only its suffix re-slugged, so "daltetra:item/Captain
        // Bolt" and "daltetra:item/captain-bolt" give the same key; retired key suffixes are then
        // redirected.
        if (value.StartsWith(KeyPrefix, StringComparison.OrdinalIgnoreCase))
        {
            string key = KeyPrefix + Slugify(value.Substring(KeyPrefix.Length));
            return LegacyCanonicalAliases.TryGetValue(key, out string canonicalAlias)
                ? canonicalAlias
                : key;
        }

        // Plain names are redirected before slugging, so "Thor's Hammer" becomes "Captain Bolt"
        // and then daltetra:item/captain-bolt.
        if (LegacyAliases.TryGetValue(value, out string canonical))
        {
            value = canonical;
        }

        return KeyPrefix + Slugify(value);
    }

    public static string GetDisplayName(string itemNameOrKey)
    {
        if (string.IsNullOrWhiteSpace(itemNameOrKey))
        {
            return string.Empty;
        }

        string value = itemNameOrKey.Trim();
        // A retired name returns its current name directly; the two gem tools take their display
        // text from the definition tables instead of the alias target.
        if (LegacyAliases.TryGetValue(value, out string canonicalName))
        {
            return canonicalName switch
            {
                "Green Gem Pickaxe" => GemToolDefinitions.GreenPickaxe.ItemName,
                "Pink Gem Axe" => GemToolDefinitions.PinkAxe.ItemName,
                _ => canonicalName
            };
        }

        // Otherwise the first listed name whose key matches is returned, so a key or a differently
        // cased name yields the listed spelling; with no match, the trimmed input comes back
        // unchanged.
        string key = GetCanonicalKey(value);
        return GetPackItemNames().FirstOrDefault(name => string.Equals(GetCanonicalKey(name), key, StringComparison.OrdinalIgnoreCase)) ?? value;
    }

    public static bool IsPackItem(string itemNameOrKey)
    {
        string key = GetCanonicalKey(itemNameOrKey);
        // Membership is decided by key, so retired names, prefixed keys and case variants of pack
        // names all count.
        return GetPackItemNames().Any(name => string.Equals(GetCanonicalKey(name), key, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Lowercases the value and keeps letters and digits. Straight and curly apostrophes are
    /// dropped without a break, and any other run of characters becomes one hyphen between words.
    /// Example: "Mommy's Heart" gives mommys-heart.
    /// </summary>
    private static string Slugify(string value)
    {
        StringBuilder builder = new(value.Length);
        bool pendingSeparator = false;
        foreach (char character in value.Trim().ToLowerInvariant())
        {
            if (char.IsLetterOrDigit(character))
            {
                if (pendingSeparator && builder.Length > 0)
                {
                    builder.Append('-');
                }

                builder.Append(character);
                pendingSeparator = false;
            }
            else if (character != '\'' && character != '’')
            {
                // A break is noted only once something has been written, and a hyphen is written
                // only before the next kept character, so no leading or trailing hyphen appears.
                pendingSeparator = builder.Length > 0;
            }
        }

        return builder.ToString();
    }
}
