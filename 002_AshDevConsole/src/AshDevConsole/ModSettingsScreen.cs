using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Ascent.Engine;
using Ascent.UI;

namespace AshDevConsole;

/// <summary>
/// The game's own Escape ▸ Mod Settings screen. It renders NativeKit's <c>settings</c> route as a
/// real dialog: a rail of mod names on the left and one page per mod on the right, built from the
/// game's reusable atoms (<c>MakeCheckButton</c> / <c>MakeSlider</c> / <c>MakeOptionDropdown</c>).
/// Cancel simply drops the draft, Apply writes it back, Reset restores every default.
/// </summary>
internal static class ModSettingsScreen
{
    /// <summary>One settings row, read live from the host entries.</summary>
    private sealed class Row
    {
        private readonly Dictionary<string, object> _r;
        public Row(Dictionary<string, object> r) => _r = r;
        public string ModId => (string)_r["modId"];
        public string Key => (string)_r["key"];
        public string Id => ModId + "/" + Key; // unique across mods
        public string Label => _r["label"] as string ?? Key;
        public string Tooltip => _r["tooltip"] as string;
        public string Kind => (string)_r["kind"];
        public double Min => Convert.ToDouble(_r["min"], CultureInfo.InvariantCulture);
        public double Max => Convert.ToDouble(_r["max"], CultureInfo.InvariantCulture);
        public bool Integral => (bool)_r["integral"];
        public string[] Options => _r["options"] as string[] ?? new string[0];
        public object Default => _r["default"];
        public object Current
        {
            // A getter that throws shows the declared default instead, so one faulty mod cannot
            // break the whole page.
            get { try { return ((Func<object>)_r["get"])(); } catch { return Default; } }
        }
        public void Set(object v) => ((Action<object>)_r["set"])(v);
        /// <summary>
        /// Anything other than a boxed bool reads as false.
        /// </summary>
        public bool Bool => Current is bool b && b;
        /// <summary>
        /// A non-convertible value (including null) reads as 0, so the slider starts at 0 rather
        /// than failing.
        /// </summary>
        public double Number => Current is IConvertible c ? Convert.ToDouble(c, CultureInfo.InvariantCulture) : 0;
        /// <summary>
        /// Only a boxed int counts, so any other numeric type reads as index 0.
        /// </summary>
        public int Index => Current is int i ? i : 0;
    }

    /// <summary>Font size of the rail's mod-name buttons.</summary>
    private const int RailFontSize = 16;

    /// <summary>Rail width as the player's in-game UI scale multiplies it, capped.</summary>
    private static float RailWidth => Godot.Mathf.Min(250 * ToolsUiScale.Value, 380);

    /// <summary>Same scale for the rail buttons: a scaled-up player must scale their labels too.</summary>
    private static float RailButtonHeight => 38 * ToolsUiScale.Value;

    /// <summary>Staged edits: row id → new value; applied only on Apply.</summary>
    private static readonly Dictionary<string, object> _edits = new Dictionary<string, object>();
    private static Dictionary<string, Row> _rows = new Dictionary<string, Row>();

    private static List<Row> AllRows()
    {
        RenriMex.NativeKit.Shared.Refresh();
        var raw = RenriMex.NativeKit.Shared.Get<List<Dictionary<string, object>>>("renrimex.native.settings");
        // The shared list is read under a lock on the list itself. Each Row wraps the host's own
        // dictionary, so labels and values are read live rather than copied.
        lock (raw) return raw.Select(r => new Row(r)).ToList();
    }

    /// <summary>True when at least one mod declared settings. Sync-safe after Refresh().</summary>
    public static bool AnySettings => AllRows().Count > 0;

    /// <summary>Open the screen. Safe to call from a main-menu button or the pause menu.</summary>
    public static void Open() => Open(keepDraft: false);

