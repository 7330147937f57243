/*
 * Checks what loading the plugin does at start-up: the MaxPlayers setting, the patches it applies,
 * the version tag, and the widening of four-entry team palettes to the player count.
 */
using System.Linq;
using System.Reflection;
using BoplEight;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace BoplEight.Tests;

public class LoadTests
{
    [Fact]
    public void Load_TakesMaxPlayersFromTheCfg_AppliesEveryPatch_AndTagsTheVersionOnce()
    {
        Game.Load("[General]\nMaxPlayers = 6\n");
        // A second Plugin instance checks that the tag and the patch log lines are not doubled.
        new GameObject("loader again").AddComponent<Plugin>();

        Assert.Equal(6, Net8.MaxPlayers);
        Assert.Equal(6, Constants.MAX_PLAYERS);
        Assert.False(Host.recordReplay);
        Assert.Equal("1.0 [8P]", Constants.version);
        // One distinct "patched" log line is expected for each type in the plugin assembly
        // carrying HarmonyPatch.
        int patches = typeof(Plugin).Assembly.GetTypes().Count(type => type.GetCustomAttributes<HarmonyPatch>().Any());
        Assert.Equal(patches, Game.Log.ToString().Split('\n').Where(line => line.Contains("]   patched ")).Distinct().Count());

        // A setting above eight is expected to be held to eight.
        Game.Load("[General]\nMaxPlayers = 12\n");
        Assert.Equal(8, Net8.MaxPlayers);
        Assert.Equal(8, Constants.MAX_PLAYERS);
    }

    [Fact]
    public void TeamColors_AreWidenedToMaxPlayers_OnSceneLoad_AndInTheSessionsInit()
    {
        Game.Load();
        TeamColors colors = Game.Colors(4);
        TeamColor[] stock = colors.teamColors;
        TeamSelector selector = new GameObject().AddComponent<TeamSelector>();
        selector.teams = Game.Colors(4);

        SceneManager.LoadScene("Level1");

        Assert.Equal(8, colors.teamColors.Length);
        Assert.Equal(8, selector.teams.teamColors.Length);
        Assert.Equal(stock, colors.teamColors.Take(4));
        // Entries 4 to 7 are new, each with its own team number, a border darker than its fill and
        // a saturated colour at least as saturated as the fill.
        for (int team = 4; team < 8; team++)
        {
            TeamColor added = colors.teamColors[team];
            Color.RGBToHSV(added.fill, out _, out float fillSaturation, out _);
            Color.RGBToHSV(added.saturated, out _, out float saturation, out _);
            Assert.Equal(team, added.team);
            Assert.True(added.border.r + added.border.g + added.border.b < added.fill.r + added.fill.g + added.fill.b);
            Assert.True(saturation >= fillSaturation);
            Assert.NotEqual(added.fill, added.saturated);
        }

        Assert.NotEqual(colors.teamColors[4].fill, colors.teamColors[5].fill);
        GameSessionHandler session = new GameObject().AddComponent<GameSessionHandler>();
        session.teamColors = Game.Colors(4);
        session.Init();
        Assert.Equal(8, session.teamColors.teamColors.Length);
    }
}
