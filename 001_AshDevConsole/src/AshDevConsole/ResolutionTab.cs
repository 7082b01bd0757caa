using System;
using System.Linq;
using System.Text;
using RenriMex.ModLoader;
using Godot;

namespace AshDevConsole
{
    /// <summary>
    /// Capabilities — the console's view of what the loader knows about how ownership was decided.
    ///
    /// <para>This is deliberately <b>measurement, not action</b>. The only control the loader was built to support is
    /// <see cref="WorldStateBroker.SetProviderEnabled"/>, and the one thing it must never do is turn a measured-out
    /// gameplay subsystem back on — that would make the debug surface a cheat. Everything else here only reads.</para>
    /// </summary>
    internal static class ResolutionTab
    {
        /// <summary>One fixed name for the tab.</summary>
        public const string TabName = "Capabilities";

        private static readonly Color CInk = new Color(0.86f, 0.88f, 0.92f);
        private static readonly Color CMuted = new Color(0.62f, 0.66f, 0.72f);
        private static readonly Color CEdge = new Color(0.25f, 0.27f, 0.31f);
        private static readonly Color CPanel = new Color(0.10f, 0.108f, 0.126f);
        private static readonly Color CGunmetal = new Color(0.15f, 0.16f, 0.185f);
        private static readonly Color CCrimson = new Color(0.78f, 0.15f, 0.19f);
        private static readonly Color CGreen = new Color(0.36f, 0.80f, 0.48f);
        private static readonly Color CAmber = new Color(0.86f, 0.70f, 0.32f);
        private static readonly Color CTeal = new Color(0.34f, 0.68f, 0.78f);

        /// <summary>Set by the panel; asked after a change so the rows the user is reading can re-sort.</summary>
        public static Action RequestRefresh;

        /// <summary>
        /// Set when an override write could not be persisted and cleared by the next successful one, so a failure to
        /// save is surfaced rather than swallowed.
        /// </summary>
        private static string _persistWarning;

        /// <summary>
        /// Everything the rendered blocks are built from, rendered as text.
        ///
        /// <para>The twin is read live, so a refresh has to repaint when - and only when - what it says has changed.
        /// That is the twin <i>plus</i> the local state this tab holds, so both feed the signature.</para>
        /// </summary>
        public static string Signature()
        {
            // A capture that throws yields "ERR:" plus the message. The same repeated failure
            // keeps the same signature and so does not repaint on every refresh.
            try
            {
                // All sections are read from one snapshot, so a single signature never mixes
                // states from two moments.
                ResolutionSnapshot s = ResolutionSnapshot.Capture(WorldStateBroker.Instance);
                var b = new StringBuilder(512);
                foreach (CapabilityView c in s.Capabilities)
                {
                    // Each flag is one fixed character per state: P/f for provider or fallback,
                    // D/- for default-only, R/u for resolved or unresolved. Any state change
                    // alters the string and triggers a repaint.
                    b.Append(c.Id).Append('|').Append((int)c.Mode).Append('|').Append(c.Unit).Append('|')
                     .Append(c.Winner).Append(c.AnsweredByProvider ? 'P' : 'f').Append(c.DefaultOnly ? 'D' : '-')
                     .Append(c.Resolved ? 'R' : 'u').Append('|');
                    foreach (ProviderRow row in c.Chain)
                    {
                        // Both the declared and the effective priority are included. An override
                        // that changes only the effective order still moves the signature.
                        b.Append(row.ModId).Append(row.Priority).Append('/').Append(row.EffectivePriority)
                         .Append(row.Overridden ? 'O' : '-').Append((int)row.State).Append(',');
                    }
                    // Consumers are joined in snapshot order, so a reorder alone also counts as a
                    // change.
                    b.Append("C:").Append(string.Join("+", c.Consumers)).Append(';');
                }
                // Event edges change while the panel is open, so the fingerprint has to move when an edge does.
                b.Append("E:");
                foreach (EventRow e in s.Events) b.Append(e.Event).Append('[').Append(string.Join("+", e.Publishers)).Append('>').Append(string.Join("+", e.Subscribers)).Append(']');
                b.Append("W:").Append(string.Join("~", s.BetterWith.Select(w => w.ToString())));
                b.Append("X:").Append(string.Join("!", s.Diagnostics));
                b.Append("S:").Append(string.Join("!", s.SaveNotices));
                b.Append("P:").Append(_persistWarning ?? "-"); // this tab's own state, so clearing the warning repaints too
                return b.ToString();
            }
            catch (Exception ex) { return "ERR:" + ex.Message; }
        }

