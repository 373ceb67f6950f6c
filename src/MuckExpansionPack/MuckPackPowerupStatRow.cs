/*
 * Immutable label plus before and after text for one powerup stat line, with null inputs stored as
 * empty strings.
 */
using UnityEngine;
using UnityEngine.UI;

namespace MuckExpansionPack;

public sealed class MuckPackPowerupStatRow
{
    public MuckPackPowerupStatRow(string label, string beforeText, string afterText)
    {
        Label = label ?? string.Empty;
        BeforeText = beforeText ?? string.Empty;
        AfterText = afterText ?? string.Empty;
    }

    public string Label { get; }
    public string BeforeText { get; }
    public string AfterText { get; }
}
