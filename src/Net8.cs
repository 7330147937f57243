/*
 * Holds the data for players five to eight, which the game's four-player start request has no room
 * for, and moves it between machines. Lobby connections are copied into ExtraSlots and packed into
 * a 64-byte tagged packet. Receivers check and unpack that packet into the same array. Per-frame
 * input for those players arrives in ExtraInputs from the input patches and is pushed into players
 * 5–8 before each simulation tick. Their abilities are set again through a private SteamManager
 * method.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace BoplEight;

/// <summary>
/// One player's start data, with abilities stored as indices into the ability icon list; a default
/// value stands for an empty slot.
/// </summary>
internal struct StartSlot
{
    public ulong SteamId;
    public byte Color;
    public byte Team;
    public byte Ability1;
    public byte Ability2;
    public byte Ability3;

    public bool HasPlayer
    {
        // Color and Team are not checked, so a slot that is all zeros except for those fields
        // still counts as empty.
        get { return SteamId != 0UL || Ability1 != 0 || Ability2 != 0 || Ability3 != 0; }
    }
}

internal static class Net8
{
    public const int HardMaxPlayers = 8;
    /// <summary>
    /// The layout uses 60 bytes (an 8-byte header plus 4 × 13-byte slots); bytes 60–63 stay zero.
    /// </summary>
    public const int ExtraPacketSize = 64;

    private const int ExtraSlotOffset = 8;
    private const int ExtraSlotSize = 13;

    /// <summary>
    /// Plugin.Awake overwrites this from config; it bounds PlayerCount, the UI box count and the
    /// team arrays.
    /// </summary>
    public static int MaxPlayers = 8;
    /// <summary>
    /// Index 0–3 holds players 5–8; capture, packet build and read, and ability refresh all share
    /// this array.
    /// </summary>
    public static readonly StartSlot[] ExtraSlots = new StartSlot[4];
    /// <summary>
    /// The ProcessNetworkPackets postfix fills this with one quad per new network frame, and
    /// ApplyExtraInputs drains one per tick.
    /// </summary>
    public static readonly Queue<InputPacketQuad> ExtraInputs = new Queue<InputPacketQuad>();
    public static ushort ExtraSeq;

    private static readonly byte[] Magic = { (byte)'B', (byte)'8', (byte)'P', (byte)'1' };

    /// <summary>
    /// The last dequeued quad, reused on ticks when the queue is empty so players 5–8 keep their
    /// previous input.
    /// </summary>
    private static InputPacketQuad currentExtra;
    private static bool hasCurrentExtra;

    public static bool EightPlayerOnline
    {
        get
        {
            // Only the connection count is checked, so four connected members already make this
            // true.
            return GameLobby.isOnlineGame && SteamManager.instance != null
                && SteamManager.instance.connectedPlayers != null
                && SteamManager.instance.connectedPlayers.Count >= 4;
        }
    }

    /// <summary>
    /// Builds a fresh eight-slot array: slots 0–3 come from the game's start parameters and slots
    /// 4–7 are value copies of ExtraSlots, so callers can change it without touching shared state.
    /// </summary>
    public static StartSlot[] GetSlots()
    {
        StartRequestPacket s = SteamManager.startParameters;
        var slots = new StartSlot[HardMaxPlayers];

        slots[0] = new StartSlot
        {
            SteamId = s.p1_id,
            Color = s.p1_color,
            Team = s.p1_team,
            Ability1 = s.p1_ability1,
            Ability2 = s.p1_ability2,
            Ability3 = s.p1_ability3,
        };
        slots[1] = new StartSlot
        {
            SteamId = s.p2_id,
            Color = s.p2_color,
            Team = s.p2_team,
            Ability1 = s.p2_ability1,
            Ability2 = s.p2_ability2,
            Ability3 = s.p2_ability3,
        };
        slots[2] = new StartSlot
        {
            SteamId = s.p3_id,
            Color = s.p3_color,
            Team = s.p3_team,
            Ability1 = s.p3_ability1,
            Ability2 = s.p3_ability2,
            Ability3 = s.p3_ability3,
        };
        slots[3] = new StartSlot
        {
            SteamId = s.p4_id,
            Color = s.p4_color,
            Team = s.p4_team,
            Ability1 = s.p4_ability1,
            Ability2 = s.p4_ability2,
            Ability3 = s.p4_ability3,
        };

        Array.Copy(ExtraSlots, 0, slots, 4, 4);
        return slots;
    }

    public static int PlayerCount()
    {
        // Clamps the start request's count into 0..MaxPlayers; for example, 10 with MaxPlayers 6
        // gives 6, and -1 gives 0.
        return Math.Min(MaxPlayers, Math.Max(0, SteamManager.startParameters.nrOfPlayers));
    }

    /// <summary>
    /// Fills extra slot i from connectedPlayers[i + 3], so indices 3–6 feed the four slots; Color
    /// is clamped into byte range before the cast.
    /// </summary>
    public static void CaptureExtrasFromLobby()
    {
        List<SteamConnection> connected = SteamManager.instance != null ? SteamManager.instance.connectedPlayers : null;
        for (int i = 0; i < 4; i++)
        {
            int index = i + 3;
            if (connected != null && index < connected.Count && connected[index] != null)
            {
                SteamConnection connection = connected[index];
                ExtraSlots[i] = new StartSlot
                {
                    SteamId = connection.id.Value,
                    Color = (byte)Mathf.Clamp(connection.lobby_color, 0, 255),
                    Team = connection.lobby_team,
                    Ability1 = connection.lobby_ability1,
                    Ability2 = connection.lobby_ability2,
                    Ability3 = connection.lobby_ability3,
                };
            }
            else
            {
                // Clears the slot so data from an earlier connection list does not linger.
                ExtraSlots[i] = default(StartSlot);
            }
        }
    }

    /// <summary>
    /// For each filled slot, finds the player with the same Steam id and replaces the three ability
    /// indices; a slot with no matching player keeps its old abilities.
    /// </summary>
    public static void RefreshExtraAbilitiesFromPlayers()
    {
        NamedSpriteList icons = SteamManager.instance != null ? SteamManager.instance.abilityIcons : null;
        if (icons == null)
        {
            return;
        }

        List<Player> players = PlayerHandler.Get().PlayerList();
        for (int i = 0; i < 4; i++)
        {
            StartSlot slot = ExtraSlots[i];
            if (slot.SteamId == 0UL)
            {
                continue;
            }

            for (int j = 0; j < players.Count; j++)
            {
                Player player = players[j];
                if (player != null && player.steamId.Value == slot.SteamId)
                {
                    slot.Ability1 = AbilityIndex(icons, player, 0);
                    slot.Ability2 = AbilityIndex(icons, player, 1);
                    slot.Ability3 = AbilityIndex(icons, player, 2);
                    break;
                }
            }

            ExtraSlots[i] = slot;
        }
    }

    /// <summary>
    /// Returns the ability's position in the icon list by name, or 0 when the ability is missing or
    /// its name is not in the list.
    /// </summary>
    private static byte AbilityIndex(NamedSpriteList icons, Player player, int index)
    {
        if (player.Abilities == null || index >= player.Abilities.Count || player.Abilities[index] == null)
        {
            return 0;
        }

        int found = icons.IndexOf(player.Abilities[index].name);
        return found >= 0 ? (byte)found : (byte)0;
    }

    /// <summary>
    /// Header: bytes 0–3 are the tag, 4–5 hold seq as little-endian (0x1234 gives 0x34, 0x12), byte
    /// 6 is count clamped to 0–4, and byte 7 is fixed at 1; then come four 13-byte slots.
    /// </summary>
    public static byte[] BuildExtraPacket(ushort seq, int count)
    {
        byte[] data = new byte[ExtraPacketSize];
        Array.Copy(Magic, data, Magic.Length);
        data[4] = (byte)(seq & 0xff);
        data[5] = (byte)(seq >> 8);
        data[6] = (byte)Mathf.Clamp(count, 0, 4);
        data[7] = 1;

        for (int i = 0; i < 4; i++)
        {
            // Slot i starts at 8 + 13i, so slot 2 starts at byte 34 and slot 3 ends at byte 59.
            int o = ExtraSlotOffset + i * ExtraSlotSize;
            StartSlot slot = ExtraSlots[i];
            // Writes the 64-bit Steam id low byte first, matching the decoding in ReadExtraPacket.
            for (int b = 0; b < 8; b++)
            {
                data[o + b] = (byte)(slot.SteamId >> (b * 8));
            }

            data[o + 8] = slot.Color;
            data[o + 9] = slot.Team;
            data[o + 10] = slot.Ability1;
            data[o + 11] = slot.Ability2;
            data[o + 12] = slot.Ability3;
        }

        return data;
    }

    /// <summary>
    /// Sends the extras packet to every connected member.
    /// </summary>
    public static void SendExtraPacket(ushort seq, List<SteamConnection> connected, int count)
    {
        // The packet is built once and the same array is passed to every send.
        byte[] data = BuildExtraPacket(seq, count);
        for (int i = 0; i < connected.Count; i++)
        {
            if (connected[i] != null)
            {
                connected[i].connection.SendMessage(data);
            }
        }
    }

    public static bool IsExtraPacket(byte[] data, int size)
    {
        // A size that is not exactly 64 is rejected before any byte is read.
        if (data == null || size != ExtraPacketSize)
        {
            return false;
        }

        for (int i = 0; i < Magic.Length; i++)
        {
            if (data[i] != Magic[i])
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Performs no checks of its own and relies on IsExtraPacket first; it overwrites all four
    /// slots, writing empty ones with a zero id.
    /// </summary>
    public static void ReadExtraPacket(byte[] data)
    {
        ExtraSeq = (ushort)(data[4] | (data[5] << 8));
        // Count is used only in the log line; slot contents do not depend on it.
        int count = Mathf.Clamp(data[6], 0, 4);

        for (int i = 0; i < 4; i++)
        {
            int o = ExtraSlotOffset + i * ExtraSlotSize;
            ulong steamId = 0UL;
            for (int b = 0; b < 8; b++)
            {
                steamId |= ((ulong)data[o + b]) << (b * 8);
            }

            ExtraSlots[i] = new StartSlot
            {
                SteamId = steamId,
                Color = data[o + 8],
                Team = data[o + 9],
                Ability1 = data[o + 10],
                Ability2 = data[o + 11],
                Ability3 = data[o + 12],
            };
        }

        Plugin.Log.LogInfo("Received 8P start extras (seq " + ExtraSeq + ", extra players " + count + ").");
    }

    /// <summary>
    /// Called after Host.Init, so input queued during an earlier session is not replayed into a new
    /// one.
    /// </summary>
    public static void ResetInputs()
    {
        ExtraInputs.Clear();
        currentExtra = default(InputPacketQuad);
        hasCurrentExtra = false;
    }

    /// <summary>
    /// Runs before each simulation tick and does nothing in offline games, in replays, or with four
    /// or fewer players.
    /// </summary>
    public static void ApplyExtraInputs()
    {
        if (!GameLobby.isOnlineGame || GameLobby.isPlayingAReplay)
        {
            return;
        }

        List<Player> players = PlayerHandler.Get().PlayerList();
        if (players == null || players.Count <= 4)
        {
            return;
        }

        if (ExtraInputs.Count > 0)
        {
            currentExtra = ExtraInputs.Dequeue();
            hasCurrentExtra = true;
        }

        // Until the first quad arrives, players 5–8 keep whatever input they already have.
        if (!hasCurrentExtra)
        {
            return;
        }

        // Quad positions p1–p4 map to player ids 5–8, the inverse of PlayerId − 4 in the input
        // patch.
        ApplyInput(5, currentExtra.p1);
        ApplyInput(6, currentExtra.p2);
        ApplyInput(7, currentExtra.p3);
        ApplyInput(8, currentExtra.p4);
    }

    private static void ApplyInput(int playerId, InputPacket packet)
    {
        Player player = PlayerHandler.Get().GetPlayer(playerId);
        if (player != null)
        {
            player.OverrideInputWithNetworkInput(packet);
        }
    }

    public static void ApplyExtraAbilities()
    {
        if (!GameLobby.isOnlineGame)
        {
            return;
        }

        List<Player> players = PlayerHandler.Get().PlayerList();
        NamedSpriteList icons = SteamManager.instance != null ? SteamManager.instance.abilityIcons : null;
        // Looked up by name on each call; if the method is not found, the whole pass is skipped.
        var method = AccessTools.Method(typeof(SteamManager), "ChangePlayerAbilites");
        if (players == null || icons == null || method == null)
        {
            return;
        }

        int abilityCount = SteamManager.startParameters.nrOfAbilites;
        for (int s = 0; s < 4; s++)
        {
            StartSlot slot = ExtraSlots[s];
            if (slot.SteamId == 0UL)
            {
                continue;
            }

            Player target = null;
            for (int i = 0; i < players.Count; i++)
            {
                // Extra slot s belongs to the player whose Id is 5 + s.
                if (players[i] != null && players[i].Id == 5 + s)
                {
                    target = players[i];
                    break;
                }
            }

            if (target != null)
            {
                // Invoked with a null target, as a static method, with the slot's ability bytes
                // and the game's ability count.
                method.Invoke(null, new object[] { target, slot.Ability1, slot.Ability2, slot.Ability3, abilityCount, icons });
            }
        }
    }
}
