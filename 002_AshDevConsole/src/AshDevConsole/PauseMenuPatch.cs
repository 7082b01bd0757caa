using System;
using System.Linq;
using Ascent.Engine;
using Ascent.UI;
using Godot;

namespace AshDevConsole;

/// <summary>
/// Puts “Mod Settings” on the game's own Escape screen.
///
/// A Harmony postfix on <c>PauseMenu.Open</c> adds the button after each open (idempotent), so it
/// is present every time the screen is shown.
/// </summary>
internal static class PauseMenuPatch
{
    private const string ButtonName = "RenriMexModSettings";

    public static void Apply(HarmonyLib.Harmony harmony)
    {
        try
        {
            var open = HarmonyLib.AccessTools.Method(typeof(PauseMenu), nameof(PauseMenu.Open));
            if (open == null) { DevConsoleMod.Log("[settings] PauseMenu.Open not found — no ESC entry."); return; }
            // A postfix runs after every call to Open, so the entry is added each time the screen
            // is built.
            harmony.Patch(open, postfix: new HarmonyLib.HarmonyMethod(
                HarmonyLib.AccessTools.Method(typeof(PauseMenuPatch), nameof(AfterOpen))));
            DevConsoleMod.Log("[settings] ESC ▸ Mod Settings installed.");
        }
        catch (Exception ex) { DevConsoleMod.Log("[settings] could not patch the pause menu: " + ex.Message); }
    }

    /// <summary>Index of the child named <paramref name="name"/>, or -1.</summary>
    private static int IndexOfChild(Node parent, string name)
    {
        var children = parent.GetChildren(false);
        for (int i = 0; i < children.Count; i++)
            if (children[i].Name == name) return i;
        return -1;
    }

    /// <summary>Postfix on PauseMenu.Open: add our own button to the Buttons column, just above the
    /// "Return" button when there is one. Idempotent per screen.</summary>
    private static void AfterOpen()
    {
        try
        {
            // AnySettings calls Refresh on every open, so mods that register settings later still
            // get the entry.
            if (!ModSettingsScreen.AnySettings) return; // no settings declared: no entry
            var buttons = FindButtonsContainer();
            if (buttons == null) { DevConsoleMod.Log("[settings] pause-menu button container not found."); return; }
            var existing = buttons.GetChildren(false).FirstOrDefault(c => c.Name == ButtonName);
            // The menu can be reopened on the same node, so this check keeps the button from being
            // added twice.
            if (existing != null) return; // already present on this screen

            var entry = WidgetMaker.MakeButton(ButtonName, "Mod Settings", buttons, ModSettingsScreen.Open);
            // Directly above the Return entry.
            var anchor = IndexOfChild(buttons, "Return");
            // MoveChild to Return's index pushes Return down one place, which puts the entry
            // directly above it. Without a Return button, the entry stays last.
            if (anchor >= 0) buttons.MoveChild(entry, anchor);
        }
        catch (Exception ex) { DevConsoleMod.Log("[settings] pause-menu injection failed: " + ex.Message); }
    }

    /// <summary>The pause menu's "Buttons" BoxContainer (the one holding "Quit"), found in the scene
    /// tree (it only exists while the screen is open).</summary>
    private static BoxContainer FindButtonsContainer()
    {
        var root = GameRoot.MainNode?.GetTree()?.Root;
        if (root == null) return null;
        BoxContainer found = null;
        // The whole tree is searched, and a later match overwrites an earlier one, so the last
        // matching container in walk order is used.
        Walk(root, node =>
        {
            if (node is BoxContainer box && box.Name == "Buttons" && HasChildNamed(box, "Quit"))
                found = box;
        });
        return found;
    }

    private static bool HasChildNamed(Node parent, string name) =>
        parent.GetChildren(false).Any(c => c.Name == name);

    private static void Walk(Node node, Action<Node> visit)
    {
        visit(node);
        foreach (var child in node.GetChildren(false))
            Walk(child, visit);
    }
}
