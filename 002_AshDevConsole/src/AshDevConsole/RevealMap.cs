using System;
using Ascent.Maps;
using Ascent.Worlds;
using RenriMex.NativeKit;

namespace AshDevConsole;

/// <summary>
/// “Disable fog of war”: a testing switch. While it is on, the active map's fog of war is turned
/// off on every game tick; when it is switched off again, the fog is restored if this switch was
/// the one that turned it off.
/// </summary>
internal static class RevealMap
{
    public static void Install(IModHost host)
    {
        // Passing Apply as onChanged makes the switch act at once instead of waiting for the next
        // tick.
        _setting = host.AddToggle("reveal_map", "Disable fog of war", false,
            "Reveal the whole map and keep it revealed across travel and loads. Everything counts as " +
            "seen, so it is for testing, not fair play.", Apply);
        // Running every tick re-applies the setting after travel or a load changes the active map.
        host.OnGameTick(Apply);
        DevConsoleMod.Log("fog of war toggle installed (ESC ▸ Mod Settings).");
    }

    private static ISetting _setting;
    private static bool _weDisabledIt;

    private static void Apply()
    {
        try
        {
            var fog = World.Active?.ActiveMap?.FogOfWar;
            if (fog == null) return;
            if (_setting != null && _setting.Bool)
            {
                // The flag is set only when this code turned the fog off. Fog that was already off
                // stays off when the switch is cleared.
                if (fog.IsEnabled) { fog.IsEnabled = false; _weDisabledIt = true; }
            }
            else if (_weDisabledIt)
            {
                // This restores the fog on whatever map is active now, which may not be the map
                // where it was disabled.
                fog.IsEnabled = true; _weDisabledIt = false;
            }
        }
        catch (Exception ex) { DevConsoleMod.Log("fog of war toggle failed: " + ex.Message); }
    }
}
