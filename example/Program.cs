// The start: does the mod loader's part (adds the plugin to a GameObject) and the game's part (plays
// one online match of N players through the game's stand-in), and no more. The plugin logs as it goes.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using BoplEight;
using BoplFixedMath;
using HarmonyLib;
using Steamworks;
using Steamworks.Data;
using UnityEngine;
using UnityEngine.UI;

// The count includes this user as host, so the loop below adds count minus one members; with the
// default of 8 that is seven. int.Parse throws if the first argument is not a whole number.
int count = args.Length > 0 ? int.Parse(args[0]) : 8;

// The loader.
new GameObject("BepInEx_Manager").AddComponent<Plugin>();

// The game: this user hosts a friend lobby and the others join it.
GameLobby.isOnlineGame = true;
new GameObject("version").AddComponent<printText>();
SteamManager steam = new GameObject("SteamManager").AddComponent<SteamManager>();
steam.abilityIcons = new NamedSpriteList
{
    sprites = Enumerable.Range(0, 6).Select(i => new NamedSprite { name = "ability" + i, sprite = new Sprite(), associatedGameObject = new GameObject("ability" + i) }).ToList(),
};
await steam.CreateFriendLobby();
for (int i = 1; i < count; i++)
{
    // Each member's id is this user's id plus i, so no two members share an id. Abilities wrap
    // through 1 to 5: for i = 4, ability1 is 4 % 5 + 1 = 5 and ability2 is 5 % 5 + 1 = 1.
    steam.connectedPlayers.Add(new SteamConnection { id = SteamClient.SteamId + (ulong)i, lobby_color = i, lobby_ability1 = (byte)(i % 5 + 1), lobby_ability2 = (byte)((i + 1) % 5 + 1), lobby_ability3 = 1 });
}

// The online select screen, built with its four stock boxes; then a box for each member.
new GameObject("CharacterSelect").AddComponent<CharacterSelectHandler>();
CharacterSelectHandler_online screen = new GameObject("CharacterSelect_online").AddComponent<CharacterSelectHandler_online>();
// For i = 0 to 3, the x position is -300 + 200i, so the four boxes sit at -300, -100, 100 and 300.
screen.networkPlayerBoxes = Enumerable.Range(0, 4).Select(i => Ui<CSBox_online>(new Vector2(-300f + 200f * i, 50f))).ToArray();
screen.loadingCircles = Enumerable.Range(0, 4).Select(i => Ui<Image>(default)).ToArray();
screen.playerColors = new PlayerColors { playerColors = Enumerable.Range(0, 8).Select(_ => new PlayerColor { playerMaterial = new Material() }).ToArray() };
screen.characterSelectBox = new GameObject("CharacterSelectBox").AddComponent<CharacterSelectBox>();
TeamSelector teamSelector = screen.characterSelectBox.gameObject.AddComponent<TeamSelector>();
var selectables = new List<SelectableMonoBehaviour> { screen.characterSelectBox.gameObject.AddComponent<SelectableMonoBehaviour>(), teamSelector };
// The box's selectables are written by name through Harmony's Traverse, with the team selector
// second.
Traverse.Create(screen.characterSelectBox).Field("selectables").SetValue(selectables);
screen.Start();
for (int i = 0; i < steam.connectedPlayers.Count; i++)
{
    // Boxes are matched to members by list position, so member i goes in box i.
    screen.networkPlayerBoxes[i].Init(steam.connectedPlayers[i]);
    screen.networkPlayerBoxes[i].Update();
}

// The local team is read from the team selector after Start has run on the screen.
CharacterSelectHandler_online.localPlayerInit = new PlayerInit { team = teamSelector.team, ability1 = 1, ability2 = 2, ability3 = 3 };

// The host's start; the first member's socket takes what the host sent it.
steam.HostGame();
var socket = new SteamSocket();
// These are the messages the host sent to the first member. Each one is copied into unmanaged
// memory and handed over as a pointer and a length, with this user as sender. It is then freed, so
// the pointer is no longer valid once OnMessage returns.
foreach (byte[] message in steam.connectedPlayers[0].connection.Sent)
{
    IntPtr data = Marshal.AllocHGlobal(message.Length);
    Marshal.Copy(message, 0, data, message.Length);
    socket.OnMessage(new NetIdentity { SteamId = SteamClient.SteamId }, data, message.Length);
    Marshal.FreeHGlobal(data);
}

