/*
 * Picks a stable accent colour for each player from an eight-entry palette. The world seed is
 * scrambled once into a base offset, and the player ID shifts that offset, so one world always
 * gives the same player the same colour.
 */
using UnityEngine;

namespace MuckExpansionPack
{
    public static class MuckPackTorchAccentPolicy
    {
        private static readonly Color[] Palette =
        {
            new Color(0.18f, 0.72f, 1.00f, 1f),
            new Color(1.00f, 0.18f, 0.42f, 1f),
            new Color(0.42f, 1.00f, 0.24f, 1f),
            new Color(0.82f, 0.28f, 1.00f, 1f),
            new Color(1.00f, 0.72f, 0.12f, 1f),
            new Color(0.12f, 1.00f, 0.84f, 1f),
            new Color(1.00f, 0.38f, 0.12f, 1f),
            new Color(0.46f, 0.42f, 1.00f, 1f),
        };

        public static int PaletteSize => Palette.Length;

        /// <summary>
        /// The seed multiplication may overflow int, which PositiveModulo tolerates. Consecutive
        /// player IDs get neighbouring palette entries, and IDs that differ by 8 share a colour.
        /// </summary>
        public static int GetPaletteIndex(int worldSeed, int playerId) =>
            PositiveModulo(PositiveModulo(worldSeed * 1103515245 + 12345, Palette.Length) + playerId,
                Palette.Length);

        public static Color GetAccentColor(int worldSeed, int playerId) =>
            Palette[GetPaletteIndex(worldSeed, playerId)];

        private static int PositiveModulo(int value, int divisor)
        {
            // In C#, % keeps the sign of the dividend, so a negative remainder is shifted up. For
            // example, -3 with divisor 8 gives 5.
            int result = value % divisor;
            return result < 0 ? result + divisor : result;
        }
    }
}
