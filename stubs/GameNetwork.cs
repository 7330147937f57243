// Stand-in for the game's own online types (global namespace): Steam manager, start packet, lockstep
// host and clients, players and their lists. Only what the plugin calls; bodies plain.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Steamworks;
using Steamworks.Data;
using UnityEngine;
using UnityEngine.InputSystem;

public static class Constants
{
    public static int MAX_PLAYERS = 4;
    public static string version = "1.0";
}

public static class GameLobby
{
    public static bool isOnlineGame;
    public static bool isPlayingAReplay;
}

public static class GameSession
{
    public static void Init()
    {
    }
}

public class AudioManager
{
    /// <summary>The game's sound is not here: no manager is found.</summary>
    public static AudioManager Get() => null;

    public void Play(string soundName)
    {
    }
}

public class NamedSprite
{
    public string name;
    public Sprite sprite;
    public GameObject associatedGameObject;
    public bool isOffensiveAbility;
}

public class NamedSpriteList : UnityEngine.Object
{
    public List<NamedSprite> sprites = new List<NamedSprite>();

    public int IndexOf(string spriteName) => sprites.FindIndex(named => named.name == spriteName);
}

public class PlayerColor
{
    public Material playerMaterial;
}

public class PlayerColors : UnityEngine.Object
{
    public PlayerColor[] playerColors;

    public int Length => playerColors.Length;
}

/// <summary>The local player's choices on the select screen.</summary>
public class PlayerInit
{
    public InputDevice inputDevice;
    public bool usesKeyboardMouse;
    public string keybindOverride;
    public int team;
    public int color;
    public byte ability1;
    public byte ability2;
    public byte ability3;
}

/// <summary>A lobby member other than this user, with its choices on the select screen.</summary>
public class SteamConnection
{
    public SteamId id;
    public int lobby_color;
    public byte lobby_team;
    public byte lobby_ability1;
    public byte lobby_ability2;
    public byte lobby_ability3;
    public Connection connection = new Connection();
}

/// <summary>The host's start packet: four seats, the player count, the level and the sequence number.</summary>
public struct StartRequestPacket
{
    public ulong p1_id;
    public byte p1_color;
    public byte p1_team;
    public byte p1_ability1;
    public byte p1_ability2;
    public byte p1_ability3;
    public ulong p2_id;
    public byte p2_color;
    public byte p2_team;
    public byte p2_ability1;
    public byte p2_ability2;
    public byte p2_ability3;
    public ulong p3_id;
    public byte p3_color;
    public byte p3_team;
    public byte p3_ability1;
    public byte p3_ability2;
    public byte p3_ability3;
    public ulong p4_id;
    public byte p4_color;
    public byte p4_team;
    public byte p4_ability1;
    public byte p4_ability2;
    public byte p4_ability3;
    public int nrOfPlayers;
    public int nrOfAbilites;
    public int currentLevel;
    public uint seed;
    public ushort seqNum;
}

public class SteamManager : MonoBehaviour
{
    public static SteamManager instance;
    public static StartRequestPacket startParameters;
    public static Host networkClientHandle;

    public List<SteamConnection> connectedPlayers = new List<SteamConnection>();
    public NamedSpriteList abilityIcons;
    public Lobby currentLobby;
    public Host networkClient = new Host();
    public int startFrameBuffer = 2;
    public bool checkForDesyncs;

    private ushort nextStartGameSeq = 1;

    public void Awake()
    {
        instance = this;
    }

    public Task<bool> CreateFriendLobby() => Task.FromResult(false);

    /// <summary>
    /// Fills the start packet: seat 1 this user, seats 2-4 the first three connected members, all
    /// members counted up to MAX_PLAYERS.
    /// </summary>
    public void HostGame()
    {
        PlayerInit host = CharacterSelectHandler_online.localPlayerInit;
        var packet = new StartRequestPacket
        {
            nrOfPlayers = Math.Min(connectedPlayers.Count + 1, Constants.MAX_PLAYERS),
            nrOfAbilites = 3,
            seqNum = nextStartGameSeq++,
            p1_id = SteamClient.SteamId,
            p1_color = (byte)host.color,
            p1_team = (byte)host.team,
            p1_ability1 = host.ability1,
            p1_ability2 = host.ability2,
            p1_ability3 = host.ability3,
        };
        Seat(0, ref packet.p2_id, ref packet.p2_color, ref packet.p2_team, ref packet.p2_ability1, ref packet.p2_ability2, ref packet.p2_ability3);
        Seat(1, ref packet.p3_id, ref packet.p3_color, ref packet.p3_team, ref packet.p3_ability1, ref packet.p3_ability2, ref packet.p3_ability3);
        Seat(2, ref packet.p4_id, ref packet.p4_color, ref packet.p4_team, ref packet.p4_ability1, ref packet.p4_ability2, ref packet.p4_ability3);
        startParameters = packet;
    }

