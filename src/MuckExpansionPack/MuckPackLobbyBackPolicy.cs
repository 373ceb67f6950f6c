/*
 * Lists three outcomes for handling a lobby Back action.
 */
namespace MuckExpansionPack
{
    public enum MuckPackLobbyBackDecision { AllowFullClose, ConsumeTransition, SuppressRepeatedAction }
}
