using System;
using System.IO;
using System.Reflection;
using Godot;

namespace RenriMex.NativeKit
{
    /// <summary>
    /// Makes sure Harmony can be loaded before a native mod that patches the game starts, and reports to the mod's
    /// log file when it cannot.
    /// </summary>
    public static class HarmonyHome
    {
        private static bool _resolving;

        /// <summary>
        /// True when HarmonyLib loads; 0Harmony.dll is looked for in the mod's own folder when the runtime does not
        /// find it. Otherwise the reason is reported and the answer is false.
        /// </summary>
        public static bool Ensure(string modName, string logFile)
        {
            if (!_resolving)
            {
                _resolving = true;
                AppDomain.CurrentDomain.AssemblyResolve += FromModFolder;
            }

            try
            {
                Assembly.Load(new AssemblyName("0Harmony"));
                return true;
            }
            catch (Exception ex)
            {
                Report(modName, logFile, "Harmony could not be loaded, so the mod does not start: " + ex.Message);
                return false;
            }
        }

        /// <summary>Appends a timestamped "[modName] message" line to the log file in the temp folder, and prints it.</summary>
        public static void Report(string modName, string logFile, string message)
        {
            var line = DateTime.Now.ToString("HH:mm:ss") + "  [" + modName + "] " + message;
            try { File.AppendAllText(Path.Combine(Path.GetTempPath(), logFile), line + Environment.NewLine); } catch { }
            try { GD.Print(line); } catch { }
        }

        private static Assembly FromModFolder(object sender, ResolveEventArgs args)
        {
            if (new AssemblyName(args.Name).Name != "0Harmony") return null;
            var path = Path.Combine(Path.GetDirectoryName(typeof(HarmonyHome).Assembly.Location) ?? "", "0Harmony.dll");
            return File.Exists(path) ? Assembly.LoadFrom(path) : null;
        }
    }
}