        /// <summary>
        /// The sentence under the header, which is the whole point of the availability model: a capability with nothing
        /// installed still has an answer, and that answer is the loader default.
        /// </summary>
        private static string AnswerLine(CapabilityView c)
        {
            // DefaultOnly is checked before Resolved. A capability with no provider therefore
            // reads as the loader default even if it was never queried.
            if (c.DefaultOnly)
                return "answer: loader default — no provider installed";
            if (!c.Resolved)
                return "answer: not yet queried this session — predicted winner: " + c.Winner;
            // The capability is resolved but not answered by a provider, so the answer came from
            // the fallback.
            return c.AnsweredByProvider
                ? "answer: " + c.Winner + "  (live provider)"
                : "answer: loader default — provider fell back (disabled/faulting)";
        }

        /// <summary>
        /// The tab's content from one snapshot: a card per matching capability (answer, provider chain, consumers),
        /// then the matching events, the better-with hints, and the loader's diagnostics and save notices with this
        /// tab's own warning.
        /// </summary>
        public static void Render(VBoxContainer list, float width, string q)
        {
            // Lowered once here, as CapMatches and EventMatches expect.
            q = (q ?? "").ToLowerInvariant();
            ResolutionSnapshot s = ResolutionSnapshot.Capture(WorldStateBroker.Instance);
            int shown = 0;
            foreach (CapabilityView c in s.Capabilities.Where(c => CapMatches(c, q)))
            {
                list.AddChild(CapabilityCard(c, width));
                shown++;
            }
            foreach (EventRow e in s.Events.Where(e => EventMatches(e, q)))
            {
                list.AddChild(EventCard(e, width));
                shown++;
            }
            foreach (BetterWith r in s.BetterWith) list.AddChild(RecCard(r, width));
            foreach (string d in s.Diagnostics) list.AddChild(StatusLine(d, CAmber));
            foreach (string n in s.SaveNotices) list.AddChild(StatusLine(n, CCrimson));
            if (_persistWarning != null) list.AddChild(StatusLine(_persistWarning, CCrimson));
            if (shown == 0) list.AddChild(Muted("Nothing matches \"" + q + "\".", 12));
        }

        private static Control CapabilityCard(CapabilityView c, float width)
        {
            var card = new PanelContainer();
            card.AddThemeStyleboxOverride("panel", Box(CPanel, CEdge, 1, 6));
            var col = new VBoxContainer();
            col.AddThemeConstantOverride("separation", 4);
            card.AddChild(col);

            var head = new HBoxContainer();
            head.AddThemeConstantOverride("separation", 8);
            head.AddChild(Text(c.Id.ToString(), 14, CInk, expand: true));
            head.AddChild(Chip(c.Mode.ToString(), CGunmetal));
            if (!string.IsNullOrEmpty(c.Unit)) head.AddChild(Chip(c.Unit, CGunmetal));
            col.AddChild(head);
            col.AddChild(Muted(AnswerLine(c), 12, c.AnsweredByProvider ? CGreen : CAmber));

            bool overridden = false;
            foreach (ProviderRow row in c.Chain)
            {
                overridden |= row.Overridden;
                col.AddChild(ProviderChainRow(c.Id, row));
            }
            col.AddChild(Muted("consumers: " + (c.Consumers.Count > 0 ? string.Join(", ", c.Consumers) : "—"), 12));
            if (overridden) col.AddChild(ResetButton(c.Id));
            return card;
        }

