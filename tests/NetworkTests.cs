/*
 * Drives the patched networking for seats 5 to 8 with fake Steam members. For each start, the host
 * sends each member one extra 64-byte packet: the tag B8P1, the sequence number at byte 4, the
 * count of filled extra seats at byte 6, then 13 bytes per seat, each opening with an eight-byte
 * Steam id at 8, 21, 34 and 47. Clients read that packet into Net8.ExtraSlots and build their
 * players and clients from those seats. Inputs for the extra seats are queued per frame in
 * Net8.ExtraInputs, and spawning and per-level abilities are also checked.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BoplEight;
using BoplFixedMath;
using HarmonyLib;
using Steamworks;
using Steamworks.Data;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace BoplEight.Tests;

public class NetworkTests
{
    [Fact]
    public void HostGame_SendsSeatsFiveToEightToEveryMember_AndTheNextLevelSendsThemAgain()
    {
        Game.Load();
        SteamManager host = Game.Host(7);

        host.HostGame();

        // Every member, seven here, gets exactly one packet from a single HostGame.
        Assert.All(host.connectedPlayers, member => Assert.Single(member.connection.Sent));
        byte[] packet = host.connectedPlayers[0].connection.Sent[0];
        Assert.Equal(64, packet.Length);
        Assert.Equal("B8P1", System.Text.Encoding.ASCII.GetString(packet, 0, 4));
        Assert.Equal(SteamManager.startParameters.seqNum, BitConverter.ToUInt16(packet, 4));
        Assert.Equal(4, packet[6]);
        // Four extra seats are filled, the first holding member 104, since members take seats from
        // 2 on.
        Assert.Equal(104UL, BitConverter.ToUInt64(packet, 8));
        // Clearing the slots before reading shows that ReadExtraPacket fills them from the bytes
        // alone.
        Array.Clear(Net8.ExtraSlots);
        Net8.ReadExtraPacket(packet);
        for (int i = 0; i < 4; i++)
        {
            SteamConnection member = host.connectedPlayers[3 + i];
            StartSlot slot = Net8.ExtraSlots[i];
            Assert.Equal((member.id.Value, member.lobby_color, member.lobby_team), (slot.SteamId, (int)slot.Color, slot.Team));
            Assert.Equal((member.lobby_ability1, member.lobby_ability2, member.lobby_ability3), (slot.Ability1, slot.Ability2, slot.Ability3));
        }

        Player fifth = Game.Player(5);
        fifth.Abilities.AddRange(new[] { host.abilityIcons.sprites[3].associatedGameObject, host.abilityIcons.sprites[0].associatedGameObject });
        PlayerHandler.Get().SetPlayerList(new List<Player> { fifth });
        // HostNextLevel is expected to stamp the current sequence number, 41, into the packet it
        // sends again.
        SteamManager.startParameters.seqNum = 41;
        host.HostNextLevel();

        byte[] next = host.connectedPlayers[6].connection.Sent[1];
        Assert.Equal(41, BitConverter.ToUInt16(next, 4));
        // Bytes 18 to 20 are the first seat's abilities: player 5 holds icons 3 and 0, and the
        // missing third is sent as 0.
        Assert.Equal(new byte[] { 3, 0, 0 }, next.Skip(18).Take(3));
    }

    [Fact]
    public void HostGame_ClearsTheSeatsOfMembersWhoLeft()
    {
        Game.Load();
        SteamManager host = Game.Host(7);
        host.HostGame();
        // Dropping members 5 to 7 leaves ids 101 to 104, so only seat 5 stays filled.
        host.connectedPlayers.RemoveRange(4, 3);

        host.HostGame();

        byte[] packet = host.connectedPlayers[0].connection.Sent[1];
        Assert.Equal(1, packet[6]);
        Assert.Equal(104UL, BitConverter.ToUInt64(packet, 8));
        // The three other seat ids must be zeroed rather than kept from the first packet.
        Assert.All(new[] { 21, 34, 47 }, offset => Assert.Equal(0UL, BitConverter.ToUInt64(packet, offset)));
    }

    [Fact]
    public void OnMessage_TakesTheOwnersExtrasPacket_DropsAnyoneElses_AndPassesOtherMessages()
    {
        Game.Load();
        SteamManager host = Game.Host(7);
        host.HostGame();
        byte[] packet = host.connectedPlayers[0].connection.Sent[0];
        var socket = new SteamSocket();

        Array.Clear(Net8.ExtraSlots);
        // 102 is a member, not the lobby owner, so its packet must leave the slots empty and be
        // logged.
        Game.Receive(socket, 102UL, packet);
        Assert.All(Net8.ExtraSlots, slot => Assert.Equal(0UL, slot.SteamId));
        Assert.Contains("Ignored an 8P start-extras packet", Game.Log.ToString());

        Game.Receive(socket, SteamClient.SteamId, packet);
        Assert.Equal(new[] { 104UL, 105UL, 106UL, 107UL }, Net8.ExtraSlots.Select(slot => slot.SteamId));
        // An extras packet that is taken is not handed on to the game's own receive queue.
        Assert.Empty(socket.Received);

        Game.Receive(socket, SteamClient.SteamId, new byte[10]);
        // A short message and a 64-byte one without the tag both pass through untouched.
        Game.Receive(socket, SteamClient.SteamId, new byte[64]);
        Assert.Equal(new[] { 10, 64 }, socket.Received.Select(message => message.Length));
    }

    [Fact]
    public void InitNetworkClient_SeatsEachMember_AndResetsTheExtraInputs()
    {
        Game.Load();
        SteamManager manager = Game.Host(3);
        // Seats 1 to 3 come from the start request, here 900, 101 and this user, and seats 5 and 8
        // come from the slots.
        SteamManager.startParameters = new StartRequestPacket { nrOfPlayers = 8, p1_id = 900UL, p2_id = 101UL, p3_id = SteamClient.SteamId };
        Net8.ExtraSlots[0].SteamId = 102UL;
        Net8.ExtraSlots[3].SteamId = 103UL;
        Net8.ExtraInputs.Enqueue(default);

        manager.InitNetworkClient();

        var host = Traverse.Create(SteamManager.networkClientHandle);
        Assert.Same(manager.networkClient, SteamManager.networkClientHandle);
        Assert.Equal(3, host.Field<int>("localPlayerId").Value);
        // Each member gets a client for its seat: 101 for 2, 102 for 5 and 103 for 8, while this
        // user, in seat 3, is the local player.
        Assert.Equal(new[] { 2, 5, 8 }, host.Field<List<Client>>("clients").Value.Select(client => client.PlayerId));
        // Inputs queued before this start are dropped.
        Assert.Empty(Net8.ExtraInputs);
    }

    [Fact]
    public void ForceStartGame_BuildsThePlayersFromTheSeats_AndLoadsTheLevelOnce()
    {
        Game.Load();
        SteamManager manager = Game.Host(5);
        manager.HostGame();
        // Slots are overwritten after HostGame so that out-of-range values reach the client path:
        // team 12, colour 5 and ability 9.
        Net8.ExtraSlots[0] = new StartSlot { SteamId = 104UL, Color = 5, Team = 12, Ability1 = 2 };
        Net8.ExtraSlots[1] = new StartSlot { SteamId = 105UL, Ability1 = 1, Ability2 = 9, Ability3 = 3 };
        CharacterSelectHandler_online.localPlayerInit = new PlayerInit { usesKeyboardMouse = true, keybindOverride = "keys" };
        SteamManager.startParameters.p1_ability1 = 4;
        // The palette has only four colours, and seat 6's colour 5 is expected to land on entry 1.
        var palette = new PlayerColors { playerColors = Enumerable.Range(0, 4).Select(_ => new PlayerColor { playerMaterial = new Material() }).ToArray() };
        var scenes = new List<string>();
        SceneManager.sceneLoaded += (scene, mode) => scenes.Add(scene.name);
        WinnerTriangleCanvas.HasBeenSpawned = false;

        CharacterSelectHandler_online.ForceStartGame(palette);
        CharacterSelectHandler_online.ForceStartGame(palette);

        List<Player> players = PlayerHandler.Get().PlayerList();
        Assert.Equal(new[] { 1, 2, 3, 4, 5, 6 }, players.Select(player => player.Id));
        Assert.Equal(SteamClient.SteamId.Value, players.Single(player => player.IsLocalPlayer).steamId.Value);
        Assert.True(players[0].UsesKeyboardAndMouse);
        Assert.Equal("keys", players[0].CustomKeyBinding);
        // Team 12 is out of range for eight players and is expected to come out as 7.
        Assert.Equal(7, players[4].Team);
        Assert.Same(palette.playerColors[1].playerMaterial, players[4].Color);
        // Ability 9 has no icon among the six and is expected to be left out, keeping two of the
        // three.
        Assert.Equal(new[] { "ability1", "ability3" }, players[5].Abilities.Select(ability => ability.name));
        Assert.Equal(2, players[5].AbilityIcons.Count);
        Assert.Equal(new[] { "Level1", "winnerTriangle", "Level1" }, scenes);

        SteamManager.startParameters = new StartRequestPacket { nrOfPlayers = 2, nrOfAbilites = 3 };
        Array.Clear(Net8.ExtraSlots);
        // Two players and no seats leave nobody valid, so the old player list must remain and an
        // error must be logged.
        CharacterSelectHandler_online.ForceStartGame(palette);
        Assert.Same(players, PlayerHandler.Get().PlayerList());
        Assert.Contains("No valid players were present", Game.Log.ToString());
    }

    [Fact]
    public void SpawnPlayers_PlacesMoreThanFourPlayersByTeam_AndLeavesFourToTheGame()
    {
        Game.Load();
        GameSessionHandler level = Level();
        // Six players on teams 0, 0, 1, 2, 3 and 4, so two share the first corner and team 4 has
        // no corner of its own.
        var players = new[] { 0, 0, 1, 2, 3, 4 }.Select((team, i) => Game.Player(i + 1, team)).ToList();
        players.ForEach(player => player.Abilities.Add(level.PlayerPrefab.gameObject));
        players[0].IsLocalPlayer = true;
        var random = new GameObject("random").AddComponent<RandomAbility>();
        random.abilityIcons = Game.Icons(1);
        // Player 3 holds a random ability that spawning is expected to replace with the single
        // icon's object and sprite.
        players[2].Abilities.Add(random.gameObject);
        players[2].AbilityIcons.AddRange(new[] { new Sprite(), new Sprite() });
        PlayerHandler.Get().SetPlayerList(players);

        level.SpawnPlayers();

        SlimeController[] controllers = Traverse.Create(level).Field<SlimeController[]>("slimeControllers").Value;
        Assert.Equal(new[] { 1, 2, 3, 4, 5, 6 }, controllers.Select(controller => controller.playerNumber));
        Vec2[] at = controllers.Select(controller => controller.GetComponent<FixTransform>().position).ToArray();
        Assert.Equal(Point(0, 0), at[0]);
        // Player 1's teammate is expected 2 left and 1 down from the corner, and player 6, on team
        // 4, at about (2.121, 2.121), which is 3 from the origin on the diagonal.
        Assert.Equal(Point(-2, -1), at[1]);
        Assert.Equal(Point(10, 0), at[2]);
        Assert.Equal(3 / Math.Sqrt(2), (double)at[5].x, 6);
        Assert.Equal((double)at[5].x, (double)at[5].y, 6);
        Assert.Equal("ability0", players[2].CurrentAbilities[1].name);
        Assert.Same(random.abilityIcons.sprites[0].sprite, players[2].AbilityIcons[1]);
        Assert.All(controllers, controller => Assert.Equal(3, controller.AbilityReadyIndicators.Length));
        // Player 6's ready indicators take the fill of team 4.
        Assert.All(controllers[5].AbilityReadyIndicators, indicator => Assert.Equal(level.teamColors.teamColors[4].fill, indicator.color));
        // Only the local player, number 1, gets a spawned InputUpdater besides the prefab.
        Assert.Equal(1, UnityEngine.Resources.FindObjectsOfTypeAll<InputUpdater>().Count(updater => updater.playerId == 1 && updater != level.InputUpdaterPrefab));

        // With four players the spawning is left to the game, which here puts player 2 on the
        // first spawn point.
        PlayerHandler.Get().SetPlayerList(players.Take(4).ToList());
        level.SpawnPlayers();
        Assert.Equal(Point(0, 0), Traverse.Create(level).Field<SlimeController[]>("slimeControllers").Value[1].GetComponent<FixTransform>().position);
    }

    [Fact]
    public void ExtraInputs_AreQueuedPerBufferedFrame_AndGivenToPlayersFiveToEightEachTick()
    {
        Game.Load();
        Game.Players(8);
        var clients = new List<Client> { new Client(2, null), new Client(5, null), new Client(6, null) };
        var host = new Host();
        // Clients for seats 2, 5 and 6 with 7 passed as the local seat, whose frames come from
        // sentPacketHistory; the buttons carry the seat number so each player's input can be told
        // apart.
        host.Init(clients, 7, 0, 2, false);
        for (ushort frame = 1; frame <= 3; frame++)
        {
            clients.ForEach(client => client.inputHistory.Enqueue(new InputPacket { seqNumber = frame, buttons = (byte)client.PlayerId }));
            Traverse.Create(host).Field<Queue<InputPacket>>("sentPacketHistory").Value.Enqueue(new InputPacket { seqNumber = frame, buttons = 7 });
        }

        host.ProcessNetworkPackets();
        for (int tick = 0; tick < 3; tick++)
        {
            Updater.TickSimulation();
        }

        Player Get(int id) => PlayerHandler.Get().GetPlayer(id);
        Get(5).networkInput = default;
        // After the three buffered frames have run and player 5 is cleared, one more tick is
        // expected to set frame 3 on seats 5, 6 and 7 and leave seat 2 untouched.
        Updater.TickSimulation();
        Assert.Equal(new InputPacket { seqNumber = 3, buttons = 5 }, Get(5).networkInput);
        Assert.Equal(new InputPacket { seqNumber = 3, buttons = 6 }, Get(6).networkInput);
        Assert.Equal(new InputPacket { seqNumber = 3, buttons = 7 }, Get(7).networkInput);
        Assert.Equal(default, Get(2).networkInput);
        Net8.ExtraInputs.Enqueue(default);
        // Calling Init again drops whatever is queued.
        host.Init(clients, 1, 0, 2, false);
        Assert.Empty(Net8.ExtraInputs);
    }

    [Fact]
    public void ForceLoadNextLevel_GivesPlayersFiveToEightTheirSeatsAbilities()
    {
        Game.Load();
        SteamManager manager = Game.Host(7);
        manager.HostGame();
        Game.Players(8);

        manager.ForceLoadNextLevel();

        for (int seat = 5; seat <= 8; seat++)
        {
            // Seat s belongs to member s - 2, so seat 5 is member 104 with abilities 4, 4 and 1.
            SteamConnection member = manager.connectedPlayers[seat - 2];
            var expected = new[] { member.lobby_ability1, member.lobby_ability2, member.lobby_ability3 }.Select(index => "ability" + index);
            Assert.Equal(expected, PlayerHandler.Get().GetPlayer(seat).Abilities.Select(ability => ability.name));
        }
    }

    private static Vec2 Point(float x, float y) => new Vec2((Fix)x, (Fix)y);

    /// <summary>A level with four spawn points at the corners of a 10 by 10 square, teammates 2 apart.</summary>
    private static GameSessionHandler Level()
    {
        GameSessionHandler level = new GameObject("level").AddComponent<GameSessionHandler>();
        level.teamColors = Game.Colors(4);
        level.teamSpawns = new[] { Point(0, 0), Point(10, 0), Point(0, 10), Point(10, 10) };
        level.teammateSpawnSpacing = (Fix)2f;
        level.PlayerPrefab = new GameObject("player").AddComponent<SlimeController>();
        level.PlayerPrefab.gameObject.AddComponent<SpriteRenderer>();
        level.playerSpawnsRoot = new GameObject("spawns");
        level.AbilityReadyIndicators = Enumerable.Range(0, 3).Select(_ => new GameObject("indicator")).ToArray();
        foreach (GameObject indicator in level.AbilityReadyIndicators)
        {
            indicator.AddComponent<AbilityReadyIndicator>();
            indicator.AddComponent<FollowTransform>();
        }

        level.InputUpdaterPrefab = new GameObject("input").AddComponent<InputUpdater>();
        level.InputUpdaterPrefab.gameObject.AddComponent<UnityEngine.InputSystem.PlayerInput>();
        return level;
    }
}