    private static void Open(bool keepDraft)
    {
        try
        {
            // A button's Open starts with an empty draft. Reopen keeps its draft, so the rebuilt rows
            // show it.
            if (!keepDraft) _edits.Clear();
            // Rows are keyed by "modId/key". If a mod declares the same key twice, the later
            // declaration wins.
            _rows = AllRows().GroupBy(r => r.Id).ToDictionary(g => g.Key, g => g.Last());

            // Commit runs only on confirm. Cancel never touches the settings, and the leftover
            // draft is cleared by the next Open.
            DialogMaker.MakeDialogWithConfirmCancel("Mod Settings", DialogSizes.Large, Commit, out var content);

            // One horizontal box: the submenu rail (mod names) on the left, the mod pages on the
            // right. The ButtonGroup picks the active mod.
            var split = WidgetMaker.MakeBoxContainer("Content Container", content, WidgetMaker.Orientation.HORIZONTAL);
            split.SizeFlagsVertical = Godot.Control.SizeFlags.ExpandFill;
            split.SizeFlagsHorizontal = Godot.Control.SizeFlags.ExpandFill;
            var rail = WidgetMaker.MakeScrollContainer("Submenu", split, WidgetMaker.ScrollType.VERTICAL);
            rail.CustomMinimumSize = new Godot.Vector2(RailWidth, 0);
            rail.SizeFlagsHorizontal = Godot.Control.SizeFlags.ShrinkBegin;
            var railMargin = WidgetMaker.MakeMargins("Margin", rail, 0, 0, 0, 10);
            railMargin.SizeFlagsHorizontal = Godot.Control.SizeFlags.ExpandFill;
            var rows = WidgetMaker.MakeBoxContainer("Buttons", railMargin, WidgetMaker.Orientation.VERTICAL);
            rows.SizeFlagsHorizontal = Godot.Control.SizeFlags.ExpandFill;
            var group = new Godot.ButtonGroup();
            WidgetMaker.MakeSeparator("Separator", split, WidgetMaker.Orientation.VERTICAL);

            var modIds = _rows.Values.Select(r => r.ModId).Distinct().ToArray();
            // With no mods there is no page or button, so returning here also skips
            // PressFirstButton.
            if (modIds.Length == 0)
            {
                WidgetMaker.MakeText("None", "None of your installed mods have settings.", split);
                return;
            }
            foreach (var modId in modIds)
                MakeModPage(split, rows, group, modId);
            // Every pane starts hidden, so pressing the first rail button is what makes one page
            // visible.
            group.PressFirstButton();
        }
        catch (Exception ex)
        {
            DevConsoleMod.Log("[settings] open failed: " + ex);
        }
    }

    /// <summary>One settings page per mod: its rows, then Reset. Its rail button is a toggle showing
    /// the mod's display name (with the mod id in the tooltip).</summary>
    private static void MakeModPage(Godot.Node content, Godot.Node rail, Godot.ButtonGroup group, string modId)
    {
        var settings = _rows.Values.Where(r => r.ModId == modId).ToArray();
        if (settings.Length == 0) return;

        var pane = WidgetMaker.MakeScrollContainer(modId + " Settings", content, WidgetMaker.ScrollType.VERTICAL);
        pane.SizeFlagsHorizontal = Godot.Control.SizeFlags.ExpandFill;
        var margins = WidgetMaker.MakeMargins("Margin", pane, 0, 17, 0, 10);
        margins.SizeFlagsHorizontal = Godot.Control.SizeFlags.ExpandFill;
        var rows = WidgetMaker.MakeBoxContainer("Rows", margins, WidgetMaker.Orientation.VERTICAL);
        rows.SizeFlagsHorizontal = Godot.Control.SizeFlags.ExpandFill;
        pane.Hide(); // shown while its rail button is toggled on
        var button = WidgetMaker.MakeToggleLabelButton(modId,
            DevConsoleMod.DisplayNameOf(modId),
            rail, toggled => { pane.Visible = toggled; }, group, WidgetMaker.ButtonSize.NORMAL);
        // One line only, left-aligned, at a fixed height scaled by the player's in-game UI scale.
        button.CustomMinimumSize = new Godot.Vector2(RailWidth - 12, RailButtonHeight);
        button.SizeFlagsHorizontal = Godot.Control.SizeFlags.ExpandFill;
        button.Alignment = Godot.HorizontalAlignment.Left;
        button.ClipText = false;
        button.AddThemeFontSizeOverride("font_size", RailFontSize);
        button.TooltipText = DevConsoleMod.DisplayNameOf(modId) + "  (" + modId + ")";

        foreach (var s in settings) MakeRow(rows, s);
        WidgetMaker.MakeSeparator(modId + " ResetSep", rows, WidgetMaker.Orientation.HORIZONTAL);
        WidgetMaker.MakeButton(modId + " Reset", "Reset to defaults", rows,
            () => { foreach (var s in settings) _edits[s.Id] = s.Default; Reopen(); });
    }

