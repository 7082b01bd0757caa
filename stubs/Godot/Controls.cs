// Stand-in for the Godot controls (see Engine.cs): each keeps what is set on it; nothing is drawn.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Godot
{
    public class CanvasItem : Node
    {
        public bool Visible { get; set; } = true;
        public Color Modulate { get; set; } = Colors.White;

        public void Show() => Visible = true;

        public void Hide() => Visible = false;
    }

    public class Control : CanvasItem
    {
        public enum SizeFlags { ShrinkBegin = 0, Fill = 1, Expand = 2, ExpandFill = 3 }
        public enum MouseFilterEnum { Stop, Pass, Ignore }
        public enum LayoutPreset { FullRect }

        private readonly Dictionary<string, object> _theme = new();

        public Vector2 Position { get; set; }
        public Vector2 Size { get; set; }
        public Vector2 CustomMinimumSize { get; set; }
        public SizeFlags SizeFlagsHorizontal { get; set; } = SizeFlags.Fill;
        public SizeFlags SizeFlagsVertical { get; set; } = SizeFlags.Fill;
        public MouseFilterEnum MouseFilter { get; set; }
        public string TooltipText { get; set; } = "";

        // No layout here: the preset is not kept.
        public void SetAnchorsPreset(LayoutPreset preset) { }

        public void AddThemeStyleboxOverride(string name, StyleBox stylebox) => _theme["stylebox/" + name] = stylebox;

        public void AddThemeColorOverride(string name, Color color) => _theme["color/" + name] = color;

        public void AddThemeFontSizeOverride(string name, int fontSize) => _theme["font_size/" + name] = fontSize;

        public void AddThemeConstantOverride(string name, int constant) => _theme["constant/" + name] = constant;

        /// <summary>
        /// A name with no override gives null in this stub, while Godot falls back to the control's
        /// theme and then to the default theme.
        /// </summary>
        public StyleBox GetThemeStylebox(string name) => _theme.GetValueOrDefault("stylebox/" + name) as StyleBox;
    }

    public class Container : Control { }

    public class BoxContainer : Container { }

    public class VBoxContainer : BoxContainer { }

    public class HBoxContainer : BoxContainer { }

    public class PanelContainer : Container { }

    public class MarginContainer : Container { }

    public class ScrollContainer : Container
    {
        public enum ScrollMode { Disabled, Auto, ShowAlways, ShowNever }

        public class PropertyName
        {
            public static readonly string ScrollVertical = "ScrollVertical";
        }

        public int ScrollVertical { get; set; }
        public ScrollMode HorizontalScrollMode { get; set; } = ScrollMode.Auto;
    }

    public class Separator : Control { }

    public class HSeparator : Separator { }

    public class VSeparator : Separator { }

    public class Panel : Control { }

    public class ColorRect : Control
    {
        public Color Color { get; set; } = Colors.White;
    }

    public enum HorizontalAlignment { Left, Center, Right, Fill }

    public abstract class TextServer
    {
        public enum AutowrapMode { Off, Arbitrary, Word, WordSmart }
    }

    public class Label : Control
    {
        public string Text { get; set; } = "";
        public TextServer.AutowrapMode AutowrapMode { get; set; }
    }

    public class ButtonGroup : GodotObject
    {
        internal readonly List<BaseButton> Buttons = new();

        public List<BaseButton> GetButtons() => Buttons.ToList();
    }

    public class BaseButton : Control
    {
        private bool _pressed;
        private ButtonGroup _group;

        public event Action Pressed;
        public event Action<bool> Toggled;

        public bool Disabled { get; set; }
        public bool ToggleMode { get; set; }

        public ButtonGroup ButtonGroup
        {
            get => _group;
            set { _group?.Buttons.Remove(this); _group = value; value?.Buttons.Add(this); }
        }

        /// <summary>A toggle button's state; a change emits Toggled and unpresses the rest of its group.</summary>
        public bool ButtonPressed
        {
            get => _pressed;
            set
            {
                if (!ToggleMode || _pressed == value) return;
                _pressed = value;
                if (value && _group is not null)
                    foreach (var other in _group.GetButtons().Where(b => b != this)) other.ButtonPressed = false;
                Toggled?.Invoke(value);
            }
        }

        /// <summary>Host call: the player clicks the button (a toggle button toggles first, as the engine does).</summary>
        public void Click()
        {
            if (Disabled) return;
            if (ToggleMode && !(_pressed && _group is not null)) ButtonPressed = !_pressed;
            Pressed?.Invoke();
        }
    }

    public class Button : BaseButton
    {
        public string Text { get; set; } = "";
        public HorizontalAlignment Alignment { get; set; } = HorizontalAlignment.Center;
        public bool ClipText { get; set; }
    }

    public class CheckButton : Button
    {
        public CheckButton() => ToggleMode = true;
    }

    public class OptionButton : Button
    {
        private readonly List<string> _items = new();

        public event Action<long> ItemSelected;

        public int Selected { get; private set; } = -1;

        public void AddItem(string label) => _items.Add(label);

        public void Select(int idx)
        {
            Selected = idx;
            // An index outside the items still becomes Selected here, with empty text; Godot
            // reports an error and keeps the old selection, and only -1 clears it.
            Text = idx >= 0 && idx < _items.Count ? _items[idx] : "";
        }

        /// <summary>Host call: the player picks an item from the dropdown.</summary>
        public void Pick(int idx)
        {
            Select(idx);
            ItemSelected?.Invoke(idx);
        }
    }

    public class LineEdit : Control
    {
        public event Action<string> TextChanged;

        public string Text { get; set; } = "";
        public string PlaceholderText { get; set; } = "";
        public bool ClearButtonEnabled { get; set; }

        /// <summary>Typing: the caret stays at the end, and the change is signalled.</summary>
        public void InsertTextAtCaret(string text)
        {
            Text += text;
            TextChanged?.Invoke(Text);
        }
    }

    public class RichTextLabel : Control
    {
        private readonly List<string> _paragraphs = new() { "" };

        public bool ScrollActive { get; set; }
        public bool ScrollFollowing { get; set; }
        public bool FitContent { get; set; }
        public bool BbcodeEnabled { get; set; }

        /// <summary>
        /// Tags are kept as raw text and stripped only by GetParsedText when BbcodeEnabled is set;
        /// Godot's AppendText parses the BBCode whatever BbcodeEnabled holds.
        /// </summary>
        public void AppendText(string bbcode)
        {
            var parts = bbcode.Split('\n');
            _paragraphs[^1] += parts[0];
            _paragraphs.AddRange(parts.Skip(1));
        }

        public int GetParagraphCount() => _paragraphs.Count;

        public bool RemoveParagraph(int paragraph)
        {
            if (paragraph < 0 || paragraph >= _paragraphs.Count) return false;
            _paragraphs.RemoveAt(paragraph);
            if (_paragraphs.Count == 0) _paragraphs.Add("");
            return true;
        }

        /// <summary>The text without its BBCode tags.</summary>
        public string GetParsedText()
        {
            var text = string.Join("\n", _paragraphs);
            return BbcodeEnabled ? Regex.Replace(text, @"\[/?[a-z_]+(=[^\]]*)?\]", "") : text;
        }
    }

    public class Range : Control
    {
        private double _value;

        public event Action<double> ValueChanged;

        public double MinValue { get; set; }
        public double MaxValue { get; set; } = 100;
        public double Step { get; set; } = 1;

        /// <summary>Clamped to the range; a change emits ValueChanged.</summary>
        public double Value
        {
            get => _value;
            set
            {
                // This stub only clamps. Godot also snaps the value to Step counted from MinValue,
                // so Step 1 turns 2.4 into 2, and it clamps the value again when MinValue or
                // MaxValue changes later.
                var v = Math.Clamp(value, MinValue, MaxValue);
                if (v == _value) return;
                _value = v;
                ValueChanged?.Invoke(v);
            }
        }
    }

    public class Slider : Range { }

    public class HSlider : Slider { }

    public class VSlider : Slider { }

    public class StyleBox : GodotObject
    {
        public float ContentMarginLeft { get; set; }
        public float ContentMarginTop { get; set; }
        public float ContentMarginRight { get; set; }
        public float ContentMarginBottom { get; set; }

        public void SetContentMarginAll(float offset) =>
            ContentMarginLeft = ContentMarginTop = ContentMarginRight = ContentMarginBottom = offset;
    }

    public class StyleBoxFlat : StyleBox
    {
        public Color BgColor { get; set; }
        public Color BorderColor { get; set; }
        public int BorderWidthLeft { get; set; }
        public int BorderWidthTop { get; set; }
        public int BorderWidthRight { get; set; }
        public int BorderWidthBottom { get; set; }
        public int CornerRadius { get; set; }

        public void SetBorderWidthAll(int width) => BorderWidthLeft = BorderWidthTop = BorderWidthRight = BorderWidthBottom = width;

        public void SetCornerRadiusAll(int radius) => CornerRadius = radius;
    }
}
