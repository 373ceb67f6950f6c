/*
 * When an Update call sees F3 pressed, it runs the StartOtherMuckPresetTest action if one is set,
 * logging an info line first, or logs a warning and does nothing else. Log adds a bracketed prefix
 * and drops the message if its callback is null.
 */
using System;

namespace MuckExpansionPack;

public static class MuckPackDebugHotkeys
{
    public const bool EnabledByDefault = false;
    public const string ConfigSection = "Debug";
    public const string ConfigKey = "EnableDebugHotkeys";
    public const UnityEngine.KeyCode StartOtherMuckPresetTestKey = UnityEngine.KeyCode.F3;

    public static Action StartOtherMuckPresetTest;

    public static void Update(Action<string> logInfo, Action<string> logWarning)
    {
        if (UnityEngine.Input.GetKeyDown(StartOtherMuckPresetTestKey))
        {
            if (StartOtherMuckPresetTest == null)
            {
                Log(logWarning, "Other Muck preset test is not configured.");
                return;
            }

            Log(logInfo, "Debug: starting the Other Muck preset test.");
            StartOtherMuckPresetTest();
        }
    }

    private static void Log(Action<string> log, string message)
    {
        if (log != null)
        {
            log("[MuckExpansionPack] " + message);
        }
    }
}
