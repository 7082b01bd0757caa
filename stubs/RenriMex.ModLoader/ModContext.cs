// Stand-in for the RenriMex mod loader (a host program that can't be had here): the members this mod
// calls, doing the loader's bookkeeping for real — settings, dev commands, the game tick, the event
// bus, and (in Capabilities.cs) the capability broker and its snapshot.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace RenriMex.ModLoader
{
    /// <summary>What the loader hands each mod: its id and the calls that register with the loader.</summary>
    public sealed class ModContext
    {
        public ModContext(string modId, string displayName)
        {
            ModId = modId;
            ModSettings.Names[modId] = displayName;
        }

        public string ModId { get; }

        public ModSetting AddToggle(string key, string label, bool defaultValue, string tooltip = null, Action onChanged = null) =>
            ModSettings.Add(new ModSetting(ModId, key, label, tooltip, SettingKind.Toggle, defaultValue, onChanged));

        public ModSetting AddSlider(string key, string label, double min, double max, double defaultValue, bool integral = false, string tooltip = null, Action onChanged = null) =>
            ModSettings.Add(new ModSetting(ModId, key, label, tooltip, SettingKind.Number, defaultValue, onChanged) { Min = min, Max = max, Integral = integral });

        public ModSetting AddChoice(string key, string label, string[] options, int defaultIndex, string tooltip = null, Action onChanged = null) =>
            ModSettings.Add(new ModSetting(ModId, key, label, tooltip, SettingKind.Choice, defaultIndex, onChanged) { Options = options });

        public void OnGameTick(Action<GameTickData> handler) => Bus.GameTick.Subscribe(ModId, handler);

        public void ScheduleEvery(int intervalTicks, Action work)
        {
            var ticks = 0;
            OnGameTick(_ => { if (++ticks % Math.Max(1, intervalTicks) == 0) work(); });
        }

        public void AddDevCommand(string category, string label, Action action) =>
            DevConsole.Commands.Add(new DevCommand(ModId, category, label, false, action));

        public void AddPlayerCommand(string category, string label, Action action) =>
            DevConsole.Commands.Add(new DevCommand(ModId, category, label, true, action));

        public void RegisterCapability<T>(CapabilityDefinition<T> definition) => WorldStateBroker.Instance.Register(definition);

        public void RegisterProvider<T>(ICapabilityProvider<T> provider) => WorldStateBroker.Instance.AddProvider(ModId, provider);

        public bool TryQuery<T>(CapabilityRequest request, out T value, out int generation) =>
            WorldStateBroker.Instance.TryQuery(ModId, request, out value, out generation);

        public void Subscribe(string eventName, Action<BusEvent> handler) => Bus.Subscribe(ModId, eventName, handler);

        public void Publish(string eventName, object data) => Bus.Publish(ModId, eventName, data);
    }

    public enum SettingKind { Toggle, Number, Choice }

    /// <summary>A declared setting; Value stays null until one is applied, and the typed reads fall back to Default.</summary>
    public sealed class ModSetting
    {
        internal readonly Action OnChanged;

        internal ModSetting(string modId, string key, string label, string tooltip, SettingKind kind, object defaultValue, Action onChanged)
        {
            ModId = modId; Key = key; Label = label; Tooltip = tooltip; Kind = kind; Default = defaultValue; OnChanged = onChanged;
        }

        public string ModId { get; }
        public string Key { get; }
        public string Label { get; }
        public string Tooltip { get; }
        public SettingKind Kind { get; }
        public double Min { get; init; }
        public double Max { get; init; }
        public bool Integral { get; init; }
        public string[] Options { get; init; }
        public object Default { get; }
        public object Value { get; internal set; }

        public bool Bool => (Value ?? Default) is true;
        public double Number => Convert.ToDouble(Value ?? Default, CultureInfo.InvariantCulture);
        public int Int => Convert.ToInt32(Value ?? Default, CultureInfo.InvariantCulture);
        public int Index => (Value ?? Default) is int i ? i : 0;
    }

    public static class ModSettings
    {
        internal static readonly Dictionary<string, string> Names = new();

        public static List<ModSetting> Settings { get; } = new();

        /// <summary>The name the mod's context was made with, else its id.</summary>
        public static string DisplayName(string modId) =>
            Names.TryGetValue(modId, out var name) && !string.IsNullOrEmpty(name) ? name : modId;

        /// <summary>Stores each value and tells its mod.</summary>
        public static void Apply(Dictionary<ModSetting, object> values)
        {
            foreach (var kv in values)
            {
                kv.Key.Value = kv.Value;
                kv.Key.OnChanged?.Invoke();
            }
        }

        internal static ModSetting Add(ModSetting setting)
        {
            Settings.Add(setting);
            return setting;
        }
    }

    public sealed record DevCommand(string ModId, string Category, string Label, bool PlayerSafe, Action Action);

    public static class DevConsole
    {
        public static List<DevCommand> Commands { get; } = new();

        /// <summary>True once a console UI said it is there to show the commands.</summary>
        public static bool ConsolePresent { get; private set; }

        public static void MarkConsolePresent() => ConsolePresent = true;

        public static void Invoke(DevCommand command) => command.Action();
    }

    public sealed class GameTickData
    {
        public GameTickData(object source) => Source = source;

        /// <summary>Who ticked: the loader itself, or a pump such as the SceneTree.</summary>
        public object Source { get; }
    }

    public sealed record BusEvent(string Event, object Data, string Publisher);

    /// <summary>The loader's event bus: the game tick, and named events published and subscribed by mod id.</summary>
    public static class Bus
    {
        public const string GameTickEvent = "game.tick";

        public static readonly GameTickChannel GameTick = new();

        private static readonly Dictionary<string, (List<string> Publishers, List<(string ModId, Action<BusEvent> Handler)> Subscribers)> Events = new();

        internal static void Subscribe(string modId, string eventName, Action<BusEvent> handler)
        {
            lock (Events) Edges(eventName).Subscribers.Add((modId, handler));
        }

        internal static void Publish(string modId, string eventName, object data)
        {
            (string ModId, Action<BusEvent> Handler)[] subscribers;
            lock (Events)
            {
                var edges = Edges(eventName);
                if (!edges.Publishers.Contains(modId)) edges.Publishers.Add(modId);
                subscribers = edges.Subscribers.ToArray();
            }

            foreach (var s in subscribers)
                Guard(s.ModId, eventName, () => s.Handler(new BusEvent(eventName, data, modId)));
        }

        internal static List<EventRow> Rows()
        {
            var rows = new List<EventRow> { new(GameTickEvent, new List<string>(), GameTick.SubscriberIds()) };
            lock (Events)
                rows.AddRange(Events.Select(e => new EventRow(e.Key, e.Value.Publishers.ToList(), e.Value.Subscribers.Select(s => s.ModId).Distinct().ToList())));
            return rows;
        }

        /// <summary>One subscriber's fault is reported and does not stop the rest.</summary>
        internal static void Guard(string modId, string eventName, Action handler)
        {
            try { handler(); }
            catch (Exception ex) { Console.Error.WriteLine("[loader] " + modId + " failed on " + eventName + ": " + ex.Message); }
        }

        private static (List<string> Publishers, List<(string ModId, Action<BusEvent> Handler)> Subscribers) Edges(string eventName)
        {
            if (!Events.TryGetValue(eventName, out var edges)) Events[eventName] = edges = (new(), new());
            return edges;
        }
    }

    public sealed class GameTickChannel
    {
        private readonly List<(string Id, Action<GameTickData> Handler)> _subscribers = new();

        public void Subscribe(string subscriberId, Action<GameTickData> handler)
        {
            lock (_subscribers) _subscribers.Add((subscriberId, handler));
        }

        public void Publish(GameTickData tick)
        {
            (string Id, Action<GameTickData> Handler)[] subscribers;
            lock (_subscribers) subscribers = _subscribers.ToArray();
            foreach (var s in subscribers) Bus.Guard(s.Id, Bus.GameTickEvent, () => s.Handler(tick));
        }

        internal List<string> SubscriberIds()
        {
            lock (_subscribers) return _subscribers.Select(s => s.Id).Distinct().ToList();
        }
    }
}
