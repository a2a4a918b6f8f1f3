/*
 * Checks what the plug-in draws on menu screens through EngineLoop.drawn: its status label and the
 * lobby feedback link, whose click EngineLoop.click fakes by label text.
 */
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;

public sealed class StatusAndLobbyTests : World
{
    [Fact]
    public void Menu_screens_show_the_started_plugin_in_green_and_log_it_once()
    {
        plugin = Host.Load();
        EngineLoop.Step();
        // A second frame shows the label is drawn each frame but logged only once.
        EngineLoop.Step();
        Assert.Equal(("MAP VALUE OK", new Color(0x42 / 255f, 1f, 0x23 / 255f)), Assert.Single(EngineLoop.drawn));
        Assert.Single(Regex.Matches(log.ToString(), "MAP VALUE OK"));
        // Inside a level the status label is not drawn.
        SemiFunc.runIsLevel = true;
        EngineLoop.Step();
        Assert.Empty(EngineLoop.drawn);
    }

    [Fact]
    public void The_lobby_page_links_to_the_discord_invite()
    {
        plugin = Host.Load();
        new GameObject("Lobby Page", typeof(MenuPageLobby));
        EngineLoop.Step();
        Assert.Contains(EngineLoop.drawn, drawn => drawn.Text == "FEEDBACK ON DISCORD");
        EngineLoop.click = "FEEDBACK ON DISCORD";
        EngineLoop.Step();
        Assert.Equal("https://discord.gg/", Application.openedUrl);
    }
}