    private static void MakeRow(Godot.Node rows, Row s)
    {
        try
        {
            switch (s.Kind)
            {
                case "toggle":
                    {
                        // MakeCheckButton(id, text, box, action, pressed): text left, switch right.
                        var button = WidgetMaker.MakeCheckButton(s.Key, s.Label, rows,
                            on => _edits[s.Id] = on, Staged(s) is bool b ? b : s.Bool);
                        if (!string.IsNullOrEmpty(s.Tooltip)) button.TooltipText = s.Tooltip;
                        break;
                    }
                case "slider":
                    {
                        // Edits from the slider are stored as double (Math.Round also returns
                        // double), so a staged slider value matches here.
                        var value = Staged(s) is double staged ? staged : s.Number;
                        var row = WidgetMaker.MakeLabelRow(s.Key, s.Label + "   (" + Format(s, value) + ")", rows);
                        if (!string.IsNullOrEmpty(s.Tooltip)) row.TooltipText = s.Tooltip;
                        // The label row carries the readout label (first Label child).
                        Godot.Label readout = row.GetChildren(false).OfType<Godot.Label>().FirstOrDefault();
                        var slider = WidgetMaker.MakeSlider(s.Key + "_slider", rows,
                            WidgetMaker.Orientation.HORIZONTAL, s.Min, s.Max, value, v =>
                            {
                                // The value is rounded before staging, so 3.6 is stored as 4.0.
                                // Math.Round's default rounds halves to even, so 2.5 becomes 2.
                                if (s.Integral) v = Math.Round(v);
                                _edits[s.Id] = v;
                                // The callback can outlive the dialog, so the label is checked
                                // before writing to it.
                                if (readout != null && Godot.GodotObject.IsInstanceValid(readout))
                                    readout.Text = s.Label + "   (" + Format(s, v) + ")";
                            }, 1f);
                        // Integral rows step by whole numbers, all others by tenths.
                        SetSliderStep(slider, s.Integral ? 1d : 0.1);
                        break;
                    }
                case "choice":
                    {
                        var row = WidgetMaker.MakeLabelRow(s.Key, s.Label, rows);
                        if (!string.IsNullOrEmpty(s.Tooltip)) row.TooltipText = s.Tooltip;
                        WidgetMaker.MakeOptionDropdown(s.Key + "_choice", row, s.Options,
                            i => _edits[s.Id] = (int)i,
                            Staged(s) is int ci ? ci : s.Index);
                        break;
                    }
            }
        }
        catch (Exception ex) { DevConsoleMod.Log("[settings] row '" + s?.Key + "' failed: " + ex.Message); }
    }

    /// <summary>Sets the step of the first Slider inside the box MakeSlider built.</summary>
    private static void SetSliderStep(Godot.Node sliderBox, double step)
    {
        try
        {
            foreach (var child in sliderBox.GetChildren(false))
            {
                if (child is Godot.Slider slider)
                {
                    // Only the first slider in the box gets the step.
                    slider.Step = step;
                    return;
                }
            }
        }
        catch { }
    }

    /// <summary>
    /// Integral rows show a whole number. Other rows show at most one decimal in the current
    /// culture, so 3.0 shows as "3" and 2.5 as "2.5".
    /// </summary>
    private static string Format(Row s, double v) => s.Integral ? ((int)Math.Round(v)).ToString() : v.ToString("0.#");

    // ── Staged edits ─────────────────────────────────────────────────────────────────────────────
    /// <summary>The staged value for a row, or null if the player has not touched it this session.</summary>
    private static object Staged(Row s) => _edits.TryGetValue(s.Id, out var v) ? v : null;

    private static void Commit()
    {
        try
        {
            // Edits whose id is no longer in the open rows are skipped. Each setter has its own
            // try, so one failure does not stop the rest.
            foreach (var kv in _edits)
                if (_rows.TryGetValue(kv.Key, out var s))
                    try { s.Set(kv.Value); } catch (Exception ex) { DevConsoleMod.Log("[settings] apply '" + kv.Key + "' failed: " + ex.Message); }
        }
        finally { _edits.Clear(); }
    }

    /// <summary>Reset rebuilds the dialog: close the top dialog, re-open, keep the draft.</summary>
    private static void Reopen()
    {
        // The old dialog must be closed before Open. Otherwise the new dialog would be the last
        // "Dialog" child and get closed instead.
        CloseTopDialog();
        Open(keepDraft: true);
    }

    /// <summary>Closes the last child of the root window whose name contains "Dialog".</summary>
    private static void CloseTopDialog()
    {
        try
        {
            var root = GameRoot.MainNode?.GetTree()?.Root;
            var dialog = root?.GetChildren(false)
                .LastOrDefault(n => n.Name.ToString().Contains("Dialog", StringComparison.OrdinalIgnoreCase));
            // QueueFree defers the actual removal until the end of the frame.
            if (dialog != null && Godot.GodotObject.IsInstanceValid(dialog)) dialog.QueueFree();
        }
        catch { }
    }
}
