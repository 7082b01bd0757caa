/*
 * Gives every test a fresh game on one shared SceneTree. The constructor frees the previous test's
 * nodes under the root and builds a new main node, Settings and World. It also nulls the AppDomain
 * keys and clears the static registries that mods share, sets RENRIMEX_DEV, notes where the log
 * ends and runs one frame. The helpers then drive the tree frame by frame: they press keys, click
 * or type into visible controls, and read labels, the status text and the log written since the
 * test began.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Ascent.Engine;
using Ascent.Maps;
using Ascent.UI;
using Ascent.Worlds;
using Godot;
using RenriMex.ModLoader;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AshDevConsole.Tests;

/// <summary>
/// The engine's and the player's part: one SceneTree for the run, as in the game, and for every test a fresh game
/// under its root without the shared mod state of the tests before it.
/// </summary>
public abstract class GameTest
{
    /// <summary>
    /// Created once for the whole run; each test reuses it and only replaces what hangs under its
    /// root.
    /// </summary>
    protected static readonly SceneTree Tree = new();

    /// <summary>What the tests' optics mod publishes as the UI scale, through whichever host reads it.</summary>
    protected static float Scale = 1f;

    private static readonly string LogFile = Path.Combine(Path.GetTempPath(), "ashdevconsole.log");
    /// <summary>
    /// Byte length of the log when this test started. If the file is 1200 bytes at construction,
    /// LogSince reads from byte 1200 on, so output from earlier tests is never seen.
    /// </summary>
    private readonly long _logStart;

    protected GameTest()
    {
        // Freed first, so Visible and Button cannot find an overlay or menu left by the test
        // before.
        foreach (var node in Tree.Root.GetChildren()) node.Free();
        GameRoot.MainNode = new Node { Name = "Main" };
        Tree.Root.AddChild(GameRoot.MainNode);
        Settings.Active = new Settings();
        World.Active = new World { ActiveMap = new Map() };
        // Nulls every cross-mod key the tests touch. This matters because NativeLoaderAdapter.Load
        // calls WhileNativeRuns whenever ModId + ".applied" holds a string.
        foreach (var key in new[] { "renrimex.devconsole.applied", "renrimex.tools.tabs", "renrimex.native.names", "renrimex.native.refreshers",
                     "renrimex.native.commands", "renrimex.native.settings", "renrimex.native.capabilities", "renrimex.native.loadermirror" })
            AppDomain.CurrentDomain.SetData(key, null);
        ModSettings.Settings.Clear();
        DevConsole.Commands.Clear();
        // Each test starts inside a dev session; a test that clears it sees the setting restored
        // by the next constructor.
        Environment.SetEnvironmentVariable("RENRIMEX_DEV", "1");
        _logStart = File.Exists(LogFile) ? new FileInfo(LogFile).Length : 0;
        Frame();
    }

    protected static void StartNative() => new Native.Bootstrap().PostLoad(_ => { });

    protected static void StartLoader() => new Loader.Adapter().Load();

    protected static void Frame(int count = 1)
    {
        for (var i = 0; i < count; i++) Tree.RunFrame();
    }

    /// <summary>Holds the key down for one frame, then lets it go.</summary>
    protected static void Press(Key key)
    {
        // The down and the up each get their own frame, so a handler sees them on separate ticks.
        Input.ParseInputEvent(new InputEventKey { PhysicalKeycode = key, Pressed = true });
        Frame();
        Input.ParseInputEvent(new InputEventKey { PhysicalKeycode = key, Pressed = false });
        Frame();
    }

    protected static List<T> Visible<T>() => Walk(Tree.Root).OfType<T>().ToList();

    private static IEnumerable<Node> Walk(Node node)
    {
        // Prunes a hidden CanvasItem's whole subtree, so the children of a hidden panel are
        // skipped even when their own Visible is true.
        if (node.IsQueuedForDeletion() || node is CanvasItem { Visible: false }) return [];
        return node.GetChildren().SelectMany(Walk).Prepend(node);
    }

    protected static Button Button(string text) => Visible<Button>().FirstOrDefault(b => b.Text == text);

    protected static void Click(string text)
    {
        var button = Button(text);
        Assert.True(button is not null, "no visible button " + text);
        button.Click();
        Frame();
    }

    protected static void Type(string text)
    {
        // Single throws unless exactly one LineEdit is visible.
        var edit = Visible<LineEdit>().Single();
        // Cleared first, so each call replaces the previous text instead of appending to it.
        edit.Text = "";
        edit.InsertTextAtCaret(text);
        Frame();
    }

    protected static bool Shows(string text) => Visible<Label>().Any(l => l.Text.Contains(text));

    protected static string Status => Visible<RichTextLabel>().Single().GetParsedText();

    protected static void OpenOverlay(string tab)
    {
        Press(Key.F8);
        Click(tab);
    }

    protected static void OpenSettings(string page)
    {
        PauseMenu.Open();
        Click("Mod Settings");
        Click(page);
    }

    protected string LogSince()
    {
        // ReadWrite sharing lets the log be read while another handle may still hold it open for
        // writing.
        using var file = new FileStream(LogFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        file.Seek(_logStart, SeekOrigin.Begin);
        return new StreamReader(file).ReadToEnd();
    }
}
