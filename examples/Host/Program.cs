// Host: a console program that plays the game's and the mod loaders' part for a player, on the stand-ins.
// It builds the engine's tree and the game's state, loads the mod assemblies as the game's mod loader (Dec
// PostLoad) and then the RenriMex loader (NativeLoaderAdapter.Load) do, and then reads one line per player
// action from standard input (key, click, type, slide, pick, devmode, travel, frames, quit); after each line
// it runs a frame and prints what is on screen as text.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using Ascent.Engine;
using Ascent.Maps;
using Ascent.UI;
using Ascent.Worlds;
using Godot;
using RenriMex.NativeAdapter;

const string Help = "lines: key NAME | click TEXT | type TEXT | slide NAME VALUE | pick NAME INDEX | devmode on|off | travel | frames N | quit";

// The engine's tree and the game's state.
var tree = new SceneTree();
var main = new Node { Name = "Main" };
tree.Root.AddChild(main);
GameRoot.MainNode = main;
Settings.Active = new Settings();
var maps = 1;
World.Active = new World { ActiveMap = new Map { Name = "Map " + maps } };
tree.RunFrame();

// The mods: the game's mod loader calls PostLoad on every Dec, then the RenriMex loader loads every adapter.
var paths = args.Length > 0
    ? args.Select(Path.GetFullPath)
    : new[] { "AshDevConsole.Native.dll", "AshDevConsole.Loader.dll" }.Select(f => Path.Combine(AppContext.BaseDirectory, f));
var types = paths.Select(Assembly.LoadFrom).SelectMany(TypesOf).Where(t => t.IsClass && !t.IsAbstract).ToList();
foreach (var t in types.Where(t => t.IsSubclassOf(typeof(Dec.Dec))))
    ((Dec.Dec)Activator.CreateInstance(t)).PostLoad(Console.WriteLine);
foreach (var t in types.Where(t => t.IsSubclassOf(typeof(NativeLoaderAdapter))))
    ((NativeLoaderAdapter)Activator.CreateInstance(t)).Load();

PrintScreen();
string line;
while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
{
    if (line.Trim() == "") continue;
    if (!Run(line.Trim())) Console.WriteLine("unknown line: " + line + Environment.NewLine + Help);
    tree.RunFrame();
    PrintScreen();
}

// One player action; false when the line is not one.
bool Run(string line)
{
    var parts = line.Split(' ', 2);
    var rest = parts.Length > 1 ? parts[1] : "";
    var words = rest.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    switch (parts[0])
    {
        case "key" when Enum.TryParse(rest, true, out Key key) && Enum.IsDefined(key) && !int.TryParse(rest, out _):
            Input.ParseInputEvent(new InputEventKey { PhysicalKeycode = key, Pressed = true });
            if (key == Key.Escape) PauseMenu.Open(); // the game opens its Escape screen
            tree.RunFrame();
            Input.ParseInputEvent(new InputEventKey { PhysicalKeycode = key, Pressed = false });
            return true;
        case "click" when rest != "":
            if (Find<Button>(b => b.Text == rest) is { } button) button.Click();
            else Console.WriteLine("no button: " + rest);
            return true;
        case "type":
            if (Find<LineEdit>(_ => true) is { } edit) { edit.Text = ""; edit.InsertTextAtCaret(rest); }
            else Console.WriteLine("no text box");
            return true;
        case "slide" when words.Length == 2 && double.TryParse(words[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var value):
            var node = Find<Node>(n => n.Name == words[0]);
            var range = node as Godot.Range ?? (node is null ? null : Shown(node, 0).Select(s => s.Node).OfType<Godot.Range>().FirstOrDefault());
            if (range is not null) range.Value = value;
            else Console.WriteLine("no slider: " + words[0]);
            return true;
        case "pick" when words.Length == 2 && int.TryParse(words[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var index):
            if (Find<OptionButton>(o => o.Name == words[0]) is { } option) option.Pick(index);
            else Console.WriteLine("no dropdown: " + words[0]);
            return true;
        case "devmode" when rest is "on" or "off":
            Settings.Active.GeneralSettings.DevMode = rest == "on";
            return true;
        case "travel" when rest == "":
            World.Active.ActiveMap = new Map { Name = "Map " + (++maps) };
            return true;
        case "frames" when int.TryParse(rest, NumberStyles.Integer, CultureInfo.InvariantCulture, out var frames) && frames >= 0:
            for (var i = 0; i < frames; i++) tree.RunFrame();
            return true;
        default:
            return false;
    }
}

// The screen: each control worth showing, indented by its depth, then the game's state.
void PrintScreen()
{
    Console.WriteLine("--- screen ---");
    foreach (var (node, depth) in Shown(tree.Root, -1))
        foreach (var text in Show(node))
            Console.WriteLine(new string(' ', 2 * depth) + text);
    var map = World.Active.ActiveMap;
    Console.WriteLine("game: " + map.Name + ", fog of war " + (map.FogOfWar.IsEnabled ? "on" : "off"));
}

static IEnumerable<string> Show(Node node) => node switch
{
    Label l => Lines(l.Text),
    CheckButton c => [(c.ButtonPressed ? "[x] " : "[ ] ") + c.Text],
    OptionButton o => [o.Name + ": " + o.Text + " ▾"],
    Button b => ["[" + b.Text + "]" + (b.Disabled ? " (disabled)" : "") + (b.ToggleMode && b.ButtonPressed ? " *" : "")],
    LineEdit e => ["> " + (e.Text != "" ? e.Text : "(" + e.PlaceholderText + ")")],
    Godot.Range r => [r.Name + ": " + r.Value.ToString("0.##", CultureInfo.InvariantCulture)],
    RichTextLabel r => Lines(r.GetParsedText()).Select(s => "| " + s),
    _ => [],
};

static IEnumerable<string> Lines(string text) => text.Split('\n').Where(s => s.Trim() != "");

// The nodes on screen, depth first: a node queued for deletion or a hidden CanvasItem is skipped with its subtree.
static IEnumerable<(Node Node, int Depth)> Shown(Node node, int depth)
{
    if (node.IsQueuedForDeletion() || node is CanvasItem { Visible: false }) yield break;
    yield return (node, depth);
    foreach (var child in node.GetChildren())
        foreach (var shown in Shown(child, depth + 1))
            yield return shown;
}

T Find<T>(Func<T, bool> match) where T : Node =>
    Shown(tree.Root, 0).Select(s => s.Node).OfType<T>().FirstOrDefault(match);

static IEnumerable<Type> TypesOf(Assembly assembly)
{
    try { return assembly.GetTypes(); }
    catch (ReflectionTypeLoadException ex) { return ex.Types.Where(t => t is not null); }
}