steam.InitNetworkClient();
CharacterSelectHandler_online.ForceStartGame(screen.playerColors);

// Level1: four spawn points, the session's prefabs, and the spawn.
Vec2 Point(float x, float y) => new Vec2((Fix)x, (Fix)y);
GameSessionHandler level = new GameObject("GameSession").AddComponent<GameSessionHandler>();
// Colours move from blue to orange: team 0 is (0, 0.5, 1) and team 3 is (0.75, 0.5, 0.25).
level.teamColors = new TeamColors { teamColors = Enumerable.Range(0, 4).Select(i => new TeamColor { team = i, fill = new Color(0.25f * i, 0.5f, 1f - 0.25f * i) }).ToArray() };
level.teamSpawns = new[] { Point(-20, 5), Point(20, 5), Point(-10, 15), Point(10, 15) };
level.teammateSpawnSpacing = (Fix)2f;
level.PlayerPrefab = new GameObject("Player").AddComponent<SlimeController>();
level.PlayerPrefab.gameObject.AddComponent<SpriteRenderer>();
level.playerSpawnsRoot = new GameObject("PlayerSpawns");
level.AbilityReadyIndicators = Enumerable.Range(0, 3).Select(_ => new GameObject("AbilityReadyIndicator")).ToArray();
foreach (GameObject indicator in level.AbilityReadyIndicators)
{
    indicator.AddComponent<AbilityReadyIndicator>();
    indicator.AddComponent<FollowTransform>();
}

level.InputUpdaterPrefab = new GameObject("InputUpdater").AddComponent<InputUpdater>();
level.InputUpdaterPrefab.gameObject.AddComponent<UnityEngine.InputSystem.PlayerInput>();
// The prefabs, spawns and indicators are all set before Init and SpawnPlayers run.
level.Init();
level.SpawnPlayers();

// Three frames of input from every member, each followed by a tick.
var clients = Traverse.Create(SteamManager.networkClientHandle).Field<List<Client>>("clients").Value;
for (ushort frame = 1; frame <= 3; frame++)
{
    // The buttons value encodes both player and frame: player 3 on frame 2 sends 32. Sequence
    // numbers run from 1 to 3.
    clients.ForEach(client => client.inputHistory.Enqueue(new InputPacket { seqNumber = frame, buttons = (byte)(client.PlayerId * 10 + frame) }));
    // Each frame, the queued packets are processed before the simulation ticks.
    SteamManager.networkClientHandle.ProcessNetworkPackets();
    Updater.TickSimulation();
}

// The next level, then the camera, ability select and results screens.
steam.HostNextLevel();
steam.ForceLoadNextLevel();
new GameObject("Camera").AddComponent<PlayerAverageCamera>().Start();
new GameObject("AbilitySelect").AddComponent<HandleAbilitySelectUI>().Init();
CharacterStatsList results = new GameObject("Results").AddComponent<CharacterStatsList>();
// The four draw-winner images sit at x = 0, 75, 150 and 225.
Traverse.Create(results).Field("winnersOfDraw").SetValue(Enumerable.Range(0, 4).Select(i => Ui<Image>(new Vector2(75f * i, 0f))).ToArray());
results.OnEnable();

Console.WriteLine();
Console.WriteLine("id  team  position        input (seq, buttons)");
SlimeController[] controllers = Traverse.Create(level).Field<SlimeController[]>("slimeControllers").Value;
foreach (Player player in PlayerHandler.Get().PlayerList())
{
    // First throws if no controller has this player's number.
    Vec2 position = controllers.First(controller => controller.playerNumber == player.Id).GetComponent<FixTransform>().position;
    // The column shows "local" for this user. It shows "-" when no input was received (sequence
    // 0), and otherwise the sequence and buttons, such as "3, 23".
    string input = player.IsLocalPlayer ? "local" : player.networkInput.seqNumber == 0 ? "-" : player.networkInput.seqNumber + ", " + player.networkInput.buttons;
    Console.WriteLine($"{player.Id,-3} {player.Team,-5} {position,-15} {input}");
}

// Adds a RectTransform anchored at the given position before adding T to the same object, then
// returns T.
static T Ui<T>(Vector2 position) where T : Component, new()
{
    var gameObject = new GameObject(typeof(T).Name);
    gameObject.AddComponent<RectTransform>().anchoredPosition = position;
    return gameObject.AddComponent<T>();
}
