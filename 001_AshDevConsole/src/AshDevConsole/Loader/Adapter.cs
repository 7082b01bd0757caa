using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using RenriMex.ModLoader;
using RenriMex.NativeAdapter;
using RenriMex.NativeKit;
using Godot;

namespace AshDevConsole.Loader;

// Launcher mod: starts the native console, then offers the tab to the host.
public sealed class Adapter : NativeLoaderAdapter
{
    protected override string ModId => "renrimex.devconsole";
    protected override string DisplayName => "Tools";
    protected override string CoreAssembly => "AshDevConsole.Native";
    protected override string CoreType => "AshDevConsole.DevConsoleMod";

    protected override void Start(Assembly core)
    {
        Go();
    }

    protected override void WhileNativeRuns(Assembly core)
    {
        Extras();
    }

    // NoInlining keeps the RenriMex.NativeKit symbols (LoaderHost) out of the calling method.
    [MethodImpl(MethodImplOptions.NoInlining)]
    void Go()
    {
        Extras();
        DevConsoleMod.Start(new LoaderHost(Context));
    }

    // Extras kept in its own NoInlined method so the calling method doesn't carry the reference.
    [MethodImpl(MethodImplOptions.NoInlining)]
    void Extras()
    {
        DevConsole.MarkConsolePresent();
        LoaderHost.InstallMirror(ModId);

        Context.Subscribe("renrimex.tooling.result", (BusEvent evt) =>
        {
            var text = evt?.Data as string;
            if (!string.IsNullOrEmpty(text))
                DevConsoleMod.Status("[color=#c8b7ff]" + text + "[/color]");
        });
        var tabs = AppDomain.CurrentDomain.GetData(DevConsoleMod.TabsKey)
                       as List<Dictionary<string, object>>;
        if (tabs == null)
        {
            tabs = new List<Dictionary<string, object>>();
            AppDomain.CurrentDomain.SetData(DevConsoleMod.TabsKey, tabs);
        }
        lock (tabs)
        {
            tabs.RemoveAll(t => (string)t["name"] == ResolutionTab.TabName);
            tabs.Add(new Dictionary<string, object>
            {
                ["name"] = ResolutionTab.TabName,
                ["render"] = (Action<VBoxContainer, float, string>)ResolutionTab.Render,
                ["signature"] = (Func<string>)ResolutionTab.Signature,
                ["setRefresh"] = (Action<Action>)(a => ResolutionTab.RequestRefresh = a),
            });
        }

        EnsurePump();                                // connect immediately if the tree exists
        if (!_pumpConnected)                         // otherwise defer until it does
            Context.OnGameTick(_ => EnsurePump());
    }

    // A per-frame pump on the SceneTree once Godot's tree is up. Heartbeat ticks let
    // Bus.GameTick watch for the loader's own frames and fall back to publishing on the
    // tree if the native pump dies.
    static SceneTree? _tree;
    static bool _pumpConnected;
    static ulong _loaderTickFrame;
    static bool _watching;

    static void EnsurePump()
    {
        if (_pumpConnected)
            return;
        try
        {
            _tree = Godot.Engine.GetMainLoop() as SceneTree;
            if (_tree is null)
                return;
            _tree.ProcessFrame += PumpFrame;
            _pumpConnected = true;
            Log("reliable pump connected: SceneTree.ProcessFrame -> Bus.GameTick (every frame).");
        }
        catch (Exception ex)
        {
            Log("pump connect failed (will retry): " + ex.Message);
        }
    }

    static void PumpFrame()
    {
        try
        {
            if (!_watching)
            {
                _watching = true;
                Bus.GameTick.Subscribe("renrimex.devconsole", WatchLoaderTick);
            }
            ulong now = Godot.Engine.GetProcessFrames();

            // skip while the loader's own tick arrived within the last frame
            if (_loaderTickFrame != 0 && now - _loaderTickFrame <= 1)
                return;
            Bus.GameTick.Publish(new GameTickData(_tree!));
        }
        catch (Exception ex)
        {
            Log("pump frame error: " + ex.Message);
        }
    }

    static void WatchLoaderTick(GameTickData t)
    {
        if (t.Source is not SceneTree)          // ticks from this pump carry the tree itself
            _loaderTickFrame = Godot.Engine.GetProcessFrames();
    }

    static void Log(string m)
    {
        try
        {
            var logPath = Path.Combine(Path.GetTempPath(), "ashdevconsole.log");
            File.AppendAllText(
                logPath,
                DateTime.Now.ToString("HH:mm:ss") + "  [loader] " + m + Environment.NewLine);
        }
        catch
        {
        }
    }
}
