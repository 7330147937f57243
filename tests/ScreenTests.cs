/*
 * Checks the patched lobby and menu screens at eight players. Each test loads the plugin and
 * builds only the objects a screen touches, through Host, Screen and Ui, then reads private fields
 * with Traverse. The tests cover the friends-only lobby, the online select screen's boxes, circles
 * and team choice, and member boxes. They also cover colour checks, camera zoom, ability cards,
 * result images and the version tag written to the lobby.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using BoplEight;
using HarmonyLib;
using Steamworks;
using Steamworks.Data;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace BoplEight.Tests;

public class ScreenTests
{
    [Fact]
    public async Task CreateFriendLobby_MakesAFriendsOnlyLobbyForMaxPlayers_OrFailsWithoutOne()
    {
        Game.Load();
        SteamManager manager = Game.Host(0);

        Assert.True(await manager.CreateFriendLobby());
        Lobby lobby = manager.currentLobby;
        Assert.Equal(8, lobby.MaxMembers);
        Assert.Equal("1", lobby.GetData("accId"));
        Assert.Equal("1.0 [8P]", lobby.GetData("version"));
        Assert.True(lobby.FriendsOnly && lobby.Joinable);

        // Steam reported as invalid makes lobby creation fail, which must return false and log an
        // error.
        SteamClient.IsValid = false;
        Assert.False(await manager.CreateFriendLobby());
        Assert.Contains("[Error: Bopl Eight] Steam returned no lobby", Game.Log.ToString());
    }

    [Fact]
    public void OnlineSelectScreen_ClonesBoxesAndCirclesToMaxPlayers_AndPicksAFreeTeam()
    {
        Game.Load();
        SteamManager manager = Game.Host(3);
        manager.connectedPlayers.Add(new SteamConnection { id = SteamClient.SteamId, lobby_team = 0 });
        CharacterSelectHandler_online screen = Screen(out TeamSelector selector);
        // Even with box 3 shown, the four new boxes must start hidden.
        screen.networkPlayerBoxes[3].isVisible = true;

        screen.Start();

        Assert.Equal(8, screen.networkPlayerBoxes.Length);
        for (int i = 0; i < 8; i++)
        {
            var rect = screen.networkPlayerBoxes[i].GetComponent<RectTransform>();
            // Eight boxes are spread evenly from -300 to 300, 600 / 7 apart, so box 7 sits at 300,
            // and all shrink to 0.62.
            Assert.Equal(new Vector2(-300f + 600f * i / 7, 50f), rect.anchoredPosition);
            Assert.Equal(0.62f, rect.localScale.x);
        }

        Assert.All(screen.networkPlayerBoxes.Skip(4), box => Assert.False(box.isVisible));
        Assert.All(screen.networkPlayerBoxes.Skip(4), box => Assert.True(Traverse.Create(box).Field<bool>("choosingTextIsVisible").Value));
        Assert.Equal(8, screen.loadingCircles.Length);
        Assert.All(screen.loadingCircles.Skip(4), circle => Assert.False(circle.enabled));
        // The other members hold teams 1 to 3, so the local member's team 0 is free and is kept.
        Assert.Equal(0, selector.team);

        // The lobby is now owned by 900, not this user; with teams 0, 2 and 3 held, the asked-for
        // team 2 is expected to become 1, the lowest team nobody holds.
        manager.currentLobby = new Lobby(900UL, 8);
        manager.connectedPlayers[0].lobby_team = 0;
        screen = Screen(out selector);
        screen.characterSelectBox.playerInit.team = 2;
        screen.Start();
        Assert.Equal(1, selector.team);
    }

    [Fact]
    public void MemberBoxes_WidenTheirColours_AndGiveEachMemberAFreeTeam()
    {
        Game.Load();
        SteamManager manager = Game.Host(3);
        manager.currentLobby = new Lobby(101UL, 8);
        // All three members ask for team 5 in a lobby this user does not own.
        manager.connectedPlayers.ForEach(member => member.lobby_team = 5);
        var boxes = manager.connectedPlayers.Select(_ => new GameObject().AddComponent<CSBox_online>()).ToList();
        Traverse.Create(boxes[0]).Field("teamColors").SetValue(Game.Colors(4));

        for (int i = 0; i < 3; i++)
        {
            boxes[i].Init(manager.connectedPlayers[i]);
        }

        // Each member is expected to end on a different team, 0, 1 and 2 in Init order.
        Assert.Equal(new byte[] { 0, 1, 2 }, manager.connectedPlayers.Select(member => member.lobby_team));
        Assert.Equal(8, Traverse.Create(boxes[0]).Field<TeamColors>("teamColors").Value.teamColors.Length);
        // Team 9 is outside eight teams, and Update is expected to move it to 0.
        manager.connectedPlayers[2].lobby_team = 9;
        boxes[2].Update();
        Assert.Equal(0, manager.connectedPlayers[2].lobby_team);
    }

    [Fact]
    public void IsColorTaken_FreesTakenColoursOnlineFromFourMembers()
    {
        Game.Load();
        SteamManager manager = Game.Host(3);
        CharacterSelectHandler select = new GameObject().AddComponent<CharacterSelectHandler>();

        // With three members colour 1 counts as taken; from four members online it does not, and
        // offline it is taken again.
        Assert.True(select.IsColorTaken(1));
        manager.connectedPlayers.Add(new SteamConnection { id = 200UL });
        Assert.False(select.IsColorTaken(1));
        GameLobby.isOnlineGame = false;
        Assert.True(select.IsColorTaken(1));
    }

    [Fact]
    public void Camera_WidensItsZoomForMoreThanFourPlayers()
    {
        Game.Load();
        Game.Players(6);
        PlayerAverageCamera wide = new GameObject().AddComponent<PlayerAverageCamera>();
        wide.Start();
        Game.Players(4);
        PlayerAverageCamera stock = new GameObject().AddComponent<PlayerAverageCamera>();
        stock.Start();

        float Zoom(PlayerAverageCamera camera, string field) => Traverse.Create(camera).Field<float>(field).Value;
        // More than four players widen the maximum zoom by 1.4, the minimum by 1.05 and the extra
        // room to 1.5; four players keep 20, 5 and 1.
        Assert.Equal(20f * 1.4f, Zoom(wide, "MAX_ZOOM"), 4);
        Assert.Equal(5f * 1.05f, Zoom(wide, "MIN_ZOOM"), 4);
        Assert.Equal(1.5f, Zoom(wide, "extraZoomRoom"), 4);
        Assert.Equal((20f, 5f, 1f), (Zoom(stock, "MAX_ZOOM"), Zoom(stock, "MIN_ZOOM"), Zoom(stock, "extraZoomRoom")));
    }

    [Fact]
    public void AbilitySelect_TightensTheCardsDuringInit_AndRestoresTheSeparation()
    {
        Game.Load();
        Game.Players(8);
        HandleAbilitySelectUI select = new GameObject().AddComponent<HandleAbilitySelectUI>();

        select.Init();

        // With eight players the cards are expected 60 apart during Init, while Separation is back
        // to 120 afterwards.
        Assert.Equal(new[] { 0f, 60f, 120f }, select.cardX);
        Assert.Equal(120f, Traverse.Create(select).Field<float>("Separation").Value);
    }

    [Fact]
    public void ResultsScreen_HoldsAWinnerImageForEachPlayer()
    {
        Game.Load();
        Game.Players(6);
        CharacterStatsList results = new GameObject().AddComponent<CharacterStatsList>();
        Image[] stock = Enumerable.Range(0, 4).Select(i => Ui<Image>(new Vector2(100f * i, 0f))).ToArray();
        // The results screen starts with four images 100 apart from 0.
        Traverse.Create(results).Field("winnersOfDraw").SetValue(stock);

        results.OnEnable();

        Image[] images = Traverse.Create(results).Field<Image[]>("winnersOfDraw").Value;
        Assert.Equal(6, images.Length);
        Assert.All(images.Skip(4), image => Assert.False(image.gameObject.activeSelf));
        // The two added images start hidden and are placed 75 apart after the last stock one at
        // 300.
        Assert.Equal(new Vector2(375f, 0f), images[4].GetComponent<RectTransform>().anchoredPosition);
        Assert.Equal(new Vector2(450f, 0f), images[5].GetComponent<RectTransform>().anchoredPosition);
    }

    [Fact]
    public void VersionTag_IsAddedOnce_AndWrittenOnlyToALobbyThisUserOwns()
    {
        Game.Load();
        SteamManager manager = Game.Host(0);
        Constants.version = "1.0";
        printText text = new GameObject().AddComponent<printText>();
        text.Awake();

        Assert.Equal("1.0 [8P]", Constants.version);
        // Awake tags the bare version once and writes it to the lobby this user owns.
        Assert.Equal("1.0 [8P]", manager.currentLobby.GetData("version"));
        manager.currentLobby = new Lobby(900UL, 8);
        text.Awake();
        // A lobby owned by 900 must get no version data.
        Assert.Equal("", manager.currentLobby.GetData("version"));
    }

    private static T Ui<T>(Vector2 position) where T : Component, new()
    {
        // The position is set on a RectTransform added before T, so the returned component's
        // object already carries it.
        var gameObject = new GameObject("ui");
        gameObject.AddComponent<RectTransform>().anchoredPosition = position;
        return gameObject.AddComponent<T>();
    }

    /// <summary>The online select screen as the game builds it: four boxes, four circles, the local select box.</summary>
    private static CharacterSelectHandler_online Screen(out TeamSelector selector)
    {
        CharacterSelectHandler_online screen = new GameObject("screen").AddComponent<CharacterSelectHandler_online>();
        // Four boxes 200 apart from -300, the layout before the plugin widens them.
        screen.networkPlayerBoxes = Enumerable.Range(0, 4).Select(i => Ui<CSBox_online>(new Vector2(-300f + 200f * i, 50f))).ToArray();
        screen.loadingCircles = Enumerable.Range(0, 4).Select(i => Ui<Image>(default)).ToArray();
        screen.characterSelectBox = new GameObject("select").AddComponent<CharacterSelectBox>();
        selector = screen.characterSelectBox.gameObject.AddComponent<TeamSelector>();
        var selectables = new List<SelectableMonoBehaviour> { new GameObject().AddComponent<SelectableMonoBehaviour>(), selector };
        Traverse.Create(screen.characterSelectBox).Field("selectables").SetValue(selectables);
        return screen;
    }
}