        /// <summary>
        /// One provider: its state by mark, tag and colour, and Disable on an active row or Enable on a row the user
        /// disabled. A faulted row gets neither.
        /// </summary>
        private static Control ProviderChainRow(CapabilityId cap, ProviderRow row)
        {
            string mark = row.State == ProviderState.Faulted ? "✗" : row.State == ProviderState.Disabled ? "○" : "●";
            Color color = row.State == ProviderState.Faulted ? CCrimson : row.State == ProviderState.Disabled ? CMuted : CGreen;
            string tag = row.State.ToString().ToLowerInvariant() + (row.Overridden ? " · overridden" : "");
            string pri = row.EffectivePriority == row.Priority ? row.Priority.ToString() : row.Priority + " → " + row.EffectivePriority;
            if (row.State == ProviderState.Faulted) return ChainRow(mark, row.ModId, pri, tag, color);

            bool enable = row.State == ProviderState.Disabled;
            Button toggle = SmallButton(enable ? "Enable" : "Disable", enable ? CTeal : CGunmetal);
            toggle.Pressed += () =>
            {
                _persistWarning = WorldStateBroker.Instance.SetProviderEnabled(cap, row.ModId, enable)
                    ? null
                    : "Could not save the override for " + row.ModId + " on " + cap + "; it holds until the game closes.";
                RequestRefresh?.Invoke();
            };
            return ChainRow(mark, row.ModId, pri, tag, color, toggle);
        }

        private static Control EventCard(EventRow e, float width)
        {
            // The event's OWN names, not a capability's winner/fallback/provider: those slots do not exist here. The
            // subscriber line is what separates "published and consumed" from "registered into the void".
            var card = new PanelContainer();
            card.AddThemeStyleboxOverride("panel", Box(CPanel, CEdge, 1, 6));

            var col = new VBoxContainer();
            col.AddThemeConstantOverride("separation", 2);
            card.AddChild(col);
            col.AddChild(Text(e.Event, 14, CInk));
            // An empty publisher list is shown as loader-emitted or none, because the row cannot
            // tell those two apart.
            col.AddChild(Muted("publishers: " + (e.Publishers.Count > 0 ? string.Join(", ", e.Publishers) : "— (loader-emitted or none)"), 12));
            col.AddChild(Muted("subscribers: " + (e.Subscribers.Count > 0 ? string.Join(", ", e.Subscribers) : "—"), 12));
            return card;
        }

        private static Control RecCard(BetterWith r, float width)
        {
            var card = new PanelContainer();
            card.AddThemeStyleboxOverride("panel", Box(CPanel, CEdge, 1, 6));
            var row = new HBoxContainer();
            row.AddThemeConstantOverride("separation", 8);
            card.AddChild(row);
            // The whole sentence in one label, so the names cannot be read into the wrong roles.
            row.AddChild(Text(r.Consumer + "  works better with  " + r.Provider, 13, CInk, expand: true));
            row.AddChild(Chip(r.Reason, CGunmetal));
            return card;
        }

        /// <summary>
        /// The filter is over identifiers the dev recognises: a capability qualified name, a unit, a provider id, a
        /// consumer id.
        /// </summary>
        private static bool CapMatches(CapabilityView c, string q)
        {
            // Fields are lowered with ToLowerInvariant and q is not. The caller must pass an
            // already-lowered query for matching to ignore case. An empty query matches
            // everything.
            if (q.Length == 0) return true;
            if (c.Id.ToString().ToLowerInvariant().Contains(q)) return true;
            if (!string.IsNullOrEmpty(c.Unit) && c.Unit.ToLowerInvariant().Contains(q)) return true;
            // Mod ids and consumer ids are lowered without a null check, so they must be non-null.
            if (c.Chain.Any(r => r.ModId.ToLowerInvariant().Contains(q))) return true;
            if (c.Consumers.Any(x => x.ToLowerInvariant().Contains(q))) return true;
            return false;
        }

        private static bool EventMatches(EventRow e, string q)
        {
            if (q.Length == 0) return true;
            if (e.Event.ToLowerInvariant().Contains(q)) return true;
            // Publishers and subscribers are searched together, so a mod id matches an event
            // whichever side it is on.
            return e.Publishers.Concat(e.Subscribers).Any(x => x.ToLowerInvariant().Contains(q));
        }

        // ----------------------------------------------------------------- primitives ---

        private static Label Text(string text, int size, Color col, bool expand = false)
        {
            var l = new Label { Text = text };
            if (expand) l.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
            l.AddThemeFontSizeOverride("font_size", size);
            l.AddThemeColorOverride("font_color", col);
            return l;
        }

        private static Label Muted(string text, int size, Color? col = null)
        {
            // Muted labels wrap at word boundaries. Text labels do not, so long values there stay
            // on one line.
            var l = new Label { Text = text, AutowrapMode = TextServer.AutowrapMode.WordSmart };
            l.AddThemeFontSizeOverride("font_size", size);
            l.AddThemeColorOverride("font_color", col ?? CMuted);
            return l;
        }

