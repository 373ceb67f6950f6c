/*
 * Holds one dagger roll's outcome, a set of multipliers and flags, and an ability enum whose
 * default (0) is None.
 */
namespace MuckExpansionPack
{
    public struct MuckPackDaggerRoll
    {
        public double Multiplier;
        public double Lifesteal;
        public double Lightning;
        public bool Critical;
        public bool Sniped;
        public bool Falling;
    }

    public enum MuckPackAbility
    {
        None = 0,
        Shield = 1,
        DualWield = 2
    }
}
