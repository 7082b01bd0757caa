/*
 * Builds and drives an in-game overlay that lists commands other mods registered in a shared
 * registry, tabs they registered under a shared AppDomain key, and buttons for the game's own dev
 * menu and console. Start runs once per process: it records an applied marker in AppDomain data,
 * stands down when another copy or an older assembly got there first, then hooks the game tick, a
 * pause-menu patch, map reveal and UI scale. Each tick watches the toggle keys through a latch and
 * polls the active extra tab's signature. Open builds one CanvasLayer tree and keeps its key
 * controls in static fields, which Close frees and nulls; tab clicks and search edits rebuild the
 * rail or card area from scratch.
 */
namespace AshDevConsole
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using Godot;

    /// <summary>
    /// The dev hub overlay (toggle ` or F8): an AoA tab that opens the game's own Dev Menu and
    /// Console, plus every command other mods declared through RenriMex.NativeKit, grouped by
    /// section, and any extra tabs registered in the shared tab registry.
    /// </summary>
    public static partial class DevConsoleMod
    {
        private const string ModId = "renrimex.devconsole";
        /// <summary>
        /// AppDomain data slot that every copy loaded into the process reads; it holds the route of
        /// the copy that started, or "older copy" when an older assembly was found.
        /// </summary>
        private const string AppliedKey = "renrimex.devconsole.applied";
        /// <summary>
        /// Serializes the check-then-set of the applied marker in Start.
        /// </summary>
        private static readonly object Gate = new();

        // Assembly names of older copies installed as plain mods.
        private static readonly string[] OlderAssemblies = ["AshDevConsole"];

        /// <summary>Native entry: starts the console on a NativeHost; the route names the loader that called it.</summary>
        public static void ApplyAll(string route)
        {
            // Wraps the route in a NativeHost that logs through Log and groups under the given
            // display name, then runs the shared Start path.
            Start(new RenriMex.NativeKit.NativeHost(ModId, route, Log, "RenriMex Tools"));
        }

        public static void Start(RenriMex.NativeKit.IModHost host)
        {
            lock (Gate)
            {
                // Any recorded marker stops this copy. A second call through the same route
                // returns silently; a different route logs first, e.g. prior "older copy" with
                // route X logs "already started through the older copy".
                if (AppDomain.CurrentDomain.GetData(AppliedKey) is string prior)
                {
                    if (prior != host.Route)
                    {
                        Log($"already started through the {prior}; the copy loaded through the {host.Route} stands down.");
                    }
                    return;
                }

                foreach (var loaded in AppDomain.CurrentDomain.GetAssemblies())
                {
                    // Matching an older assembly by simple name writes "older copy" into the slot,
                    // so later copies stand down through the check above without rescanning.
                    if (Array.IndexOf(OlderAssemblies, loaded.GetName().Name) >= 0)
                    {
                        Log(
                            $"an older copy of Tools ({loaded.GetName().Name}, {loaded.GetName().Version}) is already running, most likely installed "
                            + "through the RenriMex Hub; this copy stands down. Update Tools in the Hub, or remove one copy.");
                        AppDomain.CurrentDomain.SetData(AppliedKey, "older copy");
                        return;
                    }
                }

                // The marker is written inside the lock and before any hooks install, so a
                // concurrent Start already sees it and returns.
                AppDomain.CurrentDomain.SetData(AppliedKey, host.Route);
            }

            // Hooks install outside the lock; a failure is only logged, and because the marker is
            // already set, a later Start will not retry.
            try
            {
                host.OnGameTick(OnTick);
                PauseMenuPatch.Apply(new HarmonyLib.Harmony("renrimex.devconsole.pausemenu"));
                RevealMap.Install(host);
                // The UI scale consumer has its own try so its failure leaves the tick, patch and
                // map hooks in place.
                try
                {
                    ToolsUiScaleBroker.Install(host);
                }
                catch (Exception ex)
                {
                    Log("[ui] scale consumer skipped: " + ex.GetType().Name + " — " + ex.Message);
                }

                Log(
                    $"Tools ready through the {host.Route} — ` or F8 for the console; ESC ▸ Mod Settings for mod options " +
                    $"(dev session={RenriMex.NativeKit.Shared.DevSession}).");
            }
            catch (Exception ex)
            {
                Log("init failed: " + ex);
            }
        }

        /// <summary>Status line for the dev panel.</summary>
        public static void Status(string line) => SetStatus(line);

        // ---- the extra tab rail (tabs registered by other mods) -------

        /// <summary>Binding-free registry: dictionaries with name/render/signature/setRefresh.</summary>
        public const string TabsKey = "renrimex.tools.tabs";

        /// <summary>
        /// Selected rail entry: "AoA" is the native tab; any other name is matched against extra
        /// tabs first and otherwise treated as a command category.
        /// </summary>
        private static string _activeTab = "AoA";
        private static readonly List<Button> _tabButtons = [];
        /// <summary>
        /// Signature the active extra tab reported at its last render; compared on ticks and
        /// cleared by Close.
        /// </summary>
        private static string _capSig = "";
        /// <summary>
        /// Earliest UTC time for the next signature poll; MinValue means the next tick polls, and
        /// an extra tab's refresh callback sets it to now for the same effect.
        /// </summary>
        private static DateTime _nextCapRefresh = DateTime.MinValue;

        /// <summary>
        /// Returns an empty list when the key is unset or holds another type; otherwise copies the
        /// list while holding a lock on that list instance, so callers iterate a snapshot.
        /// </summary>
        private static List<Dictionary<string, object?>> Tabs()
        {
            if (AppDomain.CurrentDomain.GetData(TabsKey) is not List<Dictionary<string, object?>> list)
            {
                return [];
            }

            lock (list)
            {
                return [.. list];
            }
        }

        /// <summary>
        /// An extra tab whose name equals a command section wins over that section here.
        /// </summary>
        private static Dictionary<string, object?>? ActiveExtraTab()
            => Tabs().FirstOrDefault(x => (string?)x["name"] == _activeTab);

        private static void OnTick()
        {
            try
            {
                // Edge detection: holding a key for three ticks toggles on the first tick only
                // (latch set), does nothing on the next two, and releasing both keys clears the
                // latch.
                var toggle = Input.IsPhysicalKeyPressed(ToggleKey) || Input.IsPhysicalKeyPressed(ToggleKey2);
                if (toggle && !_latch)
                {
                    _latch = true;
                    Toggle();
                }
                else if (!toggle)
                {
                    _latch = false;
                }

                RefreshCapabilitiesIfChanged();
            }
            catch (Exception ex)
            {
                // Only the message is logged and the exception is swallowed, so the next frame's
                // tick still runs.
                Log("tick error: " + ex.Message);
            }
        }

        /// <summary>Re-renders the active extra tab when its capability signature changes,
        /// checked at most every 400 ms.</summary>
        private static void RefreshCapabilitiesIfChanged()
        {
            // Bails out when the overlay is closed, or when no extra tab is active or its
            // signature entry is not a Func<string>.
            if (!IsOpen) return;
            var extra = ActiveExtraTab();
            if (extra is null || !extra.TryGetValue("signature", out var sigVal) || sigVal is not Func<string> fn) return;
            if (DateTime.UtcNow < _nextCapRefresh) return;
            // The 400 ms window is advanced before the signature is read, so a throwing or slow
            // signature is still called at most that often.
            _nextCapRefresh = DateTime.UtcNow.AddMilliseconds(400);
            if (fn() == _capSig) return;
            // The rebuild replaces every card, so the scroll offset is read first and written back
            // deferred, after the rebuild's queued node changes.
            var scroll = _cmdScroll is not null && GodotObject.IsInstanceValid(_cmdScroll) ? _cmdScroll.ScrollVertical : 0;
            RebuildCommandArea();
            if (_cmdScroll is not null && GodotObject.IsInstanceValid(_cmdScroll))
            {
                _cmdScroll.SetDeferred(ScrollContainer.PropertyName.ScrollVertical, scroll);
            }
        }

        // ---- UI ------------------------
        private static CanvasLayer? _canvas;
        private static RichTextLabel? _output;
        private static VBoxContainer? _cmdList;
        private static VBoxContainer? _tabRail;
        private static LineEdit? _search;
        /// <summary>
        /// True while a toggle key stays held, so one press toggles once.
        /// </summary>
        private static bool _latch;
        private static ScrollContainer? _cmdScroll;
        /// <summary>
        /// Backtick key, physical position; F8 is the alternative.
        /// </summary>
        private const Key ToggleKey = Key.Quoteleft;
        private const Key ToggleKey2 = Key.F8;

        private static readonly Color CCharcoal = new(0.07f, 0.075f, 0.09f);
        private static readonly Color CPanel = new(0.10f, 0.108f, 0.126f);
        private static readonly Color CGunmetal = new(0.15f, 0.16f, 0.185f);
        private static readonly Color CGunHover = new(0.205f, 0.22f, 0.255f);
        private static readonly Color CGunDown = new(0.09f, 0.098f, 0.115f);
        private static readonly Color CEdge = new(0.25f, 0.27f, 0.31f);
        /// <summary>
        /// Crimson accent marks the selected tab's border and the focused search box.
        /// </summary>
        private static readonly Color CCrimson = new(0.78f, 0.15f, 0.19f);
        private static readonly Color CCrimBg = new(0.30f, 0.085f, 0.105f);
        private static readonly Color CInk = new(0.86f, 0.88f, 0.92f);

        /// <summary>
        /// Open only while the canvas exists and has not been freed; Close also nulls it.
        /// </summary>
        private static bool IsOpen => _canvas is not null && GodotObject.IsInstanceValid(_canvas);

        public static void Toggle()
        {
            if (IsOpen)
            {
                Close();
                return;
            }

            Open();
        }

        /// <summary>
        /// Flat style with a uniform border width, corner radius and an 8-pixel content margin on
        /// every side.
        /// </summary>
        private static StyleBoxFlat Box(Color bg, Color border, int borderW, int radius)
        {
            var s = new StyleBoxFlat { BgColor = bg, BorderColor = border };
            s.SetBorderWidthAll(borderW);
            s.SetCornerRadiusAll(radius);
            s.SetContentMarginAll(8);
            return s;
        }

        private static void Open()
        {
            try
            {
                if (IsOpen)
                {
                    return;
                }

                // Refreshes the shared registry before any command list below is read.
                RenriMex.NativeKit.Shared.Refresh();
                var scene = Ascent.Engine.GameRoot.MainNode;
                if (scene is null)
                {
                    Log("open: GameRoot.MainNode is null");
                    return;
                }

                var vp = scene.GetViewport().GetVisibleRect().Size;
                // Layer 200 draws above canvas layers with lower numbers.
                _canvas = new CanvasLayer { Layer = 200, Name = "AshDevConsoleCanvas" };
                scene.AddChild(_canvas);

                // Full-screen dimmer whose Stop filter keeps clicks from reaching the game
                // beneath.
                var dim = new ColorRect { Color = new Color(0, 0, 0, 0.55f), MouseFilter = Control.MouseFilterEnum.Stop };
                dim.SetAnchorsPreset(Control.LayoutPreset.FullRect);
                _canvas.AddChild(dim);

                var ui = ToolsUiScale.Value;
                // Example at 1280x720: width 0.62×1280 = 793.6, inside 640–980; height 0.80×720 =
                // 576, inside 520–820; both then pass through Grow with the viewport size.
                var w = ToolsUiScale.Grow(Mathf.Clamp(vp.X * 0.62f, 640f, 980f), vp.X);
                var h = ToolsUiScale.Grow(Mathf.Clamp(vp.Y * 0.80f, 520f, 820f), vp.Y);
                // Centers the frame: at 1280x720 with those sizes, position is (243.2, 72).
                var frame = new Panel { Position = new Vector2((vp.X - w) / 2, (vp.Y - h) / 2), Size = new Vector2(w, h) };
                frame.AddThemeStyleboxOverride("panel", Box(CCharcoal, CEdge, 1, 8));
                _canvas.AddChild(frame);

                var dev = RenriMex.NativeKit.Shared.DevSession;
                var title = new Label { Text = dev ? "RenriMex Dev Dashboard" : "RenriMex Tools", Position = new Vector2(20 * ui, 14 * ui) };
                title.AddThemeFontSizeOverride("font_size", 22);
                title.AddThemeColorOverride("font_color", CInk);
                frame.AddChild(title);

                var gameDevMode = AoADevMode();
                var sub = new Label
                {
                    Text = (dev ? "Developer build · ` or F8 to close · AoA DevMode=" + (gameDevMode ? "ON" : "off")
                                : "Fix-it tools from your installed mods · ` or F8 to close"),
                    Position = new Vector2(21 * ui, 44 * ui)
                };
                sub.AddThemeFontSizeOverride("font_size", 12);
                sub.Modulate = new Color(1, 1, 1, 0.45f);
                frame.AddChild(sub);

                // Placed from the frame's right edge, so it follows the computed width.
                var close = new Button { Text = "Close", Position = new Vector2(w - 96 * ui, 14 * ui), Size = new Vector2(78 * ui, 30 * ui) };
                SkinButton(close, destructive: false);
                close.Pressed += Close;
                frame.AddChild(close);

                // Global inline search: an empty box shows that tab; text shows matched commands
                // across every tab, and clearing it restores the tab.
                _search = new LineEdit { PlaceholderText = "Search all commands…", Position = new Vector2(20 * ui, 72 * ui), Size = new Vector2(w - 40 * ui, 30 * ui) };
                _search.ClearButtonEnabled = true;
                _search.AddThemeStyleboxOverride("normal", Box(CPanel, CEdge, 1, 5));
                _search.AddThemeStyleboxOverride("focus", Box(CPanel, CCrimson, 1, 5));
                // Every edit rebuilds only the card area; the rail stays as it is.
                _search.TextChanged += _ => RebuildCommandArea();
                frame.AddChild(_search);

                // LEFT TAB RAIL — each tab name is also the section other mods declare commands under.
                var railW = Mathf.Min(190f * ui, w * 0.34f);
                // Card area starts below the search box (72 + 30 plus a 12 gap). With h = 576 and
                // scale 1, its height is 576 − 114 − 168 = 294.
                var areaY = 114f * ui;
                var areaH = h - areaY - 168f * ui; // actions + output below
                var rail = new ScrollContainer { Position = new Vector2(20 * ui, areaY), Size = new Vector2(railW, areaH) };
                rail.HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled;
                frame.AddChild(rail);
                _tabRail = new VBoxContainer { CustomMinimumSize = new Vector2(railW - 12 * ui, 0) };
                _tabRail.AddThemeConstantOverride("separation", 4);
                rail.AddChild(_tabRail);

                // MAIN PANEL: the command cards of the selected tab or the search results.
                var panel = new Panel
                {
                    Position = new Vector2(20 * ui + railW + 12 * ui, areaY),
                    Size = new Vector2(w - railW - 64 * ui, areaH)
                };
                panel.AddThemeStyleboxOverride("panel", Box(CPanel, CEdge, 1, 6));
                frame.AddChild(panel);

                _cmdScroll = new ScrollContainer { Position = new Vector2(8 * ui, 8 * ui), Size = new Vector2(panel.Size.X - 16 * ui, areaH - 16 * ui) };
                _cmdScroll.HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled;
                panel.AddChild(_cmdScroll);
                // This minimum width is the card width every builder reads back from _cmdList.
                _cmdList = new VBoxContainer { CustomMinimumSize = new Vector2(panel.Size.X - 32 * ui, 0) };
                _cmdList.AddThemeConstantOverride("separation", 6);
                _cmdScroll.AddChild(_cmdList);

                // BOTTOM STATUS PANEL — result/log.
                var logY = areaY + areaH + 12 * ui;
                // Status fills what is left: logY = 114 + 294 + 12 = 420, height = 576 − 420 − 16
                // = 140.
                var status = new Panel { Position = new Vector2(20 * ui, logY), Size = new Vector2(w - 40 * ui, h - logY - 16 * ui) };
                status.AddThemeStyleboxOverride("panel", Box(new Color(0.04f, 0.045f, 0.055f), CEdge, 1, 6));
                frame.AddChild(status);
                _output = new RichTextLabel { Position = new Vector2(10 * ui, 8 * ui), Size = new Vector2(status.Size.X - 20 * ui, status.Size.Y - 16 * ui) };
                _output.ScrollActive = true;
                // Keeps the newest status line in view as lines are appended.
                _output.ScrollFollowing = true;
                _output.FitContent = false;
                _output.BbcodeEnabled = true;
                _output.MouseFilter = Control.MouseFilterEnum.Pass;
                _output.AddThemeFontSizeOverride("normal_font_size", 12);
                status.AddChild(_output);

                // Rail and cards are built before the first SetStatus, which needs _output to
                // exist.
                BuildTabRail();
                RebuildCommandArea();
                SetStatus("ready — " + VisibleCommands().Count + " RenriMex command(s) across " + SectionCount() + " section(s).");
                Log($"opened ({VisibleCommands().Count} command(s)).");
            }
            catch (Exception ex)
            {
                // Close frees whatever part was built and nulls the fields, so the next toggle
                // starts from scratch.
                Log("open error: " + ex);
                Close();
            }
        }

        // ---- tab rail + grouped command cards -----

        /// <summary>Distinct command sections, in declaration order.</summary>
        private static string[] Sections() =>
            VisibleCommands().Select(c => (string)c["category"]).Distinct().ToArray();

        private static int SectionCount() => Sections().Length;

        /// <summary>Rebuilds the left rail: AoA first, then the extra tabs (registration order),
        /// then the command sections.</summary>
        private static void BuildTabRail()
        {
            // Old buttons are queued for freeing rather than removed now, so they stay in the tree
            // until the frame ends while the new ones are appended.
            _tabButtons.Clear();
            foreach (Node child in _tabRail!.GetChildren(false))
            {
                child.QueueFree();
            }

            // Order example: with one extra tab "Logs" and sections "World", "Units", the rail
            // reads AoA, Logs, World, Units.
            AddTab("AoA");
            foreach (var extra in Tabs())
            {
                AddTab((string)extra["name"]);
            }

            foreach (var s in Sections())
            {
                AddTab(s);
            }
        }

        private static void AddTab(string name)
        {
            var b = new Button { Text = name };
            b.CustomMinimumSize = new Vector2(0, 34);
            b.Alignment = HorizontalAlignment.Left;
            // The selected tab gets a crimson, hover-tinted box with a 4-pixel left border.
            var sel = name == _activeTab;
            var normal = Box(sel ? CGunHover : CGunmetal, sel ? CCrimson : CEdge, 1, 5);
            if (sel)
            {
                normal.BorderWidthLeft = 4; // section-selector accent
            }

            b.AddThemeStyleboxOverride("normal", normal);
            b.AddThemeStyleboxOverride("hover", Box(CGunHover, sel ? CCrimson : CEdge, 1, 5));
            b.AddThemeStyleboxOverride("pressed", Box(CGunDown, CEdge, 1, 5));
            b.AddThemeColorOverride("font_color", sel ? Colors.White : CInk);
            // The closure captures this tab's name; pressing it clears the search, then rebuilds
            // the rail so the highlight moves before the cards are rebuilt.
            b.Pressed += () =>
            {
                _activeTab = name;
                if (_search is not null)
                {
                    _search.Text = ""; // tabs and the global search are the same surface
                }

                BuildTabRail();
                RebuildCommandArea();
            };
            _tabRail!.AddChild(b);
            _tabButtons.Add(b);
        }

        /// <summary>The card area: the extra tab's own content when one is active, otherwise
        /// search results when the box has text, the AoA card for the AoA tab, or the selected
        /// section's command cards.</summary>
        private static void RebuildCommandArea()
        {
            // Called from ticks and search edits, so it does nothing once the overlay has been
            // closed.
            if (_cmdList is null || !GodotObject.IsInstanceValid(_cmdList))
            {
                return;
            }

            foreach (Node child in _cmdList.GetChildren(false))
            {
                child.QueueFree();
            }

            // Trimmed, so a box holding only spaces counts as empty.
            var q = (_search?.Text ?? "").Trim();
            var width = _cmdList.CustomMinimumSize.X;
            var extra = ActiveExtraTab();
            if (extra is not null)
            {
                // Extra tab: hand it a refresh trigger, let it render in place, and remember its
                // capability signature so the tick can tell when it changed.
                if (extra.TryGetValue("setRefresh", out var set) && set is Action<Action> hook)
                {
                    // The callback lets the tab force a poll on the next tick instead of waiting
                    // out the 400 ms window; a rebuild still only follows when the signature
                    // differs.
                    hook(() => _nextCapRefresh = DateTime.UtcNow);
                }

                // The tab receives the query itself, so the global search results are not built
                // while an extra tab is active.
                if (extra["render"] is Action<VBoxContainer, float, string> r)
                {
                    r(_cmdList, width, q);
                }

                // Recorded after rendering so the tick compares against what is now on screen; a
                // tab without a signature stores "".
                _capSig = extra.TryGetValue("signature", out var sigVal) && sigVal is Func<string> sig ? sig() : "";
                return;
            }

            // With no extra tab active, text in the box takes precedence over the selected tab.
            if (!string.IsNullOrEmpty(q))
            {
                BuildSearchResults(q, width);
            }
            else if (_activeTab == "AoA")
            {
                BuildAoASection(width);
            }
            else
            {
                BuildSectionCommands(_activeTab, width);
            }
        }

        /// <summary>The native AoA tab — two actions: the game's own Dev Menu and its Console
        /// (DevMode gates both buttons).</summary>
        private static void BuildAoASection(float width)
        {
            _cmdList!.AddChild(SectionHeader("Ascent of Ashes — native dev tools"));
            var devOn = AoADevMode();
            if (!devOn)
            {
                var hint = new Label { Text = "Game DevMode is OFF — enable it in Options ▸ General ▸ Dev Mode.\nButtons open the game's own tools once DevMode is on." };
                hint.AddThemeFontSizeOverride("font_size", 12);
                hint.Modulate = new Color(1, 1, 1, 0.55f);
                _cmdList.AddChild(hint);
            }

            // Both buttons are built either way but are disabled while the game's DevMode is off.
            AddActionButton(width, "Open AoA Dev Menu", "native bar: Console · Commands · Toggles · Instant Build",
                () => Ascent.UI.DevMenu.Open(), devOn, destructive: false);
            AddActionButton(width, "Open AoA Console", "the game's debug console window", OpenAoAConsole,
                devOn, destructive: false);
        }

        /// <summary>Command cards of one registered section, in declaration order.</summary>
        private static void BuildSectionCommands(string category, float width)
        {
            // An empty section still shows its header plus a "No commands" line.
            var section = VisibleCommands().Where(c => (string)c["category"] == category).ToArray();
            _cmdList!.AddChild(SectionHeader(category));
            if (section.Length == 0)
            {
                var none = new Label { Text = "No commands in this section." };
                none.Modulate = new Color(1, 1, 1, 0.55f);
                _cmdList.AddChild(none);
                return;
            }

            foreach (var cmd in section)
            {
                AddCommandButton(cmd, width, showGroup: false);
            }
        }

        /// <summary>Search mode: every matching action across all sections, plus the AoA
        /// section when its names match.</summary>
        private static void BuildSearchResults(string q, float width)
        {
            _cmdList!.AddChild(SectionHeader("Search: \"" + q + "\""));
            var hits = 0;
            // The AoA section appears when the query is a substring of one of three phrases: "dev"
            // or "con" match, but "aoa console" matches none. The whole section counts as one hit.
            var inAoA = "open aoa dev menu".Contains(q.ToLowerInvariant()) || "aoa".Contains(q.ToLowerInvariant())
                || "console".Contains(q.ToLowerInvariant());
            if (inAoA)
            {
                BuildAoASection(width);
                hits++;
            }

            foreach (var cmd in VisibleCommands())
            {
                // Matching runs over category, label and mod id together, so a mod's id finds all
                // its commands; results are prefixed with their section.
                var hay = (string)cmd["category"] + " " + (string)cmd["label"] + " " + (string)cmd["modId"];
                if (hay.ToLowerInvariant().Contains(q.ToLowerInvariant()))
                {
                    AddCommandButton(cmd, width, showGroup: true);
                    hits++;
                }
            }

            if (hits == 0)
            {
                var none = new Label { Text = "No matches." };
                none.Modulate = new Color(1, 1, 1, 0.55f);
                _cmdList.AddChild(none);
            }
        }

        /// <summary>A clickable command card (optionally prefixed with its section), run through
        /// its own action; the run reports on the bottom panel.</summary>
        private static void AddCommandButton(Dictionary<string, object?> cmd, float width, bool showGroup)
        {
            var cmdLabel = (string)cmd["label"];
            var action = cmd["action"] as Action;
            // In search results the card text reads "Category / Label".
            var label = showGroup ? (string)cmd["category"] + " / " + cmdLabel : cmdLabel;
            AddActionButton(width, label, subtitle: null, () =>
            {
                // Writes a start line and then a finish line; if the action throws, the finish
                // line is skipped and AddActionButton's handler prints a red line instead.
                SetStatus("[color=#8fd0ff]▶ " + cmdLabel + "[/color]");
                action?.Invoke();
                SetStatus("[color=#8fff9f]✓ ran " + cmdLabel + "[/color]  (" + DateTime.Now.ToString("HH:mm:ss") + ")");
            }, enabled: true, destructive: IsDestructive(cmdLabel));
        }

        /// <summary>AoA-style button with an optional explanation line under it.</summary>
        private static void AddActionButton(float width, string label, string? subtitle, Action action, bool enabled, bool destructive)
        {
            var b = new Button { Text = label };
            // Cards with a subtitle are 40 high instead of 34, and the subtitle appears both as
            // tooltip and as a dim line below.
            b.CustomMinimumSize = new Vector2(width, subtitle is null ? 34 : 40);
            b.Alignment = HorizontalAlignment.Left;
            b.Disabled = !enabled;
            SkinButton(b, destructive);
            if (subtitle is not null)
            {
                b.TooltipText = subtitle;
            }

            // Exceptions from the action become a red status line instead of leaving the Pressed
            // handler.
            b.Pressed += () =>
            {
                try
                {
                    action();
                }
                catch (Exception ex)
                {
                    SetStatus("[color=#ff8f8f]✗ " + label + ": " + ex.Message + "[/color]");
                }
            };
            _cmdList!.AddChild(b);
            if (subtitle is not null)
            {
                var under = new Label { Text = "   " + subtitle };
                under.AddThemeFontSizeOverride("font_size", 11);
                under.Modulate = new Color(1, 1, 1, 0.4f);
                _cmdList.AddChild(under);
            }
        }

        /// <summary>Commands that spawn, build or change game state get the crimson accent.</summary>
        private static bool IsDestructive(string label)
        {
            // Plain substring test on the lowercased label: "Rebuild roads" matches "build" and
            // "Clear fog" matches "clear", so both get the destructive skin.
            var l = (label ?? "").ToLowerInvariant();
            return l.Contains("spawn") || l.Contains("build") || l.Contains("destroy") || l.Contains("kill")
                   || l.Contains("delete") || l.Contains("wipe") || l.Contains("clear") || l.Contains("reset")
                   || l.Contains("damage");
        }

        /// <summary>The game's own DevMode setting (Options ▸ General ▸ Dev Mode), defensively.</summary>
        private static bool AoADevMode()
        {
            // Any null link or exception reads as off, so the AoA tab still renders with disabled
            // buttons.
            try
            {
                return Ascent.Engine.Settings.Active is not null
                    && Ascent.Engine.Settings.Active.GeneralSettings is not null
                    && Ascent.Engine.Settings.Active.GeneralSettings.DevMode;
            }
            catch { return false; }
        }

        /// <summary>Opens the game's Console window: opens the Dev Menu first when its console
        /// isn't set up yet, then calls the menu's own console handler.</summary>
        private static void OpenAoAConsole()
        {
            var devMenuType = typeof(Ascent.UI.DevMenu);
            // Reads the dev menu's non-public static Console field through reflection; when it is
            // null or missing, the menu is opened first before the console handler is looked up.
            var consoleField = devMenuType.GetField("Console", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic);
            var consoleObj = consoleField?.GetValue(null);
            if (consoleObj is null)
            {
                Ascent.UI.DevMenu.Open(); // the Console lifecycle lives under the Menu
            }

            var openConsole = devMenuType.GetMethod("OpenConsole", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic);
            if (openConsole is not null)
            {
                openConsole.Invoke(null, null);
                SetStatus("opened AoA Console");
            }
            else
            {
                // Reached when no non-public static OpenConsole method exists; only the menu may
                // have been opened.
                SetStatus("AoA Console entry not found (opened Dev Menu)");
            }
        }

        private static void SetStatus(string s)
        {
            try
            {
                if (_output is not null && GodotObject.IsInstanceValid(_output))
                {
                    _output.AppendText(s + "\n");
                    // Each call removes at most one oldest paragraph once the count passes 400, so
                    // a multi-line status can leave the count above that.
                    if (_output.GetParagraphCount() > 400)
                    {
                        _output.RemoveParagraph(0);
                    }
                }
            }
            catch
            {
            }

            // Always logged, so statuses from commands still reach the log while the overlay is
            // closed.
            Log(s);
        }

        private static void Close()
        {
            try
            {
                if (_canvas is not null && GodotObject.IsInstanceValid(_canvas))
                {
                    _canvas.QueueFree();
                }
            }
            catch
            {
            }

            // Fields are nulled even if freeing threw, so IsOpen turns false. _activeTab is kept,
            // so reopening shows the same tab.
            _canvas = null;
            _output = null;
            _cmdList = null;
            _cmdScroll = null;
            _tabRail = null;
            _search = null;
            _tabButtons.Clear();
            _capSig = "";
        }

        internal static string DisplayNameOf(string modId) => RenriMex.NativeKit.Shared.DisplayName(modId);

        internal static List<Dictionary<string, object?>> VisibleCommands() => RenriMex.NativeKit.Shared.VisibleCommands();

        /// <summary>
        /// Writes a time-stamped line to a file in the temp directory and to the Godot output; each
        /// sink has its own try, so one failing neither stops the other nor throws to the caller.
        /// </summary>
        internal static void Log(string m)
        {
            try
            {
                File.AppendAllText(Path.Combine(Path.GetTempPath(), "ashdevconsole.log"),
                    DateTime.Now.ToString("HH:mm:ss") + "  " + m + Environment.NewLine);
            }
            catch
            {
            }

            try
            {
                GD.Print("[Tools] " + m);
            }
            catch
            {
            }
        }
    }
}
