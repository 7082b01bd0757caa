using System;
using System.Collections.Generic;
using RenriMex.ModLoader;

namespace RenriMex.NativeKit
{
    /// <summary>
    /// The loader's IModHost. Adapts the live ModContext to the shape the console is compiled against (it erases to
    /// exactly these members), so the console binds here instead of to the external loader namespace.
    ///
    /// Everything it would otherwise leave invisible is forwarded into <see cref="Shared"/> as well: the console and the
    /// browser read that bridge, not the context. Without this a loader-owned setting, capability, or dev command would
    /// exist for behaviour while being absent from the diagnostic twin that lists everything the game contributes.
    /// </summary>
    public sealed class LoaderHost : IModHost
    {
        private readonly ModContext _ctx;

        public LoaderHost(ModContext ctx)
        {
            _ctx = ctx;
            // Pin the owner→name association as each plugin is handed its context.
            Shared.RegisterModName(ctx.ModId, ModSettings.DisplayName(ctx.ModId));
            InstallMirror(ctx.ModId);
        }

        /// <summary>
        /// Installs the loader mirror once per AppDomain. The slot lives in the AppDomain data store under a shared key,
        /// so whichever caller runs first installs the single refresher and every later caller sees it and returns.
        /// </summary>
        private static readonly object MirrorGate = new object();
        private const string MirrorKey = "renrimex.native.loadermirror";
        public static void InstallMirror(string byModId)
        {
            lock (MirrorGate)
            {
                // Only whether the key is present matters; the stored mod id just records which
                // caller installed first. The lock stops two threads in this type from both seeing
                // null and both adding a refresher.
                if (AppDomain.CurrentDomain.GetData(MirrorKey) != null) return;
                AppDomain.CurrentDomain.SetData(MirrorKey, byModId);
                Shared.AddRefresher(MirrorLoader);
            }
        }

        public static void MirrorLoader()
        {
            // The loader's own settings, commands and mod names live in the loader's own lists, never in the
            // passive bridge, so they are copied across on every refresh.
            MirrorLoaderSettings();

            foreach (DevCommand c in DevConsole.Commands)
            {
                // This runs on every refresh, so the bridge's command list follows the loader's
                // current list. Invocation goes back through the loader's console, not through the
                // command's own action.
                Shared.RegisterDevCommand(c.ModId, c.Category, c.Label, () => DevConsole.Invoke(c), c.PlayerSafe);
                Shared.RegisterModName(c.ModId, ModSettings.DisplayName(c.ModId));
            }
            foreach (ModSetting s in ModSettings.Settings)
            {
                Shared.RegisterModName(s.ModId, ModSettings.DisplayName(s.ModId));
            }
        }

        public string ModId { get { return _ctx.ModId; } }
        public string Route { get { return "RenriMex loader"; } }

        // A setting created through the loader's own API belongs to the loader, so it reaches the diagnostics through the
        // context's own list. Handing the console this thin view would leave it written to the store yet absent from the
        // twin's settings section - unreachable to a user reading a diagnostic.
        private ISetting Mirror(ModSetting s)
        {
            MirrorRow(s);
            return new Wrapped(s);
        }

        private static void MirrorRow(ModSetting s)
        {
            // Any kind other than Toggle or Number is shown as "choice".
            string kind = s.Kind == SettingKind.Toggle ? "toggle" : s.Kind == SettingKind.Number ? "slider" : "choice";
            // The getter shows the default while no value is stored. A write goes through
            // ModSettings.Apply with a one-entry map, so it takes the same path as a batch apply.
            Shared.RegisterSettingRow(s.ModId, s.Key, s.Label, s.Tooltip, kind,
                s.Min, s.Max, s.Integral, s.Options, s.Default,
                () => s.Value ?? s.Default,
                v => ModSettings.Apply(new Dictionary<ModSetting, object> { { s, v } }));
        }

        public static void MirrorLoaderSettings()
        {
            foreach (ModSetting s in ModSettings.Settings) MirrorRow(s);
        }

        public ISetting AddToggle(string key, string label, bool defaultValue, string tooltip = null, Action onChanged = null)
        {
            return Mirror(_ctx.AddToggle(key, label, defaultValue, tooltip, onChanged));
        }

