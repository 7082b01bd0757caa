// Stand-in for the game, Ascent of Ashes (a host program that can't be had here): the few members
// the mod calls, each doing the plain thing the game does, on the Godot stand-in's node tree.
using System;
using System.Runtime.CompilerServices;
using Godot;

namespace Ascent.Engine
{
    public static class GameRoot
    {
        public static Node MainNode { get; set; }
    }

    public class Settings
    {
        public static Settings Active { get; set; }
        public GeneralSettings GeneralSettings { get; set; } = new();
    }

    public class GeneralSettings
    {
        /// <summary>Options ▸ General ▸ Dev Mode.</summary>
        public bool DevMode { get; set; }
    }
}

namespace Ascent.Worlds
{
    public class World
    {
        public static World Active { get; set; }
        public Ascent.Maps.Map ActiveMap { get; set; }
    }
}

namespace Ascent.Maps
{
    public class Map
    {
        public string Name { get; set; } = "Map";
        public FogOfWar FogOfWar { get; set; } = new();
    }

    public class FogOfWar
    {
        public bool IsEnabled { get; set; } = true;
    }
}

namespace Ascent.UI
{
    using Ascent.Engine;

    /// <summary>The game's native dev bar; its console window is made with it and opened from it.</summary>
    public static class DevMenu
    {
        private static Control Console;

        public static void Open()
        {
            var root = GameRoot.MainNode.GetTree().Root;
            var menu = new PanelContainer { Name = "DevMenu" };
            menu.AddChild(new Label { Text = "Dev Menu: Console · Commands · Toggles · Instant Build" });
            root.AddChild(menu);
            Console = new PanelContainer { Name = "DevConsole", Visible = false };
            Console.AddChild(new Label { Text = "AoA Console" });
            root.AddChild(Console);
        }

        private static void OpenConsole() => Console.Show();
    }

    /// <summary>The Escape screen; reopening it while it is up shows the same screen again.</summary>
    public static class PauseMenu
    {
        private static Control _screen;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Open()
        {
            if (GodotObject.IsInstanceValid(_screen)) { _screen.Show(); return; }
            var screen = _screen = new PanelContainer { Name = "PauseMenu" };
            var buttons = WidgetMaker.MakeBoxContainer("Buttons", screen, WidgetMaker.Orientation.VERTICAL);
            WidgetMaker.MakeButton("Resume", "Resume", buttons, screen.QueueFree);
            WidgetMaker.MakeButton("Return", "Return to Title", buttons, screen.QueueFree);
            WidgetMaker.MakeButton("Quit", "Quit", buttons, screen.QueueFree);
            GameRoot.MainNode.GetTree().Root.AddChild(screen);
        }
    }

    public enum DialogSizes { Small, Medium, Large }

    public static class DialogMaker
    {
        /// <summary>A dialog under the root window: Apply runs onConfirm and closes, Cancel closes.</summary>
        public static void MakeDialogWithConfirmCancel(string title, DialogSizes size, Action onConfirm, out Control content)
        {
            var dialog = new PanelContainer { Name = title + " Dialog" };
            var column = WidgetMaker.MakeBoxContainer("Column", dialog, WidgetMaker.Orientation.VERTICAL);
            WidgetMaker.MakeText("Title", title, column);
            content = WidgetMaker.MakeBoxContainer("Content", column, WidgetMaker.Orientation.VERTICAL);
            var actions = WidgetMaker.MakeBoxContainer("Actions", column, WidgetMaker.Orientation.HORIZONTAL);
            WidgetMaker.MakeButton("Cancel", "Cancel", actions, dialog.QueueFree);
            WidgetMaker.MakeButton("Apply", "Apply", actions, () => { onConfirm(); dialog.QueueFree(); });
            GameRoot.MainNode.GetTree().Root.AddChild(dialog);
        }
    }

