// Stand-in for Steam (Steamworks, Steamworks.Data): this user, lobbies that keep their data, and
// connections that keep what is sent on them. No Steam client or network behind it.
using System.Collections.Generic;
using System.Threading.Tasks;
using Steamworks.Data;

namespace Steamworks
{
    public struct SteamId
    {
        public ulong Value;

        public uint AccountId => (uint)(Value & 0xFFFFFFFFUL);

        public static implicit operator SteamId(ulong value) => new SteamId { Value = value };

        public static implicit operator ulong(SteamId id) => id.Value;

        public override string ToString() => Value.ToString();
    }

    public static class SteamClient
    {
        /// <summary>Whether Steam is running; with it off no lobby can be made.</summary>
        public static bool IsValid { get; set; } = true;

        /// <summary>This user.</summary>
        public static SteamId SteamId { get; set; } = 76561197960265729UL;
    }

    public static class SteamMatchmaking
    {
        public static Task<Lobby?> CreateLobbyAsync(int maxMembers = 100)
        {
            Lobby? lobby = null;
            if (SteamClient.IsValid)
            {
                lobby = new Lobby(SteamClient.SteamId, maxMembers);
            }

            return Task.FromResult(lobby);
        }
    }

    /// <summary>A connection to one lobby member; each message sent on it is kept in Sent.</summary>
    public class Connection
    {
        public readonly List<byte[]> Sent = new List<byte[]>();

        public void SendMessage(byte[] data) => Sent.Add(data);
    }
}

namespace Steamworks.Data
{
    public struct NetIdentity
    {
        public SteamId SteamId;
    }

    public struct Lobby
    {
        private static ulong lastId;
        private readonly Dictionary<string, string> data;

        public Lobby(SteamId owner, int maxMembers)
        {
            Id = ++lastId;
            Owner = owner;
            MaxMembers = maxMembers;
            data = new Dictionary<string, string>();
        }

        public SteamId Id { get; }
        public SteamId Owner { get; }
        public int MaxMembers { get; }
        public bool FriendsOnly { get; private set; }
        public bool Joinable { get; private set; }

        public bool IsOwnedBy(SteamId k) => Id.Value != 0 && Owner.Value == k.Value;

        public void SetData(string key, string value) => data[key] = value;

        public string GetData(string key) => data.TryGetValue(key, out string value) ? value : "";

        public void SetFriendsOnly() => FriendsOnly = true;

        public void SetJoinable(bool b) => Joinable = b;
    }
}
