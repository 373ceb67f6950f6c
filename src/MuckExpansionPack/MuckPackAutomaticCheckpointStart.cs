/*
 * Lists the three outcomes of an automatic checkpoint restart check.
 */
namespace MuckExpansionPack
{
    public enum MuckPackAutomaticRestartDecision { Wait, Start, ShowLobby }
}