        private static Control StatusLine(string text, Color col)
        {
            var l = new Label { Text = text };
            l.AddThemeFontSizeOverride("font_size", 12);
            l.AddThemeColorOverride("font_color", col);
            return l;
        }

        /// <summary>
        /// A <b>fixed</b> column grid, in the game UI scale, so the values stay in line with the column headers.
        /// </summary>
        private static Control ChainRow(string mark, string modId, string pri, string tag, Color tagColor, Control trailing = null)
        {
            var row = new HBoxContainer();
            row.AddThemeConstantOverride("separation", 10);
            // Column widths are multiplied by the UI scale so they keep lining up with the
            // headers. At scale 1.5 the id column is 300 wide.
            float ui = ToolsUiScale.Value;

            var m = new Label { Text = mark };
            m.CustomMinimumSize = new Vector2(18 * ui, 0);
            m.AddThemeColorOverride("font_color", tagColor);
            row.AddChild(m);

            var id = new Label { Text = modId };
            id.CustomMinimumSize = new Vector2(200 * ui, 0);
            id.AddThemeColorOverride("font_color", CInk);
            row.AddChild(id);

            var p = new Label { Text = pri };
            p.CustomMinimumSize = new Vector2(64 * ui, 0);
            p.AddThemeColorOverride("font_color", CMuted);
            row.AddChild(p);

            var t = new Label { Text = tag };
            // The tag column takes the remaining width, which pushes any trailing control to the
            // right edge.
            t.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
            t.AddThemeColorOverride("font_color", tagColor);
            row.AddChild(t);

            if (trailing != null) row.AddChild(trailing);
            return row;
        }

        /// <summary>
        /// Reset, not Enable: clearing the stored entry <i>restores the declared behaviour</i> rather than forcing a
        /// provider on.
        /// </summary>
        private static Control ResetButton(CapabilityId cap)
        {
            Button b = SmallButton("Reset", CGunmetal);
            b.TooltipText = "Clear user overrides for this capability. Providers are re-enabled immediately; the "
                + "declared priority order returns at the next launch.";
            b.Pressed += () =>
            {
                // Overrides are cleared before the refresh is asked for, so the repaint reads the
                // reset state. RequestRefresh may be unset, and then nothing repaints until the
                // next refresh.
                WorldStateBroker.Instance.ResetOverrides(cap);
                RequestRefresh?.Invoke();
            };
            return b;
        }

        private static Button SmallButton(string text, Color bg)
        {
            var b = new Button { Text = text };
            b.AddThemeFontSizeOverride("font_size", 11);
            b.AddThemeColorOverride("font_color", CInk);
            b.AddThemeStyleboxOverride("normal", Box(bg, CEdge, 1, 4));
            // Hover is 12% lighter and pressed is 25% darker than the base, over the same border
            // and radius.
            b.AddThemeStyleboxOverride("hover", Box(bg.Lightened(0.12f), CEdge, 1, 4));
            b.AddThemeStyleboxOverride("pressed", Box(bg.Darkened(0.25f), CEdge, 1, 4));
            return b;
        }

        private static Control Chip(string text, Color bg)
        {
            var l = new Label { Text = text };
            l.AddThemeFontSizeOverride("font_size", 11);
            l.AddThemeColorOverride("font_color", CInk);
            var sb = new StyleBoxFlat { BgColor = bg };
            sb.SetCornerRadiusAll(4);
            sb.SetContentMarginAll(4);
            // This comes after SetContentMarginAll, so the sides end at 8 while top and bottom
            // stay at 4. Reversing the order would reset the sides to 4.
            sb.ContentMarginLeft = 8; sb.ContentMarginRight = 8;
            l.AddThemeStyleboxOverride("normal", sb);
            return l;
        }

        private static StyleBoxFlat Box(Color bg, Color border, int borderW, int radius)
        {
            var sb = new StyleBoxFlat { BgColor = bg, BorderColor = border };
            sb.SetBorderWidthAll(borderW);
            sb.SetCornerRadiusAll(radius);
            // Every box gets the same content margin of 8, whatever border width or radius it is
            // given.
            sb.SetContentMarginAll(8);
            return sb;
        }
    }
}
