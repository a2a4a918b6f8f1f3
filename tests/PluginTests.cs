/*
 * Drives the plug-in through the stubbed engine: each test loads it, often after Play starts a
 * level, steps frames with EngineLoop.Step, then checks the log, the HUD row, Harmony patch state
 * and the labels EngineLoop.drawn records.
 */
using System.Reflection;
using HarmonyLib;
using TMPro;
using MiteVik.MapMoneyCounter;
using UnityEngine;
using Xunit;

public sealed class PluginTests : World
{
    [Fact]
    public void Loads_and_shows_the_priced_loot_on_the_hud()
    {
        Play();
        // Both are priced by the plug-in's sweep; 1500.7 plus 2000 is 3500.7, shown as $3,500, so
        // the fraction is dropped rather than rounded.
        Host.Valuable(1500.7f);
        Host.Valuable(2000f);
        EngineLoop.Step();
        Assert.Contains("[Info   :Map Money Counter] Map Money Counter 0.1.3 loaded.", log.ToString());
        Assert.Equal("LOOT LEFT $3,500   |   EXTRACTED $0   |   VALUE LOST $0", Host.Row.GetParsedText());
    }

    [Fact]
    public void A_game_build_without_a_field_it_reads_leaves_the_counter_off()
    {
        var missing = new Harmony("tests.missing");
        // The prefix runs before each DeclaredField(Type, string) lookup made while loading; for
        // one field name it returns false, so the original is skipped and the lookup gives null,
        // as if the game lacked that field.
        missing.Patch(AccessTools.Method(typeof(AccessTools), nameof(AccessTools.DeclaredField), [typeof(Type), typeof(string)]),
            prefix: new(typeof(PluginTests), nameof(WithoutAbsorptions)));
        // Unpatched in finally so later tests get the real lookup even if loading throws.
        try { plugin = Host.Load(); }
        finally { missing.UnpatchSelf(); }
        EngineLoop.Step();
        Assert.Contains("Map Money Counter could not initialize", log.ToString());
        Assert.False(Harmony.HasAnyPatches("telvoza.mapmoneycounter"));
        Assert.Equal("MAP VALUE FAILED", Assert.Single(EngineLoop.drawn).Text);
    }

    static bool WithoutAbsorptions(string name) => name != "activeAbsorptions";

    [Fact]
    public void The_row_hides_with_the_hud_or_paused_time_and_samples_at_once_when_shown()
    {
        Play();
        var valuable = Host.Valuable(1000f);
        Assert.Equal("1,000 0 0", Totals(0.01f));
        HUD.instance.hidden = true;
        EngineLoop.Step(0.01f);
        Assert.False(Host.Row.gameObject.activeSelf);
        HUD.instance.hidden = false;
        Time.timeScale = 0f;
        EngineLoop.Step(0.01f);
        Assert.False(Host.Row.gameObject.activeSelf);
        Time.timeScale = 1f;
        // With time and the HUD back, 100 of damage moves 1,000 to 900 left and 100 lost, and a
        // 0.01 s step already shows it, so a reshown row samples at once.
        valuable.Damage(100f);
        Assert.Equal("900 0 100", Totals(0.01f));
        Assert.True(Host.Row.gameObject.activeSelf);
    }

    [Fact]
    public void A_new_canvas_gets_a_new_row_in_the_item_info_font()
    {
        Play();
        EngineLoop.Step();
        var first = Host.Row;
        new GameObject("HUD Canvas", typeof(RectTransform), typeof(HUDCanvas));
        EngineLoop.Step(0.25f);
        // Unity's bool conversion is false for a destroyed object, so the old row was dropped and
        // a new one built.
        Assert.False(first);
        Assert.True(Host.Row.gameObject.activeSelf);
        Assert.Same(ItemInfoUI.instance.GetComponent<TextMeshProUGUI>().font, Host.Row.font);
    }

    [Fact]
    public void Once_destroyed_it_patches_counts_and_draws_nothing()
    {
        Play();
        EngineLoop.Step();
        var row = Host.Row;
        UnityEngine.Object.Destroy(plugin.gameObject);
        EngineLoop.Step();
        Assert.False(row);
        Assert.False(Harmony.HasAnyPatches("telvoza.mapmoneycounter") || Harmony.HasAnyPatches("telvoza.mapmoneycounter.lobby"));
        Assert.Null(typeof(Plugin).GetField("tracker", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null));
        // Out of a level, with a lobby page present, a live plug-in would draw its status or link;
        // nothing drawn shows it stopped.
        SemiFunc.runIsLevel = false;
        new GameObject("Lobby Page", typeof(MenuPageLobby));
        EngineLoop.Step();
        Assert.Empty(EngineLoop.drawn);
    }
}
