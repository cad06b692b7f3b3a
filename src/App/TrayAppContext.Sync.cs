using App.Text;

namespace App;

public sealed partial class TrayAppContext
{
    private bool pilotConfigSynced;

    /// <summary>
    /// Points the simulator's start entry at this copy of the program when it names another, older
    /// one: once before the simulator is first seen, and again when it has closed.
    /// </summary>
    private void SyncPilotConfig(bool quiet, bool closing)
    {
        if (pilotConfigSynced && !closing)
            return;
        pilotConfigSynced = true;
        try
        {
            if (PilotConfig.ApplyPilotPath() is { } changed)
            {
                Log?.Invoke(changed);
                if (!quiet)
                    ShowBalloon(changed);
            }
        }
        catch (Exception ex)
        {
            Log?.Invoke(StringTable.GetText525() + ex.Message + StringTable.GetText54());
        }
    }
}
