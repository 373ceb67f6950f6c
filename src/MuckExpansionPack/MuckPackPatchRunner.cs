using System;

namespace MuckExpansionPack;

/// <summary>
/// Applies one module patch without allowing it to stop the other
/// pack modules from loading.
/// </summary>
public static class MuckPackPatchRunner
{
    /// <summary>
    /// A null action throws. An exception from the patch itself is logged with its type and message
    /// and reported as false, so the caller can go on with other modules. Either log delegate may
    /// be null.
    /// </summary>
    public static bool TryRunPatchStep(string moduleName, Action patchAction, Action<string> logInfo, Action<string> logWarning)
    {
        if (patchAction == null)
            throw new ArgumentNullException(nameof(patchAction));

        try
        {
            patchAction();
            logInfo?.Invoke("Patched module class: " + moduleName);
            return true;
        }
        catch (Exception exception)
        {
            logWarning?.Invoke("Failed to patch module class " + moduleName + ": " + exception.GetType().Name + " - " + exception.Message);
            return false;
        }
    }
}
