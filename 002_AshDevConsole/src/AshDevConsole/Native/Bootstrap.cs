namespace AshDevConsole.Native;

using System;
using System.Runtime.CompilerServices;
using RenriMex.NativeKit;

/// <summary>
/// The native entry point: after mods are loaded, the game's mod loader calls PostLoad on this Dec,
/// which sets up the log and starts the console.
///
/// The real work lives in DevConsoleMod; [MethodImpl(NoInlining)] keeps it compiled in its own
/// method, so a failure there is caught and reported here.
/// </summary>
public class Bootstrap : Dec.Dec
{
    public override void PostLoad(Action<string> reporter)
    {
        try
        {
            // Start runs only when Ensure returns true. Otherwise the console is never started.
            if (HarmonyHome.Ensure("Tools", "ashdevconsole.log"))
                Start();
        }
        catch (Exception ex) { HarmonyHome.Report("Tools", "ashdevconsole.log", "could not start: " + ex); }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void Start() => DevConsoleMod.ApplyAll("game mod loader");
}