    private void Seat(int member, ref ulong id, ref byte color, ref byte team, ref byte ability1, ref byte ability2, ref byte ability3)
    {
        if (member < connectedPlayers.Count)
        {
            SteamConnection connection = connectedPlayers[member];
            id = connection.id;
            color = (byte)connection.lobby_color;
            team = connection.lobby_team;
            ability1 = connection.lobby_ability1;
            ability2 = connection.lobby_ability2;
            ability3 = connection.lobby_ability3;
        }
    }

    public void HostNextLevel()
    {
        startParameters.currentLevel++;
    }

    public void InitNetworkClient()
    {
    }

    public void StartHostedGame()
    {
    }

    public void ForceLoadNextLevel()
    {
    }

    /// <summary>Gives the player the abilities of the first nrOfAbilities of the three icon indices.</summary>
    private static void ChangePlayerAbilites(Player player, byte ability1, byte ability2, byte ability3, int nrOfAbilities, NamedSpriteList abilityIcons)
    {
        byte[] picks = { ability1, ability2, ability3 };
        player.Abilities.Clear();
        player.AbilityIcons.Clear();
        for (int i = 0; i < nrOfAbilities && i < picks.Length; i++)
        {
            player.Abilities.Add(abilityIcons.sprites[picks[i]].associatedGameObject);
            player.AbilityIcons.Add(abilityIcons.sprites[picks[i]].sprite);
        }
    }
}

/// <summary>The game's handler of messages from other lobby members: it keeps each one in Received.</summary>
public class SteamSocket
{
    public readonly List<byte[]> Received = new List<byte[]>();

    public void OnMessage(NetIdentity identity, IntPtr data, int size)
    {
        var bytes = new byte[size];
        Marshal.Copy(data, bytes, 0, size);
        Received.Add(bytes);
    }
}

public struct InputPacket
{
    public ushort seqNumber;
    public byte buttons;
}

/// <summary>One frame of input for four seats.</summary>
public struct InputPacketQuad
{
    public InputPacket p1;
    public InputPacket p2;
    public InputPacket p3;
    public InputPacket p4;
}

public class Client
{
    public readonly int PlayerId;
    public readonly SteamConnection connection;
    public readonly Queue<InputPacket> inputHistory = new Queue<InputPacket>();

    public Client(int playerId, SteamConnection connection)
    {
        PlayerId = playerId;
        this.connection = connection;
    }
}

/// <summary>The game's lockstep network client.</summary>
public class Host
{
    public static bool recordReplay = true;

    private Queue<InputPacketQuad> InputBuffer;
    private Queue<InputPacket> sentPacketHistory;
    private List<Client> clients;
    private int localPlayerId;

    public void Init(List<Client> clients, int localPlayerId, int level, int startFrameBuffer, bool checkForDesyncs)
    {
        this.clients = clients;
        this.localPlayerId = localPlayerId;
        InputBuffer = new Queue<InputPacketQuad>();
        sentPacketHistory = new Queue<InputPacket>();
    }

    /// <summary>While every client has an input waiting, takes the oldest of each and buffers one frame.</summary>
    public void ProcessNetworkPackets()
    {
        while (clients.Count > 0 && clients.TrueForAll(client => client.inputHistory.Count > 0))
        {
            var quad = new InputPacketQuad();
            foreach (Client client in clients)
            {
                InputPacket packet = client.inputHistory.Dequeue();
                switch (client.PlayerId)
                {
                    case 1: quad.p1 = packet; break;
                    case 2: quad.p2 = packet; break;
                    case 3: quad.p3 = packet; break;
                    case 4: quad.p4 = packet; break;
                }
            }

            InputBuffer.Enqueue(quad);
        }
    }
}

public static class Updater
{
    public static void ReInit()
    {
    }

    public static void InitSeed(uint seed)
    {
    }

    public static void TickSimulation()
    {
    }
}

public class Player
{
    public int Id;
    public int Team;
    public SteamId steamId;
    public bool IsLocalPlayer;
    public Material Color;
    public List<GameObject> Abilities = new List<GameObject>();
    public List<Sprite> AbilityIcons = new List<Sprite>();
    public List<GameObject> CurrentAbilities = new List<GameObject>();
    public int playersAndClonesStillAlive;
    public InputDevice inputDevice;
    public bool UsesKeyboardAndMouse;
    public string CustomKeyBinding;
    public InputPacket networkInput;

    public void OverrideInputWithNetworkInput(InputPacket input)
    {
        networkInput = input;
    }
}

public class PlayerHandler
{
    private static readonly PlayerHandler Instance = new PlayerHandler();
    private List<Player> players = new List<Player>();

    public static PlayerHandler Get() => Instance;

    public List<Player> PlayerList() => players;

    public Player GetPlayer(int id) => players.Find(player => player.Id == id);

    public int NumberOfPlayers() => players.Count;

    public void SetPlayerList(List<Player> players)
    {
        this.players = players;
    }
}
