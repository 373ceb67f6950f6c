/*
 * Decides which special effects each gem tool gets and supplies their fixed damage and particle
 * values. Every decision compares the given item name, ignoring case, with an item name from
 * GemToolDefinitions, so renaming a definition changes what matches here. Two immutable data
 * classes carry the hit-particle and held-glow settings. For any item that is not a gem tool, the
 * profile methods return a zeroed, clear-colored profile instead of null, so callers need no null
 * check.
 */
using System;
using UnityEngine;

namespace IxdeTia
{
    // Particle visual parameters for gem tool hit effects.
    public sealed class GemToolHitParticleProfile
    {

        /// <summary>
        /// Values are stored exactly as passed, with no range checks; a Count of 0 is how the
        /// fallback profile shows that no particles are wanted.
        /// </summary>
        public GemToolHitParticleProfile(Color color, int count, float speed, float size, float radius, float lifetime)
        {
            Color = color;
            Count = count;
            Speed = speed;
            Size = size;
            Radius = radius;
            Lifetime = lifetime;
        }

        public Color Color { get; private set; }
        public int Count { get; private set; }
        public float Speed { get; private set; }
        public float Size { get; private set; }
        public float Radius { get; private set; }
        public float Lifetime { get; private set; }
    }

    // Particle visual parameters for gem effects that attach to the held camera item.
    public sealed class GemToolHeldGlowProfile
    {
        
        /// <summary>
        /// Like the hit profile, this only stores its arguments; Offset is kept as given and
        /// nothing here positions it.
        /// </summary>
        public GemToolHeldGlowProfile(Color color, Vector3 offset, float lightIntensity, float lightRange, float particleSize, float emissionRate, float radius, float speed, float lifetime)
        {
            Color = color;
            Offset = offset;
            LightIntensity = lightIntensity;
            LightRange = lightRange;
            ParticleSize = particleSize;
            EmissionRate = emissionRate;
            Radius = radius;
            Speed = speed;
            Lifetime = lifetime;
        }

        public Color Color { get; private set; }
        public Vector3 Offset { get; private set; }
        public float LightIntensity { get; private set; }
        public float LightRange { get; private set; }
        public float ParticleSize { get; private set; }
        public float EmissionRate { get; private set; }
        public float Radius { get; private set; }
        public float Speed { get; private set; }
        public float Lifetime { get; private set; }
    }

    // Centralizes gem-tool special behavior decisions in one unit-testable policy layer.
    public static class GemToolEffectPolicy
    {
        /// <summary>
        /// GetFireDamageBonus returns this value for red sword hits.
        /// </summary>
        public const int RedSwordFireDamageBonus = 40;
        public const float RedSwordFireballChance = 0.25f;
        public const int RedSwordFireballDamage = 75;
        public const float RedSwordFireballMinimumSpeed = 42.5f;
        public const float RedSwordFireballSpeedMultiplier = 0.5f;
        /// <summary>
        /// Equals the "Fireball" key in RedSword's recipe dictionary; the two strings are separate
        /// literals, so changing one does not change the other.
        /// </summary>
        public const string RedSwordFireballItemName = "Fireball";

        // Fires mob hit particles for red-sword hits.
        public static bool ShouldSpawnFireOnMobHit(string itemName)
        {
            // string.Equals returns false for a null item name, because the expected names are
            // non-null literals.
            return Is(itemName, GemToolDefinitions.RedSword.ItemName);
        }
        
        // Environment-hit sparks for the green pickaxe.
        public static bool ShouldSpawnGreenSparksOnObjectHit(string itemName)
        {
            return Is(itemName, GemToolDefinitions.GreenPickaxe.ItemName);
        }

        // Swing sparks for the pink axe.
        public static bool ShouldSpawnPinkSparksOnSwing(string itemName)
        {
            return Is(itemName, GemToolDefinitions.PinkAxe.ItemName);
        }

        // Fireball for red sword specifically.
        public static bool ShouldRollFireballOnAttack(string itemName)
        {
            // Uses the same test as ShouldSpawnFireOnMobHit, so these two predicates always agree
            // for a given name.
            return Is(itemName, GemToolDefinitions.RedSword.ItemName);
        }

