/*
 * Start the console through the RenriMex loader adapter and the native bootstrap in both orders,
 * checking which route logs that it is ready and which one stands down. They also check that
 * loader-registered commands and settings reach the overlay and the settings dialog, and that
 * capabilities pass between LoaderHost and NativeHost in both directions. The Capabilities tab is
 * checked for its chain, filter, disable and reset, a failed override save, and a faulting
 * provider. Tooling result events must turn into status lines.
 */
using System;
using System.IO;
using System.Linq;
using Godot;
using RenriMex.ModLoader;
using RenriMex.NativeKit;
using Xunit;

namespace AshDevConsole.Tests;

public class LoaderTests : GameTest
{
    [Fact]
    public void Loader_StartsTheConsole_AndTheGameLoadersCopyStandsDown()
    {
        // Loader first, native second: the game loader's copy must find the console already
        // running and stand down.
        StartLoader();
        StartNative();

        var log = LogSince();
        Assert.Contains("Tools ready through the RenriMex loader", log);
        Assert.Contains("already started through the RenriMex loader; the copy loaded through the game mod loader stands down.", log);
    }

    [Fact]
    public void WhileTheNativeCoreRuns_TheLoaderAddsOnlyTheCapabilitiesTab()
    {
        // Native first: the loader must not report readiness again, yet still add the Capabilities
        // tab.
        StartNative();
        StartLoader();
        Assert.DoesNotContain("Tools ready through the RenriMex loader", LogSince());

        OpenOverlay("Capabilities");
        Assert.True(Shows("game.tick"));
    }

    [Fact]
    public void LoaderModsCommandsAndSettings_ReachTheOverlayAndTheDialog()
    {
        var healed = 0;
        var changed = 0;
        var mod = new ModContext("test.medic", "Medic");
        mod.AddDevCommand("Medic", "Heal all", () => healed++);
        // Default off, no extra argument, and a callback that counts changes.
        var revive = mod.AddToggle("revive", "Auto revive", false, null, () => changed++);
        StartLoader();

        OpenOverlay("Medic");
        Click("Heal all");
        Assert.Equal(1, healed);
        Assert.Contains("✓ ran Heal all", Status);

        // Closes the overlay before the pause menu is opened.
        Press(Key.F8);
        OpenSettings("Medic");
        Click("Auto revive");
        Click("Apply");
        // After Apply the toggle reads true and its change callback has run exactly once.
        Assert.Equal((true, 1), (revive.Bool, changed));
    }

    [Fact]
    public void LoaderCapability_IsReadByAnotherMod_AndByTheUiScale_AndALoaderModReadsTheBridge()
    {
        // Set before the loader starts, so the first read already sees 2.
        Scale = 2f;
        StartLoader();
        new LoaderHost(new ModContext("renrimex.optics", "Optics"))
            .PublishCapability("renrimex.optics", "ui.text_scale", 1, () => Scale, 1f, unit: "x");

        // A NativeHost reads the value that was published through a LoaderHost.
        Assert.True(new NativeHost("test.reader", "game mod loader", _ => { }, "Reader").TryQuery("renrimex.optics", "ui.text_scale", 1, out float read));
        Assert.Equal(2f, read);
        // 120 frames give the console's periodic scale refresh time to pick up the published 2.
        Frame(120);
        Assert.Equal(2f, ToolsUiScale.Value);

        // The reverse direction: a LoaderHost mod reads a value that a NativeHost published.
        new NativeHost("test.sky", "game mod loader", _ => { }, "Sky").PublishCapability("test.sky", "season", 1, () => "winter", "");
        Assert.True(new LoaderHost(new ModContext("test.farm", "Farm")).TryQuery("test.sky", "season", 1, out string season));
        Assert.Equal("winter", season);
    }

    [Fact]
    public void CapabilitiesTab_ShowsTheChain_Filters_DisablesResetsAndWarns()
    {
        StartLoader();
        // Provider test.sun answers under the test.sky namespace with a live value of 30 and a
        // fallback of -1.0.
        new LoaderHost(new ModContext("test.sun", "Sun")).PublishCapability("test.sky", "sun.angle", 1, () => 30.0, -1.0, unit: "deg");
        var dial = new ModContext("test.sundial", "Sundial");
        // This query is what lists test.sundial as a consumer in the tab.
        dial.TryQuery(new CapabilityRequest("test.sky", "sun.angle", 1), out double angle, out _);

        OpenOverlay("Capabilities");
        // Upper-case text finds the row through its consumer id, so the filter ignores case and
        // covers consumers.
        Type("SUNDIAL");
        Assert.True(Shows("test.sky/sun.angle v1"));
        Assert.True(Shows("answer: test.sun  (live provider)"));
        Assert.True(Shows("consumers: test.sundial"));
        Type("no such capability");
        Assert.False(Shows("test.sky/sun.angle v1"));
        Assert.True(Shows("Nothing matches"));

        Type("sun.angle");
        Click("Disable");
        Assert.True(Shows("disabled · overridden"));
        Assert.NotNull(Button("Enable"));
        dial.TryQuery(new CapabilityRequest("test.sky", "sun.angle", 1), out angle, out _);
        // While disabled, the query gets the fallback -1.0 instead of the live 30.
        Assert.Equal(-1.0, angle);

        Click("Reset");
        Assert.NotNull(Button("Disable"));
        dial.TryQuery(new CapabilityRequest("test.sky", "sun.angle", 1), out angle, out _);
        Assert.Equal(30.0, angle);

        var path = WorldStateBroker.Instance.OverridesPath;
        // The broker outlives each test because the constructor does not reset it. The finally
        // block therefore restores the path and clears the override, so later tests see the live
        // provider.
        WorldStateBroker.Instance.OverridesPath = Path.GetTempPath(); // a folder: the write fails
        try
        {
            Click("Disable");
            Assert.True(Shows("Could not save the override for test.sun"));
        }
        finally
        {
            WorldStateBroker.Instance.OverridesPath = path;
            WorldStateBroker.Instance.ResetOverrides(new CapabilityId("test.sky", "sun.angle", 1));
        }
    }

    [Fact]
    public void CapabilitiesTab_ShowsAFaultingProviderWithoutAToggle_AndTheFallback()
    {
        StartLoader();
        // A provider whose getter always throws, with a fallback of 0.
        new LoaderHost(new ModContext("test.broken", "Broken")).PublishCapability<int>("test.sky", "moon.phase", 1, () => throw new InvalidOperationException("no moon"), 0);
        new ModContext("test.tides", "Tides").TryQuery(new CapabilityRequest("test.sky", "moon.phase", 1), out int phase, out _);

        OpenOverlay("Capabilities");
        Type("moon.phase");
        Assert.True(Shows("provider fell back"));
        Assert.True(Shows("faulted"));
        // A faulting provider gets no Disable button.
        Assert.Null(Button("Disable"));
        Assert.True(Shows("test.tides  works better with  test.broken"));
        Assert.True(Shows("provider test.broken threw InvalidOperationException: no moon"));
    }

    [Fact]
    public void ToolingResultEvents_BecomeStatusLines()
    {
        StartLoader();
        Press(Key.F8);
        // Published while the overlay is open, so the event shows in its status line.
        new ModContext("test.tooling", "Tooling").Publish("renrimex.tooling.result", "build finished");
        Assert.Contains("build finished", Status);
    }
}
