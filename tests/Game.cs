/*
 * Shared fixtures that rebuild the game's static state and fake its Steam side. Load runs first in
 * every test: it drops earlier Harmony patches, writes the plugin's config file and resets the
 * statics the plugin reads. It then points the console at a fresh Log and only after that adds
 * Plugin, so the plugin's start-up output is captured. Host, Icons, Colors and Player build the
 * lobby, sprites, palettes and players that tests feed to the patched game code, and Receive
 * pushes raw bytes through the socket's message handler.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using BoplEight;
using HarmonyLib;
using Steamworks;
using Steamworks.Data;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BoplEight.Tests;

/// <summary>Does the loader's and the game's part for the tests.</summary>
internal static class Game
{
    /// <summary>
    /// Console output since the last Load; tests search it for the plugin's log lines.
    /// </summary>
    public static StringWriter Log;

    /// <summary>Loads the plugin as the loader does, after a fresh start of the game's state.</summary>
    public static void Load(string cfg = null)
    {
        // Removing the earlier run's patches means each Load starts from unpatched game methods.
        new Harmony(Plugin.Guid).UnpatchAll(Plugin.Guid);
        string path = Path.Combine("BepInEx", "config", Plugin.Guid + ".cfg");
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        // A null cfg writes an empty file; the tests that pass none expect eight players.
        File.WriteAllText(path, cfg ?? "");
        Constants.version = "1.0";
        GameLobby.isOnlineGame = true;
        GameLobby.isPlayingAReplay = false;
        SteamClient.IsValid = true;
        PlayerHandler.Get().SetPlayerList(new List<Player>());
        // Seats left from an earlier test would otherwise show up in the next one's packets.
        Array.Clear(Net8.ExtraSlots);
        Console.SetOut(Log = new StringWriter());
        new GameObject("loader").AddComponent<Plugin>();
    }

    /// <summary>A host in a lobby that this user owns, with members 101, 102, ... connected (seats 2, 3, ...).</summary>
    public static SteamManager Host(int members)
    {
        var manager = new GameObject().AddComponent<SteamManager>();
        manager.currentLobby = new Lobby(SteamClient.SteamId, 8);
        manager.abilityIcons = Icons(6);
        for (int i = 0; i < members; i++)
        {
            // Abilities cycle 1 to 5 and so stay inside the six icons: member 3 gets 4 and member
            // 6 gets 2.
            byte ability = (byte)(i % 5 + 1);
            // Member i gets id 101 + i and colour and team i + 1, so ids 104 to 107 are the
            // members the tests expect in seats 5 to 8.
            manager.connectedPlayers.Add(new SteamConnection { id = 101UL + (ulong)i, lobby_color = i + 1, lobby_team = (byte)(i + 1), lobby_ability1 = ability, lobby_ability2 = ability, lobby_ability3 = 1 });
        }

        return manager;
    }

    public static NamedSpriteList Icons(int count) => new NamedSpriteList
    {
        sprites = Enumerable.Range(0, count).Select(i => new NamedSprite { name = "ability" + i, sprite = new Sprite(), associatedGameObject = new GameObject("ability" + i) }).ToList(),
    };

    public static TeamColors Colors(int count) => new TeamColors
    {
        teamColors = Enumerable.Range(0, count).Select(i => new TeamColor { team = i, fill = new Color(0.1f * i, 0.2f, 0.3f) }).ToArray(),
    };

    public static Player Player(int id, int team = 0) => new Player { Id = id, Team = team, steamId = 99UL + (ulong)id };

    public static void Players(int count) => PlayerHandler.Get().SetPlayerList(Enumerable.Range(1, count).Select(id => Player(id)).ToList());

    /// <summary>Hands a message to the game's socket as Steam would.</summary>
    public static void Receive(SteamSocket socket, SteamId from, byte[] data)
    {
        // OnMessage takes an unmanaged pointer, so the bytes are copied out first and the buffer
        // is freed only after the call returns.
        IntPtr buffer = Marshal.AllocHGlobal(data.Length);
        Marshal.Copy(data, 0, buffer, data.Length);
        socket.OnMessage(new NetIdentity { SteamId = from }, buffer, data.Length);
        Marshal.FreeHGlobal(buffer);
    }
}
