/*
 * Connects a natively loaded mod's IModHost calls to the process-wide Shared registry and to
 * Godot's per-frame signal. Settings, commands and capabilities are handed to Shared under this
 * host's ModId. Each setting keeps its live value in a private Setting object, which the settings
 * screen reads and writes through the delegates registered with its row. Tick handlers collect in
 * one list that Frame runs once ProcessFrame is hooked, and ScheduleEvery adds handlers that
 * filter on the shared frame counter.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Godot;

namespace RenriMex.NativeKit
{
    /// <summary>
    /// The IModHost of a mod that the game's own mod loader started: settings, ticks and commands go straight into
    /// <see cref="Shared"/>, and ticks come from the SceneTree's frames.
    /// </summary>
    public sealed class NativeHost : IModHost
    {
        private readonly Action<string> _log;
        private readonly List<Action> _ticks = new List<Action>();
        private SceneTree _tree;
        private ulong _frame;

        public NativeHost(string modId, string route, Action<string> log, string displayName)
        {
            ModId = modId;
            Route = route;
            _log = log;
            // Stored process-wide by modId; a later host with the same id replaces the name.
            Shared.RegisterModName(modId, displayName);
        }

        public string ModId { get; }
        public string Route { get; }

        public ISetting AddToggle(string key, string label, bool defaultValue, string tooltip = null, Action onChanged = null)
        {
            return AddSetting(key, label, tooltip, "toggle", 0, 1, false, null, defaultValue, onChanged);
        }

        public ISetting AddSlider(string key, string label, double min, double max, double defaultValue, bool integral = false, string tooltip = null, Action onChanged = null)
        {
            return AddSetting(key, label, tooltip, "slider", min, max, integral, null, defaultValue, onChanged);
        }

        public ISetting AddChoice(string key, string label, string[] options, int defaultIndex, string tooltip = null, Action onChanged = null)
        {
            // A choice stores the picked index, so three options give an integral range of 0 to 2.
            return AddSetting(key, label, tooltip, "choice", 0, options.Length - 1, true, options, defaultIndex, onChanged);
        }

        private ISetting AddSetting(string key, string label, string tooltip, string kind, double min, double max, bool integral,
            string[] options, object defaultValue, Action onChanged)
        {
            // The row's get and set delegates close over this object, so a write from the screen
            // lands in the ISetting the mod holds before onChanged runs.
            var setting = new Setting { Value = defaultValue };
            Shared.RegisterSettingRow(ModId, key, label, tooltip, kind, min, max, integral, options, defaultValue,
                () => setting.Value,
                v => { setting.Value = v; onChanged?.Invoke(); });
            return setting;
        }

        /// <summary>
        /// Frame is hooked at most once per host, on the first call that finds the main loop to be
        /// a SceneTree; handlers added earlier wait for that call.
        /// </summary>
        public void OnGameTick(Action handler)
        {
            if (handler == null) return;
            lock (_ticks) _ticks.Add(handler);
            // Connected once the tree exists, as the launcher's pump does.
            if (_tree == null && (_tree = Godot.Engine.GetMainLoop() as SceneTree) != null)
                _tree.ProcessFrame += Frame;
        }

        public void ScheduleEvery(int intervalTicks, Action work)
        {
            if (work == null) return;
            // An interval below 1 becomes 1; with 3, work runs when the host-wide _frame reaches
            // 3, 6, 9, counted from the first hooked frame rather than from this call.
            var every = (ulong)Math.Max(1, intervalTicks);
            OnGameTick(() => { if (_frame % every == 0) work(); });
        }

        /// <summary>Runs every tick handler; one that throws is logged and the rest still run.</summary>
        private void Frame()
        {
            _frame++;
            Action[] handlers;
            // The copy lets a handler call OnGameTick during the loop; the new handler first runs
            // on the next frame.
            lock (_ticks) handlers = _ticks.ToArray();
            foreach (var handler in handlers)
            {
                try { handler(); }
                catch (Exception ex) { _log(ModId + " tick handler failed: " + ex.Message); }
            }
        }

        public void AddDevCommand(string category, string label, Action action)
        {
            // false keeps the command out of Shared's list outside a dev session; a null category
            // files it under the mod id.
            Shared.RegisterDevCommand(ModId, category ?? ModId, label, action, false);
        }

        public void AddPlayerCommand(string category, string label, Action action)
        {
            Shared.RegisterDevCommand(ModId, category ?? ModId, label, action, true);
        }

        /// <summary>Published to the bridge, which gives the fallback for a rejected or throwing value.</summary>
        public void PublishCapability<T>(string owner, string name, int version, Func<T> provide, T fallback,
            Func<T, bool> validate = null, string unit = null,
            Func<T, double> scalar = null, double scalarMin = double.NaN, double scalarMax = double.NaN,
            int refreshEveryTicks = 0)
        {
            Shared.Publish(owner, name, version, provide, fallback, validate);
        }

        public bool TryQuery<T>(string owner, string name, int version, out T value)
        {
            return Shared.TryRead<T>(owner, name, version, out value);
        }

        /// <summary>The live value: the default until the settings screen sets one.</summary>
        private sealed class Setting : ISetting
        {
            public object Value;
            public bool Bool { get { return Value is bool b && b; } }
            public double Number { get { return Value is IConvertible c ? c.ToDouble(CultureInfo.InvariantCulture) : 0; } }
            /// <summary>
            /// Math.Round rounds halves to even, so 2.5 gives 2 and 3.5 gives 4.
            /// </summary>
            public int Int { get { return (int)Math.Round(Number); } }
            /// <summary>
            /// Only a boxed int counts, so a slider's double reads as index 0.
            /// </summary>
            public int Index { get { return Value is int i ? i : 0; } }
        }
    }
}
