using System;
using System.Collections.Generic;
using System.Linq;

namespace RenriMex.NativeKit
{
    /// <summary>
    /// The binding-free bridge between mods. Its state lives in the AppDomain data store under "renrimex.native.*"
    /// keys and holds only BCL types (lists, dictionaries, delegates), so every mod's own copy of NativeKit reads and
    /// writes the same rows.
    /// </summary>
    public static class Shared
    {
        private const string NamesKey = "renrimex.native.names";
        private const string RefreshersKey = "renrimex.native.refreshers";
        private const string CommandsKey = "renrimex.native.commands";
        private const string SettingsKey = "renrimex.native.settings";
        private const string CapabilitiesKey = "renrimex.native.capabilities";

        /// <summary>
        /// A dev session shows every command; outside one only player commands are listed.
        /// </summary>
        public static bool DevSession { get { return Environment.GetEnvironmentVariable("RENRIMEX_DEV") == "1"; } }

        /// <summary>The object stored under the key, stored new when there is none.</summary>
        public static T Get<T>(string key) where T : class, new()
        {
            // The AppDomain is the one object every copy of this class shares, so it is the lock.
            lock (AppDomain.CurrentDomain)
            {
                if (AppDomain.CurrentDomain.GetData(key) is T found) return found;
                var made = new T();
                AppDomain.CurrentDomain.SetData(key, made);
                return made;
            }
        }

        public static void RegisterModName(string modId, string displayName)
        {
            var names = Get<Dictionary<string, string>>(NamesKey);
            lock (names) names[modId] = displayName;
        }

        /// <summary>The mod's registered name, or its id when it has none.</summary>
        public static string DisplayName(string modId)
        {
            var names = Get<Dictionary<string, string>>(NamesKey);
            lock (names) return names.TryGetValue(modId, out var name) && !string.IsNullOrEmpty(name) ? name : modId;
        }

        public static void AddRefresher(Action refresher)
        {
            var refreshers = Get<List<Action>>(RefreshersKey);
            lock (refreshers) refreshers.Add(refresher);
        }

        /// <summary>Runs every refresher; one that throws does not stop the rest.</summary>
        public static void Refresh()
        {
            var refreshers = Get<List<Action>>(RefreshersKey);
            Action[] all;
            lock (refreshers) all = refreshers.ToArray();
            foreach (var refresher in all)
            {
                try { refresher(); } catch { }
            }
        }

        /// <summary>One row per (mod, category, label); registering it again replaces the row in place.</summary>
        public static void RegisterDevCommand(string modId, string category, string label, Action action, bool playerSafe)
        {
            Upsert(CommandsKey, new Dictionary<string, object>
            {
                ["modId"] = modId, ["category"] = category, ["label"] = label, ["action"] = action, ["playerSafe"] = playerSafe,
            }, "modId", "category", "label");
        }

        /// <summary>The commands in registration order; outside a dev session only the player-safe ones.</summary>
        public static List<Dictionary<string, object>> VisibleCommands()
        {
            var commands = Get<List<Dictionary<string, object>>>(CommandsKey);
            var dev = DevSession;
            lock (commands) return commands.Where(c => dev || c["playerSafe"] is true).ToList();
        }

        /// <summary>One row per (mod, key), with the keys the Mod Settings screen reads.</summary>
        public static void RegisterSettingRow(string modId, string key, string label, string tooltip, string kind,
            double min, double max, bool integral, string[] options, object defaultValue, Func<object> get, Action<object> set)
        {
            Upsert(SettingsKey, new Dictionary<string, object>
            {
                ["modId"] = modId, ["key"] = key, ["label"] = label, ["tooltip"] = tooltip, ["kind"] = kind,
                ["min"] = min, ["max"] = max, ["integral"] = integral, ["options"] = options,
                ["default"] = defaultValue, ["get"] = get, ["set"] = set,
            }, "modId", "key");
        }

        /// <summary>
        /// Publishes a live read of one capability with the loader's rule: a value that fails validate, or a provider
        /// that throws, reads as the fallback. Publishing it again replaces the read.
        /// </summary>
        public static void Publish<T>(string owner, string name, int version, Func<T> provide, T fallback, Func<T, bool> validate)
        {
            var capabilities = Get<Dictionary<string, Func<object>>>(CapabilitiesKey);
            lock (capabilities) capabilities[CapabilityKey(owner, name, version)] = () =>
            {
                try
                {
                    T v = provide();
                    return validate == null || validate(v) ? v : fallback;
                }
                catch { return fallback; }
            };
        }

        /// <summary>Reads that exact capability now; false when none is published or its value is not a T.</summary>
        public static bool TryRead<T>(string owner, string name, int version, out T value)
        {
            var capabilities = Get<Dictionary<string, Func<object>>>(CapabilitiesKey);
            Func<object> read;
            lock (capabilities) capabilities.TryGetValue(CapabilityKey(owner, name, version), out read);
            if (read != null && read() is T found)
            {
                value = found;
                return true;
            }

            value = default(T);
            return false;
        }

        private static string CapabilityKey(string owner, string name, int version) => owner + "/" + name + "@" + version;

        private static void Upsert(string key, Dictionary<string, object> row, params string[] identity)
        {
            var rows = Get<List<Dictionary<string, object>>>(key);
            lock (rows)
            {
                var at = rows.FindIndex(r => identity.All(k => Equals(r[k], row[k])));
                if (at >= 0) rows[at] = row;
                else rows.Add(row);
            }
        }
    }
}
