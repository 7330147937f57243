/*
 * Creates a Steam lobby with the given member cap and makes it the manager's current lobby. It
 * then tags the lobby with the owner's account id and the game version string, makes it
 * friends-only and joinable, and reports success. A missing lobby result or any exception is
 * logged and returns false.
 */
using System.Threading.Tasks;
using Steamworks;
using Steamworks.Data;

namespace BoplEight.Patches;

internal static class LobbyCreator
{
    public static async Task<bool> CreateAsync(SteamManager manager, int maxPlayers)
    {
        try
        {
            Lobby? result = await SteamMatchmaking.CreateLobbyAsync(maxPlayers);
            if (!result.HasValue)
            {
                Plugin.Log.LogError("Steam returned no lobby; lobby creation failed.");
                return false;
            }

            manager.currentLobby = result.Value;
            // The account id is cast to int before being turned into text.
            manager.currentLobby.SetData("accId", ((int)SteamClient.SteamId.AccountId).ToString());
            // Constants.version carries the " [8P]" suffix that Plugin.Awake adds.
            manager.currentLobby.SetData("version", Constants.version);
            manager.currentLobby.SetFriendsOnly();
            manager.currentLobby.SetJoinable(true);
            Plugin.Log.LogInfo("Created Steam lobby with " + manager.currentLobby.MaxMembers + " member slots.");
            return true;
        }
        catch (System.Exception exception)
        {
            Plugin.Log.LogError("Failed to create multiplayer lobby: " + exception);
            return false;
        }
    }
}