    /// <summary>The game's reusable widget atoms: each makes a control, names it and adds it to the parent.</summary>
    public static class WidgetMaker
    {
        public enum Orientation { HORIZONTAL, VERTICAL }
        public enum ScrollType { HORIZONTAL, VERTICAL }
        public enum ButtonSize { NORMAL }

        private static T Add<T>(string name, Node parent, T node) where T : Node
        {
            node.Name = name;
            parent.AddChild(node);
            return node;
        }

        public static BoxContainer MakeBoxContainer(string name, Node parent, Orientation orientation) =>
            Add<BoxContainer>(name, parent, orientation == Orientation.HORIZONTAL ? new HBoxContainer() : new VBoxContainer());

        public static ScrollContainer MakeScrollContainer(string name, Node parent, ScrollType type) =>
            Add(name, parent, new ScrollContainer
            {
                HorizontalScrollMode = type == ScrollType.VERTICAL ? ScrollContainer.ScrollMode.Disabled : ScrollContainer.ScrollMode.Auto
            });

        public static MarginContainer MakeMargins(string name, Node parent, int left, int top, int right, int bottom)
        {
            var margins = Add(name, parent, new MarginContainer());
            margins.AddThemeConstantOverride("margin_left", left);
            margins.AddThemeConstantOverride("margin_top", top);
            margins.AddThemeConstantOverride("margin_right", right);
            margins.AddThemeConstantOverride("margin_bottom", bottom);
            return margins;
        }

        public static Separator MakeSeparator(string name, Node parent, Orientation orientation) =>
            Add<Separator>(name, parent, orientation == Orientation.HORIZONTAL ? new HSeparator() : new VSeparator());

        public static Label MakeText(string name, string text, Node parent) => Add(name, parent, new Label { Text = text });

        public static Button MakeButton(string name, string text, Node parent, Action onPressed)
        {
            var button = Add(name, parent, new Button { Text = text });
            button.Pressed += onPressed;
            return button;
        }

        public static Button MakeToggleLabelButton(string name, string text, Node parent, Action<bool> onToggled, ButtonGroup group, ButtonSize size)
        {
            var button = Add(name, parent, new Button { Text = text, ToggleMode = true, ButtonGroup = group });
            button.Toggled += onToggled;
            return button;
        }

        public static CheckButton MakeCheckButton(string name, string text, Node parent, Action<bool> onToggled, bool pressed)
        {
            var button = Add(name, parent, new CheckButton { Text = text, ButtonPressed = pressed });
            button.Toggled += onToggled;
            return button;
        }

        public static HBoxContainer MakeLabelRow(string name, string text, Node parent)
        {
            var row = Add(name, parent, new HBoxContainer());
            MakeText("Label", text, row);
            return row;
        }

        public static BoxContainer MakeSlider(string name, Node parent, Orientation orientation, double min, double max, double value, Action<double> onChanged, float step)
        {
            var box = MakeBoxContainer(name, parent, orientation);
            var slider = Add<Slider>("Slider", box, orientation == Orientation.HORIZONTAL ? new HSlider() : new VSlider());
            slider.MinValue = min;
            slider.MaxValue = max;
            slider.Step = step;
            slider.Value = value;
            slider.ValueChanged += onChanged;
            return box;
        }

        public static OptionButton MakeOptionDropdown(string name, Node parent, string[] options, Action<long> onSelected, int selected)
        {
            var dropdown = Add(name, parent, new OptionButton());
            foreach (var option in options) dropdown.AddItem(option);
            dropdown.Select(selected);
            dropdown.ItemSelected += onSelected;
            return dropdown;
        }
    }

    public static class ButtonGroupExtensions
    {
        /// <summary>Presses the group's first button, which unpresses the rest.</summary>
        public static void PressFirstButton(this ButtonGroup group)
        {
            var buttons = group.GetButtons();
            if (buttons.Count > 0) buttons[0].ButtonPressed = true;
        }
    }
}
