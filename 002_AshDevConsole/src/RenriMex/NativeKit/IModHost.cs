using System;

namespace RenriMex.NativeKit
{
    /// <summary>
    /// What a native mod receives from the SDK's load path.
    /// </summary>
    public interface IModHost
    {
        /// <summary>
        /// The settings screen joins this id with the setting key as "modId/key" to tell settings
        /// apart across mods.
        /// </summary>
        string ModId { get; }       // manifest id
        string Route { get; }       // "native" for cs/ mods

        // ---- declarative surface: everything below renders/hooks generically, no mod UI code ----
        ISetting AddToggle(string key, string label, bool defaultValue, string tooltip = null, Action onChanged = null);
        /// <summary>
        /// The screen reads min and max as doubles. When integral is set, slider values are rounded
        /// to whole numbers and step by 1. Otherwise they step by 0.1.
        /// </summary>
        ISetting AddSlider(string key, string label, double min, double max, double defaultValue, bool integral = false, string tooltip = null, Action onChanged = null);
        /// <summary>
        /// defaultIndex indexes into options. The screen stages the chosen index as an int and uses
        /// 0 when the current value is not an int.
        /// </summary>
        ISetting AddChoice(string key, string label, string[] options, int defaultIndex, string tooltip = null, Action onChanged = null);
        /// <summary>Runs on the engine tick (game thread), only while the game is loaded.</summary>
        void OnGameTick(Action handler);
        /// <summary>Runs every N engine ticks (game thread); cheap pacing for polling work.</summary>
        void ScheduleEvery(int intervalTicks, Action work);
        void AddDevCommand(string category, string label, Action action);
        void AddPlayerCommand(string category, string label, Action action);
        // ---- inter-mod capabilities: published values other mods may read without depending on me ----
        /// <summary>Publish a typed value under (owner, name, version).
        /// <paramref name="validate"/> (optional) gates every provided value — a rejected value falls back
        /// to <paramref name="fallback"/> instead of propagating to consumers.</summary>
        void PublishCapability<T>(string owner, string name, int version,
                                  Func<T> provide, T fallback,
                                  Func<T, bool> validate = null,
                                  string unit = null, Func<T, double> scalar = null,
                                  double scalarMin = double.NaN, double scalarMax = double.NaN,
                                  int refreshEveryTicks = 0);
        /// <summary>Read a published capability; false when it is not available.</summary>
        bool TryQuery<T>(string owner, string name, int version, out T value);
    }

}
