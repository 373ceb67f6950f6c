/*
 * Checks dagger strikes and computes their outcome. MuckPackDaggerStrikeGate is stateful and needs
 * Begin to accept a strike before Consume can match it once; Cancel drops the pending strike.
 * MuckPackDaggerCombatPolicy is stateless: Roll turns powerup stack counts and random rolls into a
 * damage multiplier and proc flags, and Damage applies that multiplier to base damage. The
 * remaining helpers check vitals, aim and legacy hits, and Curve gives every powerup effect a
 * capped, saturating growth.
 */
using System;

namespace MuckExpansionPack
{
    public sealed class MuckPackDaggerStrikeGate
    {
        private long lastSequence;
        private long pendingSequence;
        private long revision;
        private int lastHand;
        private bool hasHand;
        private double readyAt;
        private double expiresAt;

        public bool Begin(long sequence, long equipment, int hand, double now, double interval)
        {
            // Sequences must rise strictly, hand is 0 or 1, and the interval is 0.08 to 10. A
            // strike may arrive up to 0.03 early against readyAt.
            if (sequence <= lastSequence || equipment <= 0 || hand < 0 || hand > 1 ||
                !MuckPackDaggerCombatPolicy.Finite(now) || !MuckPackDaggerCombatPolicy.Finite(interval) ||
                interval < .08d || interval > 10 || now + .03d < readyAt)
                return false;
            // For the same equipment revision, the hand must alternate with each sequence step. If
            // lastHand is 0, a gap of 1 expects hand 1 and a gap of 2 expects hand 0. A new
            // equipment value, or a Cancel, skips this check.
            if (hasHand && equipment == revision && hand != (lastHand ^ ((int)(sequence - lastSequence) & 1)))
                return false;
            lastSequence = pendingSequence = sequence;
            revision = equipment;
            lastHand = hand;
            hasHand = true;
            // Cooldowns stack from the later of now or readyAt. With readyAt 5, now 4.98 and
            // interval 0.5, the next strike is ready at 5.5.
            readyAt = Math.Max(now, readyAt) + interval;
            // The pending strike can be consumed for at least 2 time units, or for twice the
            // interval if that is longer.
            expiresAt = now + Math.Max(2, interval * 2);
            return true;
        }

        public bool Consume(long sequence, long equipment, int hand, double now)
        {
            // A strike is matched only if sequence, equipment and hand all equal the values stored
            // by the last successful Begin.
            if (sequence <= 0 || sequence != pendingSequence || equipment != revision || hand != lastHand ||
                !MuckPackDaggerCombatPolicy.Finite(now) || now > expiresAt)
                return false;
            // Clearing the pending sequence makes a second Consume of the same strike fail.
            pendingSequence = 0;
            return true;
        }

        public void Cancel()
        {
            pendingSequence = 0;
            // lastSequence is kept, so later sequences must still be higher than any accepted one.
            hasHand = false;
        }
    }

    public sealed class MuckPackDaggerPowerups
    {
        public int Strength;
        public int Berserk;
        public int Crit;
        public int Sniper;
        public int Lightning;
        public int Lifesteal;
        public int Wings;
        public int Enforcer;
    }

    public static class MuckPackDaggerCombatPolicy
    {
        public static double ResolveAttackSpeed(bool hostPlayer, double hostLocalSpeed, double replicatedSpeed)
        {
            return hostPlayer && Finite(hostLocalSpeed) && hostLocalSpeed >= 1
                ? hostLocalSpeed
                : replicatedSpeed;
        }

        public static double NormalizeHealth(double hp, int maximum)
        {
            return Clamp(hp, 0d, Math.Max(0, maximum));
        }

        public static bool ValidVitals(double hp, int maximum, double shield, int redPills, int dracula, int bluePills)
        {
            // The products are computed in long, so large pill counts cannot overflow int. Maximum
            // health must fall between 100 + 10 per red pill and that bound plus 40 per dracula
            // stack. The shield may not exceed 10 per blue pill.
            return Finite(hp) && Finite(shield) &&
                   maximum >= 100L + 10L * redPills &&
                   maximum <= 100L + 10L * redPills + 40L * dracula &&
                   hp >= 0 && hp <= maximum &&
                   shield >= 0 && shield <= 10L * bluePills;
        }

