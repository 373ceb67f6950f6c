/*
 * Derives a pack item's ID by hashing its uppercased canonical key with 32-bit FNV-1a and folding
 * the hash into 1,000,000–1,899,999, so aliases and case variants of a name get the same ID.
 */
using System;

namespace MuckExpansionPack;

public static class MuckPackItemIdPolicy
{
    public const int MinimumPackItemId = 1_000_000;
    public const int MaximumPackItemId = 1_899_999;

    private const uint FnvOffsetBasis = 2_166_136_261;
    private const uint FnvPrime = 16_777_619;

    public static int GetStableId(string itemName)
    {
        if (string.IsNullOrWhiteSpace(itemName))
        {
            throw new ArgumentException("A custom item name is required.", nameof(itemName));
        }

        uint hash = FnvOffsetBasis;
        foreach (char character in MuckPackItemCatalog.GetCanonicalKey(itemName).ToUpperInvariant())
        {
            hash ^= character;
            hash *= FnvPrime;
        }

        // There are 900,000 possible IDs; the hash modulo this count is added to the minimum.
        int idRange = MaximumPackItemId - MinimumPackItemId + 1;
        return MinimumPackItemId + (int)(hash % (uint)idRange);
    }
}
