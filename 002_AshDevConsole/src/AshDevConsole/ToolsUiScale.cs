using System;
using Godot;
using RenriMex.NativeKit;

namespace AshDevConsole;

/// <summary>
/// The console's one UI scale: 1.0 until a value is published, otherwise what the optics provider
/// publishes as "ui.text_scale". Read when panels are built.
/// </summary>
public static class ToolsUiScale
{
    /// <summary>The player's in-game UI scale, 1.0 until the first pull resolves it.</summary>
    public static float Value = 1f;

    /// <summary>
    /// Design dimension grown by the player's scale, capped so a scaled-up client on a small window
    /// still fits (leaves margin on each side).
    /// </summary>
    public static float Grow(float design, float viewportExtent) => Mathf.Min(design * Value, viewportExtent * 0.96f);
}

/// <summary>
/// Pulls the player's in-game UI scale into ToolsUiScale every few seconds, on the game thread, so
/// panel designs can grow with it. The value is clamped to a sane range; NaN or infinity falls back
/// to 1.0.
///
/// Pulling (rather than subscribing to a change event) means a value is there before any panel is
/// built.
/// </summary>
internal static class ToolsUiScaleBroker
{
    /// <summary>
    /// Every 120 engine ticks, paced by ScheduleEvery.
    /// </summary>
    private const int RefreshTicks = 120;
    private const float MinScale = 0.5f;
    private const float MaxScale = 3f;

    internal static void Install(IModHost host)
    {
        host.ScheduleEvery(RefreshTicks, () => Pull(host));
        // Pulling once right away means the value is in place before the first scheduled pull.
        Pull(host);
    }

    private static void Pull(IModHost host)
    {
        try
        {
            var next = 1f;
            // If the query fails, the value resets to 1.0 rather than keeping the previous scale.
            if (host.TryQuery("renrimex.optics", "ui.text_scale", 1, out float v)) next = v;
            if (float.IsNaN(next) || float.IsInfinity(next)) next = 1f;
            // For example, 4.0 becomes 3.0 and 0.2 becomes 0.5.
            next = Math.Clamp(next, MinScale, MaxScale);

            // Changes under 0.001 are ignored, which avoids rewriting the value and logging on
            // every pull.
            if (Math.Abs(next - ToolsUiScale.Value) > 1e-3f)
            {
                ToolsUiScale.Value = next;
                DevConsoleMod.Log($"[ui] scale is now {next:0.00}x — panels size to it when next opened.");
            }
        }
        catch (Exception ex) { DevConsoleMod.Log("[ui] scale read skipped: " + ex.GetType().Name + " — " + ex.Message); }
    }
}