        public static bool AllowLegacyHit(bool applyingAuthoritative, bool paired, int weaponType)
        {
            // The hit is rejected only when it is not authoritative, is paired, and has weapon
            // type 0.
            return applyingAuthoritative || !paired || weaponType != 0;
        }

        public static MuckPackDaggerRoll Roll(MuckPackDaggerPowerups p, bool rebalanced, double healthFraction,
            double speed, bool falling, double damageRoll, double critRoll, double sniperRoll, double lightningRoll)
        {
            // With zero Crit stacks the chance is 0.1. With one stack on the rebalanced curve it
            // is about 0.1 + 0.037.
            double chance = rebalanced ? .1 + Curve(p.Crit, .07, .55) : .1 + Curve(p.Crit, .08, .9);
            bool crit = critRoll < chance;
            double sniper = sniperRoll < Curve(p.Sniper, .14, .15) ? Curve(p.Sniper, .25, 50) : 1;
            double falling_ = falling && p.Wings > 0
                ? 1 + Curve(p.Wings, rebalanced ? .22 : .45, rebalanced ? 1.15 : 2.5)
                : 1;
            // The base factor runs from 0.4 to 1.2 across damageRoll. Berserk adds more as health
            // drops, and Enforcer grows linearly with non-negative speed.
            double multiplier = (.4 + .8 * Clamp(damageRoll, 0, 1)) *
                (1 + Math.Max(0, p.Strength) * .1 +
                    Math.Max(0, p.Berserk) * (1 - Clamp(healthFraction, 0, 1))) *
                (crit ? 2 : 1) * sniper * falling_ *
                (1 + Curve(p.Enforcer, .4, 2) * Math.Max(0, speed) / 20);

            return new MuckPackDaggerRoll
            {
                Multiplier = multiplier,
                Critical = crit,
                Sniped = sniper > 1,
                Falling = falling_ > 1,
                Lifesteal = Curve(p.Lifesteal, .1, .5),
                Lightning = p.Lightning > 0 && lightningRoll < Curve(p.Lightning, .12, .4)
                    ? 2 + Curve(p.Lightning, .12, 1)
                    : -1
            };
        }

        public static int Damage(int baseDamage, double multiplier, int targetIndex, int weaknessMatches)
        {
            // The result is floored before the weakness doubling. With base 10, multiplier 1.5 and
            // target index 1, floor(7.5) gives 7. One weakness match then gives 14. The result is
            // capped at int.MaxValue, and a non-finite value gives 0.
            double result = Math.Floor(Math.Max(0, baseDamage) * Math.Max(0, multiplier) *
                                       Math.Pow(.5, Math.Max(0, targetIndex)));
            result *= Math.Pow(2, Math.Max(0, weaknessMatches));
            return Finite(result) ? (int)Math.Min(int.MaxValue, result) : 0;
        }

        public static bool ValidAim(double originDistance, double directionLength)
        {
            return Finite(originDistance) && originDistance >= 0 && originDistance <= 6 &&
                   Finite(directionLength) && directionLength >= .9 && directionLength <= 1.1;
        }

        public static double Curve(int stacks, double rate, double cap)
        {
            // Rises from 0 at zero stacks toward cap. Negative stacks count as zero, and 2.71828
            // serves as the exponential base.
            return (1 - Math.Pow(2.71828, -Math.Max(0, stacks) * rate)) * cap;
        }

        public static bool Finite(double value)
        {
            return !double.IsNaN(value) && !double.IsInfinity(value);
        }

        private static double Clamp(double v, double min, double max)
        {
            // If min exceeds max, min is returned.
            return Math.Max(min, Math.Min(max, v));
        }
    }
}
