/*
 * Drive the console started through the native bootstrap. They cover a single start, opening and
 * closing by key, and AoA buttons that follow the game's dev mode. Other mods' command sections
 * are checked for clicks, failures and dev-session filtering, along with search and the
 * escape-menu entry. The settings dialog is checked for apply, cancel and reset, plus the fog
 * switch across map changes and the UI scale clamp. Further checks cover in-place replacement in
 * the Shared command registry, capability fallbacks, and how NativeHost handles throwing tick
 * handlers and paced schedules.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Ascent.Engine;
using Ascent.Maps;
using Ascent.UI;
using Ascent.Worlds;
using Godot;
using RenriMex.NativeKit;
using Xunit;

namespace AshDevConsole.Tests;

public class NativeTests : GameTest
{
    /// <summary>
    /// Border colour the tests expect on dev-command buttons; player-command buttons must not have
    /// it.
    /// </summary>
    private static readonly Color Crimson = new(0.78f, 0.15f, 0.19f);

    private static NativeHost Mod(string id, string name) => new(id, "game mod loader", _ => { }, name);

    /// <summary>
    /// Null whenever the canvas is hidden, because Walk skips hidden subtrees.
    /// </summary>
    private static Node Overlay => Visible<CanvasLayer>().FirstOrDefault(c => c.Name == "AshDevConsoleCanvas");

    [Fact]
    public void PostLoad_StartsTheConsoleOnce_ThroughTheGameModLoader()
    {
        // Started twice, but the ready line must appear exactly once.
        StartNative();
        StartNative();

        var log = LogSince();
        Assert.Single(Regex.Matches(log, "Tools ready through the game mod loader"));
        Assert.Contains("[settings] ESC ▸ Mod Settings installed.", log);
        Assert.Contains("fog of war toggle installed", log);
    }

    [Fact]
    public void F8AndBacktick_OpenAndCloseTheOverlay_AsDoesItsCloseButton()
    {
        StartNative();
        Input.ParseInputEvent(new InputEventKey { PhysicalKeycode = Key.F8, Pressed = true });
        Frame(5); // a held key toggles once
        // Press sends another down while F8 is still held from above; the overlay stays open, so
        // that down does not toggle it again.
        Press(Key.F8);
        Assert.NotNull(Overlay);

        Press(Key.Quoteleft);
        Assert.Null(Overlay);

        Press(Key.Quoteleft);
        Click("Close");
        Assert.Null(Overlay);
    }

    [Fact]
    public void AoAButtons_FollowTheGamesDevMode()
    {
        StartNative();
        OpenOverlay("AoA");
        // Disabled and explained while the game's DevMode is off.
        Assert.True(Button("Open AoA Dev Menu").Disabled);
        Assert.True(Shows("Game DevMode is OFF"));

        Press(Key.F8);
        // Changed with the overlay closed; the tab is reopened afterwards to show the new state.
        Settings.Active.GeneralSettings.DevMode = true;
        OpenOverlay("AoA");
        Assert.False(Shows("Game DevMode is OFF"));
        Click("Open AoA Console");
        Assert.Contains(Visible<Node>(), n => n.Name == "DevConsole");
        Assert.Contains("opened AoA Console", Status);
    }

    [Fact]
    public void OtherModsCommands_ShowInTheirSection_RunOnAClick_AndReportAFailure()
    {
        var spawned = 0;
        var mod = Mod("test.raids", "Raids Mod");
        mod.AddDevCommand("Raids", "Spawn raider", () => spawned++);
        // Registered without a category and throwing on purpose, so the failure line can be
        // checked.
        mod.AddPlayerCommand(null, "Unstick pawns", () => throw new InvalidOperationException("no map"));
        StartNative();

        OpenOverlay("Raids");
        Click("Spawn raider");
        Assert.Equal(1, spawned);
        Assert.Contains("▶ Spawn raider", Status);
        Assert.Contains("✓ ran Spawn raider", Status);
        Assert.Equal(Crimson, ((StyleBoxFlat)Button("Spawn raider").GetThemeStylebox("normal")).BorderColor);

        Click("test.raids"); // no category: the mod's id is the section
        Assert.NotEqual(Crimson, ((StyleBoxFlat)Button("Unstick pawns").GetThemeStylebox("normal")).BorderColor);
        Click("Unstick pawns");
        Assert.Contains("✗ Unstick pawns: no map", Status);
    }

    [Fact]
    public void OutsideADevSession_OnlyPlayerCommandsShow()
    {
        // Ends the dev session for this test only; the next constructor sets it back to "1".
        Environment.SetEnvironmentVariable("RENRIMEX_DEV", null);
        var mod = Mod("test.raids", "Raids Mod");
        mod.AddDevCommand("Raids", "Spawn raider", () => { });
        mod.AddPlayerCommand("Raids", "Unstick pawns", () => { });
        StartNative();

        OpenOverlay("Raids");
        Assert.Null(Button("Spawn raider"));
        Assert.NotNull(Button("Unstick pawns"));
        Assert.True(Shows("RenriMex Tools"));
    }

    [Fact]
    public void Search_FindsCommandsAcrossSections_AndTheAoASection()
    {
        var mod = Mod("test.raids", "Raids Mod");
        mod.AddDevCommand("Raids", "Spawn raider", () => { });
        mod.AddDevCommand("Weather", "Raid storm", () => { });
        StartNative();
        OpenOverlay("AoA");

        // "RAID" matches labels in two categories, and the results are labelled "category /
        // label". AoA's own buttons stay hidden until the text matches them, as "console" does.
        Type("RAID");
        Assert.NotNull(Button("Raids / Spawn raider"));
        Assert.NotNull(Button("Weather / Raid storm"));
        Assert.Null(Button("Open AoA Console"));
        Type("console");
        Assert.NotNull(Button("Open AoA Console"));
        Type("nothing like it");
        Assert.True(Shows("No matches."));
    }

    [Fact]
    public void EscapeScreen_GetsModSettingsAboveReturn_OnceAndOnlyWithSettings()
    {
        StartNative();
        // With no settings registered, the pause menu must not offer Mod Settings.
        AppDomain.CurrentDomain.SetData("renrimex.native.settings", null);
        PauseMenu.Open();
        Assert.Null(Button("Mod Settings"));
        Click("Resume");

        Mod("test.tuning", "Tuning").AddToggle("fast", "Fast travel", false);
        PauseMenu.Open();
        // Opening twice still yields one entry, placed between Resume and Return.
        PauseMenu.Open();
        var buttons = Visible<BoxContainer>().Single(b => b.Name == "Buttons");
        Assert.Equal(["Resume", "RenriMexModSettings", "Return", "Quit"], buttons.GetChildren().Select(c => c.Name));
    }

    [Fact]
    public void ModSettings_AppliesEachKind_CancelDropsEdits_ResetRestoresDefaults()
    {
        var changed = 0;
        var mod = Mod("test.tuning", "Tuning");
        var fast = mod.AddToggle("fast", "Fast travel", false, onChanged: () => changed++);
        var speed = mod.AddSlider("speed", "Speed", 1, 5, 2, integral: true);
        var mode = mod.AddChoice("mode", "Mode", ["Easy", "Hard"], 0);
        StartNative();

        OpenSettings("Tuning");
        Click("Fast travel");
        // Integral slider: 3.6 shows and applies as 4 within the 1 to 5 range, whose default is 2.
        Visible<Slider>().Single().Value = 3.6;
        Assert.True(Shows("Speed   (4)"));
        Visible<OptionButton>().Single().Pick(1);
        Click("Apply");
        // Only the toggle has an onChanged callback, so the change count is 1.
        Assert.Equal((true, 4.0, 1, 1), (fast.Bool, speed.Number, mode.Index, changed));

        OpenSettings("Tuning");
        Click("Fast travel");
        // Cancel drops the unapplied edit, so the toggle stays true.
        Click("Cancel");
        Assert.True(fast.Bool);

        OpenSettings("Tuning");
        // Reset only changes the dialog; the values are stored on Apply.
        Click("Reset to defaults");
        Assert.False(Visible<CheckButton>().Single().ButtonPressed);
        Click("Apply");
        Assert.Equal((false, 2.0, 0), (fast.Bool, speed.Number, mode.Index));
    }

    [Fact]
    public void FogSwitch_TurnsFogOff_KeepsItOffAcrossTravel_AndRestoresIt()
    {
        StartNative();
        OpenSettings("RenriMex Tools");
        Click("Disable fog of war");
        Click("Apply");
        Assert.False(World.Active.ActiveMap.FogOfWar.IsEnabled);

        // A new map plus one frame: fog must stay off on the map just travelled to.
        World.Active.ActiveMap = new Map { Name = "Next" };
        Frame();
        Assert.False(World.Active.ActiveMap.FogOfWar.IsEnabled);

        OpenSettings("RenriMex Tools");
        Click("Disable fog of war");
        Click("Apply");
        Assert.True(World.Active.ActiveMap.FogOfWar.IsEnabled);
    }

    [Fact]
    public void UiScale_IsPulledFromOptics_ClampedEvery120Ticks_AndNaNFallsBackToOne()
    {
        Scale = 4f;
        Mod("renrimex.optics", "Optics").PublishCapability("renrimex.optics", "ui.text_scale", 1, () => Scale, 1f);
        StartNative();
        // A published 4 is read as 3 as soon as the console starts.
        Assert.Equal(3f, ToolsUiScale.Value);

        Scale = float.NaN;
        Frame(120);
        // After a NaN reading and the next 120-tick refresh, the scale falls back to 1.
        Assert.Equal(1f, ToolsUiScale.Value);
    }

    [Fact]
    public void Shared_ReRegisteringACommandReplacesItsRowInPlace()
    {
        var calls = new List<string>();
        Shared.RegisterDevCommand("test.mod", "Cat", "Do", () => calls.Add("first"), false);
        Shared.RegisterDevCommand("test.mod", "Cat", "Other", () => { }, false);
        // Re-registering "Do" keeps its first place ahead of "Other" and swaps in the new action.
        Shared.RegisterDevCommand("test.mod", "Cat", "Do", () => calls.Add("second"), false);

        var rows = Shared.VisibleCommands();
        Assert.Equal(["Do", "Other"], rows.Select(r => (string)r["label"]));
        ((Action)rows[0]["action"])();
        Assert.Equal(["second"], calls);
    }

    [Fact]
    public void NativeCapability_GivesTheFallbackForARejectedOrThrowingValue()
    {
        var host = Mod("test.sky", "Sky");
        var angle = 30;
        // The validator accepts only values below 90, the getter throws at 0, and the fallback is
        // -1.
        host.PublishCapability("test.sky", "sun.angle", 1, () => angle == 0 ? throw new InvalidOperationException() : angle, -1, v => v < 90);

        // 30 passes. At 120 the validator rejects the value and at 0 the getter throws, and both
        // still answer true with -1. A wrong version or a wrong value type answers false.
        Assert.True(host.TryQuery("test.sky", "sun.angle", 1, out int read));
        Assert.Equal(30, read);
        angle = 120;
        Assert.True(host.TryQuery("test.sky", "sun.angle", 1, out read));
        Assert.Equal(-1, read);
        angle = 0;
        Assert.True(host.TryQuery("test.sky", "sun.angle", 1, out read));
        Assert.Equal(-1, read);
        Assert.False(host.TryQuery("test.sky", "sun.angle", 2, out read));
        Assert.False(host.TryQuery("test.sky", "sun.angle", 1, out string _));
    }

    [Fact]
    public void NativeHost_LogsAThrowingTickHandler_AndRunsTheRest_AndPacesSchedules()
    {
        var log = new List<string>();
        var host = new NativeHost("test.ticks", "game mod loader", log.Add, "Ticks");
        var ticks = 0;
        var paced = 0;
        // Registered before the counter, yet the counter still runs every frame.
        host.OnGameTick(() => throw new InvalidOperationException("boom"));
        host.OnGameTick(() => ticks++);
        host.ScheduleEvery(3, () => paced++);

        Frame(6);
        // Over 6 frames the counter hits 6 and the every-3 schedule runs twice, while the thrower
        // logs "boom" once per frame.
        Assert.Equal((6, 2), (ticks, paced));
        Assert.Equal(6, log.Count(l => l.Contains("boom")));
    }
}