        // Selects the visual effect type for a held gem item.
        public static GemToolEffectKind GetHeldEffectKind(string itemName)
        {
            // The three names are distinct, so the order of the checks does not change the result;
            // "pink pony axe" in any casing returns PinkSparks.
            if (Is(itemName, GemToolDefinitions.RedSword.ItemName))
            {
                return GemToolEffectKind.Fire;
            }
            if (Is(itemName, GemToolDefinitions.GreenPickaxe.ItemName))
            {
                return GemToolEffectKind.GreenSparks;
            }
            if (Is(itemName, GemToolDefinitions.PinkAxe.ItemName))
            {
                return GemToolEffectKind.PinkSparks;
            }
            return GemToolEffectKind.None;
        }
        // Extra fire damage for red sword hits.
        public static int GetFireDamageBonus(string itemName)
        {
            // Reuses the fire-particle test, so the damage bonus and the fire particles always go
            // to the same item: 40 for the red sword and 0 for every other item.
            if (!ShouldSpawnFireOnMobHit(itemName))
            {
                return 0;
            }
            return RedSwordFireDamageBonus;
        }

        // Returns spark particle settings for hit effects of each gem tool.
        public static GemToolHitParticleProfile GetHitParticleProfile(string itemName)
        {
            // Builds a new profile on each call. The sword gets more particles than the other two
            // tools (42 against 34), and they are faster and longer-lived; the pickaxe and axe
            // share the same numbers and differ only in color.
            if (Is(itemName, GemToolDefinitions.RedSword.ItemName))
            {
                return new GemToolHitParticleProfile(GemToolDefinitions.RedSword.PrimaryColor, 42, 4.6f, 0.095f, 0.16f, 0.42f);
            }
            if (Is(itemName, GemToolDefinitions.GreenPickaxe.ItemName))
            {
                return new GemToolHitParticleProfile(GemToolDefinitions.GreenPickaxe.PrimaryColor, 34, 3.8f, 0.085f, 0.15f, 0.38f);
            }
            if (Is(itemName, GemToolDefinitions.PinkAxe.ItemName))
            {
                return new GemToolHitParticleProfile(GemToolDefinitions.PinkAxe.PrimaryColor, 34, 3.8f, 0.085f, 0.15f, 0.38f);
            }
            // This fallback has a count of zero and a clear color, so spawning from it produces
            // nothing visible.
            return new GemToolHitParticleProfile(Color.clear, 0, 0f, 0f, 0f, 0f);
        }
        
        // Returns held item continuous-glow settings.
        public static GemToolHeldGlowProfile GetHeldGlowProfile(string itemName)
        {
            if (Is(itemName, GemToolDefinitions.RedSword.ItemName))
            {
                // The sword's glow sits higher than the other two tools' glows (0.8 against 0.32
                // on Y) and is slightly brighter, wider and denser; the pickaxe and axe differ
                // only in color.
                return new GemToolHeldGlowProfile(GemToolDefinitions.RedSword.PrimaryColor, new Vector3(0f, 0.8f, 0f), 0.48f, 1.05f, 0.032f, 7f, 0.1f, 0.08f, 0.45f);
            }
            if (Is(itemName, GemToolDefinitions.GreenPickaxe.ItemName))
            {
                return new GemToolHeldGlowProfile(GemToolDefinitions.GreenPickaxe.PrimaryColor, new Vector3(0f, 0.32f, 0f), 0.42f, 0.9f, 0.024f, 5f, 0.08f, 0.06f, 0.4f);
            }
            if (Is(itemName, GemToolDefinitions.PinkAxe.ItemName))
            {
                return new GemToolHeldGlowProfile(GemToolDefinitions.PinkAxe.PrimaryColor, new Vector3(0f, 0.32f, 0f), 0.42f, 0.9f, 0.024f, 5f, 0.08f, 0.06f, 0.4f);
            }
            // Every value in this fallback is zero, which gives no light and no particles.
            return new GemToolHeldGlowProfile(Color.clear, Vector3.zero, 0f, 0f, 0f, 0f, 0f, 0f, 0f);
        }

        private static bool Is(string itemName, string expected)
        {
            // Ordinal comparison ignoring case compares characters without culture rules, so a
            // casing difference alone never stops a match, but extra spaces or punctuation do.
            return string.Equals(itemName, expected, StringComparison.OrdinalIgnoreCase);
        }
    }
}
