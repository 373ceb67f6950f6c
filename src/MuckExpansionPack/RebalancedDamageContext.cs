using System;

namespace MuckExpansionPack
{
    /// <summary>
    /// The attack type of the hit being resolved on this thread, set around
    /// HitBox.UseHitbox (melee) and Arrow.OnCollisionEnter (ranged).
    /// </summary>
    internal static class RebalancedDamageContext
    {
        /// <summary>
        /// ThreadStatic: each thread sees its own value. A thread that never entered a scope reads
        /// the enum's default.
        /// </summary>
        [ThreadStatic]
        private static RebalancedAttackType current;

        public static RebalancedAttackType Current
        {
            get { return current; }
        }

        /// <summary>
        /// Scopes must be disposed in reverse order of entry, for example with nested using blocks.
        /// Dispose restores the value saved at Enter, so disposing out of order leaves a stale
        /// attack type.
        /// </summary>
        public static IDisposable Enter(RebalancedAttackType attackType)
        {
            Scope scope = new Scope(current);
            current = attackType;
            return scope;
        }

        private sealed class Scope : IDisposable
        {
            private readonly RebalancedAttackType previous;

            public Scope(RebalancedAttackType previous)
            {
                this.previous = previous;
            }

            public void Dispose()
            {
                current = previous;
            }
        }
    }

    public static class RebalancedDamageTypePolicy
    {
        /// <summary>
        /// Rebalanced Dumbbell is a melee damage bonus: arrows get none of it.
        /// </summary>
        public static float GetDumbbellMultiplier(RebalancedAttackType attackType, int stacks)
        {
            // Ranged returns exactly 1, which leaves damage unchanged. Every other type, including
            // the default when no scope is active, gets the stacked multiplier.
            return attackType == RebalancedAttackType.Ranged
                ? 1f
                : RebalancedPowerupPolicy.GetDumbbellStrengthMultiplier(stacks);
        }
    }
}
