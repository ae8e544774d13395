// Stand-in for Steamworks.NET, which cannot be had here (no Steam client): lobbies live in memory only.
using System.Collections.Generic;

namespace Steamworks
{
    public struct CSteamID
    {
        public ulong m_SteamID;
        public CSteamID(ulong id) { m_SteamID = id; }
        public static readonly CSteamID Nil = new CSteamID(0);
        public bool IsValid() => m_SteamID != 0;
    }

    public static class SteamMatchmaking
    {
        sealed class Lobby { public int limit, members = 1; }
        static readonly Dictionary<ulong, Lobby> Lobbies = new Dictionary<ulong, Lobby>();

        /// <summary>Stand-in only: made at once, with its owner as the one member.</summary>
        public static CSteamID CreateLobby(int cMaxMembers)
        {
            var id = new CSteamID(109775240000000000UL + (ulong)Lobbies.Count + 1);
            Lobbies[id.m_SteamID] = new Lobby { limit = cMaxMembers };
            return id;
        }

        public static bool SetLobbyMemberLimit(CSteamID steamIDLobby, int cMaxMembers)
        {
            if (!Lobbies.TryGetValue(steamIDLobby.m_SteamID, out var lobby)) return false;
            lobby.limit = cMaxMembers;
            return true;
        }

        public static int GetLobbyMemberLimit(CSteamID steamIDLobby)
            => Lobbies.TryGetValue(steamIDLobby.m_SteamID, out var lobby) ? lobby.limit : 0;

        public static int GetNumLobbyMembers(CSteamID steamIDLobby)
            => Lobbies.TryGetValue(steamIDLobby.m_SteamID, out var lobby) ? lobby.members : 0;
    }
}