        public ISetting AddSlider(string key, string label, double min, double max, double defaultValue, bool integral = false, string tooltip = null, Action onChanged = null)
        {
            return Mirror(_ctx.AddSlider(key, label, min, max, defaultValue, integral, tooltip, onChanged));
        }

        public ISetting AddChoice(string key, string label, string[] options, int defaultIndex, string tooltip = null, Action onChanged = null)
        {
            return Mirror(_ctx.AddChoice(key, label, options, defaultIndex, tooltip, onChanged));
        }

        public void OnGameTick(Action handler)
        {
            // The loader's tick callback takes an argument that console handlers don't use, so it
            // is discarded. A null handler registers nothing.
            if (handler != null) _ctx.OnGameTick(_ => handler());
        }

        public void ScheduleEvery(int intervalTicks, Action work)
        {
            // A null work item registers nothing. The interval is passed on unchecked.
            if (work != null) _ctx.ScheduleEvery(intervalTicks, work);
        }

        public void AddDevCommand(string category, string label, Action action)
        {
            // A null category files the command under this mod's id.
            _ctx.AddDevCommand(category ?? ModId, label, action);
        }

        public void AddPlayerCommand(string category, string label, Action action)
        {
            _ctx.AddPlayerCommand(category ?? ModId, label, action);
        }

        /// <summary>
        /// Publish over the same key the kit uses, so a consumer links against one name regardless of which host this
        /// plugin was compiled against.
        /// </summary>
        public void PublishCapability<T>(string owner, string name, int version, Func<T> provide, T fallback,
            Func<T, bool> validate = null, string unit = null,
            Func<T, double> scalar = null, double scalarMin = double.NaN, double scalarMax = double.NaN,
            int refreshEveryTicks = 0)
        {
            var id = new CapabilityId(owner, name, version);
            // NaN scalar bounds become null, so leaving a bound at its NaN default means no bound
            // on that side. The fallback factory ignores its argument and always returns the same
            // fallback.
            _ctx.RegisterCapability<T>(new CapabilityDefinition<T>(
                id, ResolutionMode.Single,
                _ => fallback, validate, null, null,
                unit, scalar,
                double.IsNaN(scalarMin) ? (double?)null : scalarMin,
                double.IsNaN(scalarMax) ? (double?)null : scalarMax,
                refreshEveryTicks));
            _ctx.RegisterProvider<T>(new Provider<T>(id, provide));

            // The bridge copy applies the validate-or-fallback rule itself, and a throwing
            // provider also yields the fallback. A sibling reading through the bridge therefore
            // gets a valid value or the fallback, never an exception.
            Shared.Publish(owner, name, version, provide, fallback, validate);
        }

        public bool TryQuery<T>(string owner, string name, int version, out T value)
        {
            var req = new CapabilityRequest(owner, name, version);
            // An exception from the context is treated the same as a miss, so the bridge is still
            // consulted.
            try
            {
                if (_ctx.TryQuery<T>(req, out value, out _)) return true;
            }
            catch { /* fall through to the bridge */ }

            // Not one this loader published — check whether a sibling did.
            return Shared.TryRead<T>(owner, name, version, out value);
        }

        private sealed class Provider<T> : ICapabilityProvider<T>
        {
            private readonly Func<T> _provide;
            public Provider(CapabilityId id, Func<T> provide) { Capability = id; _provide = provide; }
            public CapabilityId Capability { get; }
            /// <summary>
            /// Every provider published through this host has the same fixed priority of 100.
            /// </summary>
            public int Priority { get { return 100; } }
            public T Provide(IWorldStateContext ctx) { return _provide(); }
        }

        /// <summary>
        /// This is a read-only view: a console holding it can read values but not write them.
        /// </summary>
        private sealed class Wrapped : ISetting
        {
            private readonly ModSetting _s;
            public Wrapped(ModSetting s) { _s = s; }
            public bool Bool { get { return _s.Bool; } }
            public double Number { get { return _s.Number; } }
            public int Int { get { return _s.Int; } }
            public int Index { get { return _s.Index; } }
        }
    }
}
