// Stand-in for the RenriMex mod loader's capability broker (see ModContext.cs): providers answer by
// priority, a faulting or disabled one gives way, the definition's fallback answers last, and the
// snapshot tells how each answer was decided.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace RenriMex.ModLoader
{
    public readonly record struct CapabilityId(string Owner, string Name, int Version)
    {
        public override string ToString() => Owner + "/" + Name + " v" + Version;
    }

    public sealed record CapabilityRequest(string Owner, string Name, int Version)
    {
        public CapabilityId Id => new(Owner, Name, Version);
    }

    public enum ResolutionMode { Single }

    /// <summary>What a provider is handed when asked.</summary>
    public interface IWorldStateContext { }

    public interface ICapabilityProvider<T>
    {
        CapabilityId Capability { get; }
        int Priority { get; }
        T Provide(IWorldStateContext ctx);
    }

    public sealed class CapabilityDefinition<T>
    {
        // title and description label the capability in loader screens this stand-in doesn't have; the
        // scalar view and the refresh pacing are not used by it either.
        public CapabilityDefinition(CapabilityId id, ResolutionMode mode, Func<IWorldStateContext, T> fallback, Func<T, bool> validate,
            string title, string description, string unit, Func<T, double> scalar, double? scalarMin, double? scalarMax, int refreshEveryTicks)
        {
            Id = id; Mode = mode; Fallback = fallback; Validate = validate; Unit = unit;
        }

        public CapabilityId Id { get; }
        public ResolutionMode Mode { get; }
        public Func<IWorldStateContext, T> Fallback { get; }
        public Func<T, bool> Validate { get; }
        public string Unit { get; }
    }

    public sealed class WorldStateBroker : IWorldStateContext
    {
        private sealed class Capability
        {
            public CapabilityId Id;
            public ResolutionMode Mode;
            public string Unit;
            public Func<object> Fallback;
            public Func<object, bool> Valid;
            public bool Resolved, AnsweredByProvider;
            public readonly List<Provider> Providers = new();
            public readonly List<string> Consumers = new();
        }

        private sealed class Provider
        {
            public string ModId;
            public int Priority;
            public Func<object> Provide;
            public bool Faulted;
        }

        private readonly List<Capability> _capabilities = new();
        private readonly Dictionary<(CapabilityId Capability, string ModId), bool> _overrides = new();
        private readonly List<string> _diagnostics = new();
        private readonly List<string> _saveNotices = new();
        private int _generation;

        public static WorldStateBroker Instance { get; } = new();

        /// <summary>Where the user's provider overrides are written.</summary>
        public string OverridesPath { get; set; } = Path.Combine(Path.GetTempPath(), "renrimex.provider-overrides.txt");

        internal void Register<T>(CapabilityDefinition<T> definition)
        {
            lock (this)
            {
                var cap = Find(definition.Id);
                cap.Mode = definition.Mode;
                cap.Unit = definition.Unit;
                cap.Fallback = () => definition.Fallback(this);
                cap.Valid = v => v is T t && (definition.Validate?.Invoke(t) ?? true);
            }
        }

        internal void AddProvider<T>(string modId, ICapabilityProvider<T> provider)
        {
            lock (this)
            {
                var cap = Find(provider.Capability);
                cap.Providers.RemoveAll(p => p.ModId == modId);
                cap.Providers.Add(new Provider { ModId = modId, Priority = provider.Priority, Provide = () => provider.Provide(this) });
                _generation++;
            }
        }

        /// <summary>
        /// Asks the enabled providers, highest priority first; one that throws or fails validation is marked faulted
        /// and the next is asked, then the fallback. False when the capability is unknown or no answer is a T.
        /// </summary>
        internal bool TryQuery<T>(string consumer, CapabilityRequest request, out T value, out int generation)
        {
            lock (this)
            {
                value = default;
                generation = _generation;
                var cap = _capabilities.Find(c => c.Id == request.Id);
                if (cap is null) return false;
                if (!cap.Consumers.Contains(consumer)) cap.Consumers.Add(consumer);
                cap.Resolved = true;
                cap.AnsweredByProvider = false;
                foreach (var p in Ordered(cap).Where(p => Enabled(cap, p)))
                {
                    try
                    {
                        var answer = p.Provide();
                        if (answer is T typed && (cap.Valid?.Invoke(answer) ?? true))
                        {
                            p.Faulted = false;
                            cap.AnsweredByProvider = true;
                            value = typed;
                            return true;
                        }

                        Fault(cap, p, "gave a value that failed validation");
                    }
                    catch (Exception ex) { Fault(cap, p, "threw " + ex.GetType().Name + ": " + ex.Message); }
                }

                if (cap.Fallback?.Invoke() is not T fallback) return false;
                value = fallback;
                return true;
            }
        }

        /// <summary>Stores the user's override and writes the overrides out; false (with a save notice) when that fails.</summary>
        public bool SetProviderEnabled(CapabilityId capability, string modId, bool enabled)
        {
            lock (this)
            {
                _overrides[(capability, modId)] = enabled;
                _generation++;
                return Save();
            }
        }

        /// <summary>Clears the user's overrides of one capability, so its providers answer as declared.</summary>
        public void ResetOverrides(CapabilityId capability)
        {
            lock (this)
            {
                foreach (var key in _overrides.Keys.Where(k => k.Capability == capability).ToList()) _overrides.Remove(key);
                _generation++;
                Save();
            }
        }

        internal ResolutionSnapshot Snapshot()
        {
            lock (this)
            {
                var s = new ResolutionSnapshot();
                foreach (var cap in _capabilities)
                {
                    var chain = Ordered(cap).Select(p => new ProviderRow(p.ModId, p.Priority, p.Priority, _overrides.ContainsKey((cap.Id, p.ModId)),
                        !Enabled(cap, p) ? ProviderState.Disabled : p.Faulted ? ProviderState.Faulted : ProviderState.Active)).ToList();
                    var winner = chain.FirstOrDefault(r => r.State == ProviderState.Active)?.ModId ?? "loader default";
                    s.Capabilities.Add(new CapabilityView(cap.Id, cap.Mode, cap.Unit, winner, cap.AnsweredByProvider,
                        cap.Providers.Count == 0, cap.Resolved, chain, cap.Consumers.ToList()));
                    if (cap.Resolved && !cap.AnsweredByProvider)
                        foreach (var consumer in cap.Consumers)
                            foreach (var r in chain.Where(r => r.State != ProviderState.Active))
                                s.BetterWith.Add(new BetterWith(consumer, r.ModId, r.State == ProviderState.Disabled ? "disabled" : "faulted"));
                }

                s.Events.AddRange(Bus.Rows());
                s.Diagnostics.AddRange(_diagnostics);
                s.SaveNotices.AddRange(_saveNotices);
                return s;
            }
        }

        private Capability Find(CapabilityId id)
        {
            var cap = _capabilities.Find(c => c.Id == id);
            if (cap is null) _capabilities.Add(cap = new Capability { Id = id });
            return cap;
        }

        private static IEnumerable<Provider> Ordered(Capability cap) => cap.Providers.OrderByDescending(p => p.Priority);

        private bool Enabled(Capability cap, Provider p) => !_overrides.TryGetValue((cap.Id, p.ModId), out var on) || on;

        private void Fault(Capability cap, Provider p, string why)
        {
            if (p.Faulted) return;
            p.Faulted = true;
            _diagnostics.Add(cap.Id + ": provider " + p.ModId + " " + why + "; the next provider or the fallback answers.");
        }

        private bool Save()
        {
            try
            {
                File.WriteAllLines(OverridesPath, _overrides.Select(o => o.Key.Capability + "\t" + o.Key.ModId + "\t" + (o.Value ? "on" : "off")));
                return true;
            }
            catch (Exception ex)
            {
                _saveNotices.Add("provider overrides not saved to " + OverridesPath + ": " + ex.Message);
                return false;
            }
        }
    }

    public enum ProviderState { Active, Disabled, Faulted }

    public sealed record ProviderRow(string ModId, int Priority, int EffectivePriority, bool Overridden, ProviderState State);

    public sealed record CapabilityView(CapabilityId Id, ResolutionMode Mode, string Unit, string Winner, bool AnsweredByProvider,
        bool DefaultOnly, bool Resolved, List<ProviderRow> Chain, List<string> Consumers);

    public sealed record EventRow(string Event, List<string> Publishers, List<string> Subscribers);

    public sealed record BetterWith(string Consumer, string Provider, string Reason);

    /// <summary>What the broker knows at one moment: capabilities, event edges, hints, diagnostics and save notices.</summary>
    public sealed class ResolutionSnapshot
    {
        public List<CapabilityView> Capabilities { get; } = new();
        public List<EventRow> Events { get; } = new();
        public List<BetterWith> BetterWith { get; } = new();
        public List<string> Diagnostics { get; } = new();
        public List<string> SaveNotices { get; } = new();

        public static ResolutionSnapshot Capture(WorldStateBroker broker) => broker.Snapshot();
    }
}
