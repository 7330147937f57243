/*
 * Carries lobby, start and per-level data for more than four players over Steam by patching
 * SteamManager, SteamSocket and online character select through Harmony. When hosting or moving to
 * the next level, the host first captures extra slot data from the lobby into Net8 and sends it as
 * a separate fixed-size packet ahead of the vanilla start packet. On receipt, the socket patch
 * reads that packet into Net8 only if it came from the lobby owner. Network client setup and match
 * start then replace the originals and build ids, teams, colours and abilities from Net8's start
 * slots, where slot i becomes player id i + 1. After a forced next-level load the extra players'
 * abilities are applied, and the version string gets a marker that an owned lobby publishes.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using HarmonyLib;
using Steamworks;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace BoplEight.Patches
{
    internal static class LobbyPatches
    {
        // Create the friend lobby with the plugin's member limit.
        [HarmonyPatch(typeof(SteamManager), nameof(SteamManager.CreateFriendLobby))]
        private static class CreateFriendLobbyPatch
        {
            [HarmonyPrefix]
            private static bool Prefix(SteamManager __instance, ref Task<bool> __result)
            {
                // The original is skipped, and its task result is replaced by one that creates the
                // lobby with the plugin's member limit.
                __result = LobbyCreator.CreateAsync(__instance, Plugin.MaxPlayers);
                return false;
            }
        }

        // Send the extra slots before the vanilla start packet.
        [HarmonyPatch(typeof(SteamManager), nameof(SteamManager.HostGame))]
        private static class HostGamePatch
        {
            [HarmonyPrefix]
            private static void Prefix(SteamManager __instance)
            {
                try
                {
                    Net8.CaptureExtrasFromLobby();
                    var seqField = AccessTools.Field(typeof(SteamManager), "nextStartGameSeq");
                    // The private sequence counter is read by reflection, with 1 used if the field
                    // is absent. The same number tags the extras packet.
                    ushort seq = seqField != null ? (ushort)seqField.GetValue(__instance) : (ushort)1;
                    Net8.ExtraSeq = seq;
                    // With the host counted as Count + 1 players, as logged below, this is the
                    // number of players beyond four, clamped to 0..4. For example, 6 connected
                    // members give 7 players and 3 extras.
                    int extras = Mathf.Clamp(__instance.connectedPlayers.Count - 3, 0, 4);
                    Net8.SendExtraPacket(seq, __instance.connectedPlayers, extras);
                    Plugin.Log.LogInfo($"Hosting with {__instance.connectedPlayers.Count + 1} players; sent extras for {extras} (seq {seq}).");
                }
                catch (Exception e) { Plugin.Log.LogError("HostGame extra-slot prefix failed: " + e); }
            }
        }

        // Refresh the extra slots before each next level's start packet.
        [HarmonyPatch(typeof(SteamManager), nameof(SteamManager.HostNextLevel))]
        private static class HostNextLevelPatch
        {
            [HarmonyPrefix]
            private static void Prefix(SteamManager __instance)
            {
                try
                {
                    Net8.CaptureExtrasFromLobby();
                    // Unlike HostGame, this refreshes the abilities the extra players chose for
                    // the next level first. The packet reuses the sequence number already in the
                    // current start parameters.
                    Net8.RefreshExtraAbilitiesFromPlayers();
                    int extras = Mathf.Clamp(__instance.connectedPlayers.Count - 3, 0, 4);
                    Net8.SendExtraPacket(SteamManager.startParameters.seqNum, __instance.connectedPlayers, extras);
                }
                catch (Exception e) { Plugin.Log.LogError("HostNextLevel extra-slot prefix failed: " + e); }
            }
        }

        // Consume the 64-byte extras packet; only the lobby owner's copy is read.
        [HarmonyPatch(typeof(SteamSocket), nameof(SteamSocket.OnMessage))]
        private static class ExtraStartPacketPatch
        {
            [HarmonyPrefix]
            private static bool Prefix(Steamworks.Data.NetIdentity identity, IntPtr data, int size)
            {
                // Only messages of exactly the extras size are copied and checked; every other
                // message goes straight to the original handler.
                if (size != Net8.ExtraPacketSize) return true;
                try
                {
                    var bytes = new byte[size];
                    Marshal.Copy(data, bytes, 0, size);
                    // A message of the right size that fails the packet check is still handed to
                    // the original.
                    if (!Net8.IsExtraPacket(bytes, size)) return true;
                    var manager = SteamManager.instance;
                    // Packets from anyone other than the lobby owner are dropped. Returning false
                    // means the original handler does not parse them either.
                    if (manager == null || !manager.currentLobby.IsOwnedBy(identity.SteamId))
                    {
                        Plugin.Log.LogWarning("Ignored an 8P start-extras packet that did not come from the lobby owner.");
                        return false;
                    }
                    Net8.ReadExtraPacket(bytes);
                    return false;
                }
                catch (Exception e) { Plugin.Log.LogError("Failed to read 8P start extras: " + e); return false; }
            }
        }

        // Map connected lobby members to player ids through the start slots.
        [HarmonyPatch(typeof(SteamManager), nameof(SteamManager.InitNetworkClient))]
        private static class InitNetworkClientPatch
        {
            [HarmonyPrefix]
            private static bool Prefix(SteamManager __instance)
            {
                try { Init(__instance); }
                catch (Exception e) { Plugin.Log.LogError("8P InitNetworkClient failed: " + e); }
                // This always returns false, so the original never runs, even when Init threw.
                return false;
            }

            private static void Init(SteamManager manager)
            {
                var request = SteamManager.startParameters;
                // No more than Net8.MaxPlayers slots are read, whatever player count the start
                // request claims.
                int n = Math.Min(Net8.MaxPlayers, request.nrOfPlayers);
                var slots = Net8.GetSlots();
                ulong localId = SteamClient.SteamId.Value;

                int localPlayerId = 1;
                // The player id is the slot index + 1. If the local Steam id is in no slot, the
                // local player falls back to id 1.
                for (int i = 0; i < n; i++) if (slots[i].SteamId == localId) { localPlayerId = i + 1; break; }

                var clients = new List<Client>();
                for (int m = 0; m < manager.connectedPlayers.Count; m++)
                {
                    var member = manager.connectedPlayers[m];
                    if (member == null) continue;
                    int id = 0;
                    for (int i = 0; i < n; i++) if (slots[i].SteamId == member.id.Value) { id = i + 1; break; }
                    // Members with no matching slot (id 0), and the member holding the local id,
                    // are left out of the remote client list.
                    if (id > 0 && id != localPlayerId) clients.Add(new Client(id, member));
                }

                // The network client is started with these remote clients, the local id, the start
                // level, the frame buffer and desync checking. It is then published as the static
                // handle.
                manager.networkClient.Init(clients, localPlayerId, request.currentLevel, manager.startFrameBuffer, manager.checkForDesyncs);
                SteamManager.networkClientHandle = manager.networkClient;
                Plugin.Log.LogInfo($"Network client initialized: local player {localPlayerId}, {clients.Count} remote clients, {request.nrOfPlayers} total players.");
            }
        }

        // Build the player list from the start slots and start the match.
        [HarmonyPatch(typeof(CharacterSelectHandler_online), nameof(CharacterSelectHandler_online.ForceStartGame))]
        private static class ForceStartGamePatch
        {
            [HarmonyPrefix]
            private static bool Prefix(PlayerColors pcs)
            {
                try { StartMatch(pcs); }
                catch (Exception e) { Plugin.Log.LogError("8P ForceStartGame failed: " + e); }
                // The original ForceStartGame is always skipped, whether or not StartMatch
                // succeeded.
                return false;
            }

            private static void StartMatch(PlayerColors pcs)
            {
                var request = SteamManager.startParameters;
                Updater.ReInit();
                // Updater state is reset and reseeded from the start request before any player is
                // built.
                Updater.InitSeed(request.seed);

                int n = Math.Min(Net8.MaxPlayers, request.nrOfPlayers);
                if (n <= 0) { Plugin.Log.LogError("Start request had no players; aborting."); return; }

                var selfRef = AccessTools.Field(typeof(CharacterSelectHandler_online), "selfRef");
                // When the caller passes no colours, the handler instance held in the private
                // static selfRef field supplies them.
                var selfComponent = selfRef != null ? selfRef.GetValue(null) as CharacterSelectHandler_online : null;
                var colors = pcs ?? (selfComponent != null ? selfComponent.playerColors : null);
                var icons = SteamManager.instance != null ? SteamManager.instance.abilityIcons : null;
                if (colors == null || icons == null) { Plugin.Log.LogError("Could not resolve PlayerColors or ability icons; aborting start."); return; }

                var slots = Net8.GetSlots();
                var players = new List<Player>(n);
                for (int i = 0; i < n; i++)
                {
                    var slot = slots[i];
                    // A slot whose three ability bytes are all zero counts as empty and creates no
                    // player. Its index still fixes later player ids: with slots 0 and 2 filled,
                    // the ids are 1 and 3.
                    if (slot.Ability1 == 0 && slot.Ability2 == 0 && slot.Ability3 == 0) continue; // empty slot
                    players.Add(NewPlayer(i + 1, slot, colors, icons, request.nrOfAbilites));
                }
                if (players.Count == 0) { Plugin.Log.LogError("No valid players were present in the start request; aborting."); return; }

                Player local = null;
                // A replay takes the first built player as local; otherwise the local Steam id is
                // searched for among the players.
                if (GameLobby.isPlayingAReplay) local = players[0];
                else
                {
                    ulong localId = SteamClient.SteamId.Value;
                    for (int i = 0; i < players.Count; i++) if (players[i].steamId.Value == localId) { local = players[i]; break; }
                }
                if (local == null) { Plugin.Log.LogWarning("Local Steam ID was not in the start slots; falling back to player 1."); local = players[0]; }

                local.IsLocalPlayer = true;
                // Input device, keyboard-and-mouse use and key bindings come from the local
                // player's character-select setup.
                local.inputDevice = CharacterSelectHandler_online.localPlayerInit.inputDevice;
                local.UsesKeyboardAndMouse = CharacterSelectHandler_online.localPlayerInit.usesKeyboardMouse;
                local.CustomKeyBinding = CharacterSelectHandler_online.localPlayerInit.keybindOverride;
                CharacterSelectHandler_online.startButtonAvailable = false;
                PlayerHandler.Get().SetPlayerList(players);

                Plugin.Log.LogInfo($"Starting match with {players.Count} players across {CountTeams(players)} teams.");
                // The hosted game is started and the session initialised before the level scene is
                // loaded.
                SteamManager.instance.StartHostedGame();
                AudioManager.Get()?.Play("startGame");
                GameSession.Init();
                // A replay loads its level by build index, offset by 6 from the recorded level; a
                // live match always loads Level1.
                if (GameLobby.isPlayingAReplay) SceneManager.LoadScene(request.currentLevel + 6);
                else SceneManager.LoadScene("Level1");
                // The winner triangle scene is added on top only if it has not been spawned yet,
                // so repeated starts do not stack copies.
                if (!WinnerTriangleCanvas.HasBeenSpawned) SceneManager.LoadScene("winnerTriangle", LoadSceneMode.Additive);
            }

            private static Player NewPlayer(int id, StartSlot slot, PlayerColors colors, NamedSpriteList icons, int nrOfAbilities)
            {
                // The team value is clamped into 0..MaxPlayers-1, so an out-of-range slot value
                // still yields a valid team.
                var player = new Player
                {
                    Id = id,
                    Team = Mathf.Clamp(slot.Team, 0, Net8.MaxPlayers - 1),
                    steamId = slot.SteamId,
                    IsLocalPlayer = false
                };
                // The colour index wraps by modulo: colour 9 with 8 colours picks colour 1.
                int colorIndex = colors.Length > 0 ? slot.Color % colors.Length : 0;
                player.Color = colors.playerColors[colorIndex].playerMaterial;

                // Only as many abilities as the start request allows are added, in slot order.
                if (nrOfAbilities > 0) AddAbility(player, icons, slot.Ability1);
                if (nrOfAbilities > 1) AddAbility(player, icons, slot.Ability2);
                if (nrOfAbilities > 2) AddAbility(player, icons, slot.Ability3);
                return player;
            }

            private static void AddAbility(Player player, NamedSpriteList icons, byte index)
            {
                // An ability index past the end of the icon list is skipped, so that player ends
                // up with one fewer ability.
                if (icons.sprites == null || index >= icons.sprites.Count) return;
                var named = icons.sprites[index];
                player.Abilities.Add(named.associatedGameObject);
                player.AbilityIcons.Add(named.sprite);
            }

            private static int CountTeams(List<Player> players)
            {
                var teams = new HashSet<int>();
                for (int i = 0; i < players.Count; i++) teams.Add(players[i].Team);
                return teams.Count;
            }
        }

        // Apply the extra players' abilities after the next level is forced to load.
        [HarmonyPatch(typeof(SteamManager), nameof(SteamManager.ForceLoadNextLevel))]
        private static class ForceLoadNextLevelPatch
        {
            [HarmonyPostfix]
            private static void Postfix()
            {
                // This runs after the original has loaded the level. An exception here is logged
                // and does not stop the load.
                try { Net8.ApplyExtraAbilities(); }
                catch (Exception e) { Plugin.Log.LogError("Applying extra players' next-level abilities failed: " + e); }
            }
        }

        // Mark the version string and publish it to an owned lobby.
        [HarmonyPatch(typeof(printText), "Awake")]
        private static class VersionSuffixPatch
        {
            [HarmonyPostfix]
            private static void Postfix()
            {
                if (Constants.version == null) return;
                // The suffix check keeps repeated Awake calls from appending the marker more than
                // once.
                if (!Constants.version.EndsWith(" [8P]")) Constants.version += " [8P]";
                try
                {
                    var manager = SteamManager.instance;
                    // The version is written to lobby data only with a valid Steam client and a
                    // lobby whose id is nonzero and that the local user owns.
                    if (SteamClient.IsValid && manager != null && manager.currentLobby.Id.Value != 0 && manager.currentLobby.IsOwnedBy(SteamClient.SteamId))
                        manager.currentLobby.SetData("version", Constants.version);
                }
                catch (Exception e) { Plugin.Log.LogWarning("Could not refresh lobby version: " + e.Message); }
            }
        }
    }
}
