/*
 * Styles console controls through per-control theme overrides: each button gets a normal, hover
 * and pressed box, and each tab title is a label with font size 15.
 */
namespace AshDevConsole
{
    using Godot;

    public static partial class DevConsoleMod
    {
        /// <summary>Gunmetal button skin; destructive commands get the crimson accent.</summary>
        private static void SkinButton(Button b, bool destructive)
        {
            var bg = destructive ? CCrimBg : CGunmetal;
            var edge = destructive ? CCrimson : CEdge;
            b.AddThemeStyleboxOverride("normal", Box(bg, edge, 1, 5));
            // There is no separate crimson hover color, so a destructive button's hover background
            // is its crimson background lightened by 0.12.
            b.AddThemeStyleboxOverride("hover", Box(destructive ? CCrimBg.Lightened(0.12f) : CGunHover, edge, 1, 5));
            // Both kinds share the pressed background; only the edge keeps the crimson.
            b.AddThemeStyleboxOverride("pressed", Box(CGunDown, edge, 1, 5));
            b.AddThemeColorOverride("font_color", CInk);
        }

        /// <summary>The title line over a tab's cards.</summary>
        private static Label SectionHeader(string text)
        {
            var l = new Label { Text = text };
            l.AddThemeFontSizeOverride("font_size", 15);
            l.AddThemeColorOverride("font_color", CInk);
            return l;
        }
    }
}
