/*
 * The list of games on Steam: Refresh asks Steam for its lobbies, and when the answer comes
 * Results holds one LobbyEntry per lobby, read from the lobby's data, and Generation counts the
 * finished searches. An entry is compatible when its version is this plugin's, full when its
 * players reach its maximum, joinable when both allow it, and a friend's when Steam lists the
 * owner as a friend.
 */
using System.Collections.Generic;
using Steamworks;

namespace InsideCoop.Net
{
    public static class LobbyBrowser
    {
        public static List<LobbyEntry> Results { get; private set; } = new List<LobbyEntry>();
        public static bool Searching { get; private set; }
        public static string Error { get; private set; } = "";
        public static int Generation { get; private set; }

        static CallResult<LobbyMatchList_t> listed;

        /// <summary>Does nothing while a search runs.</summary>
        public static void Refresh()
        {
            if (Searching) return;
            if (!SteamLobby.SteamReady) { Error = "Steam is not available"; return; }
            Searching = true;
            Error = "";
            if (listed == null) listed = CallResult<LobbyMatchList_t>.Create(OnList);
            listed.Set(SteamMatchmaking.RequestLobbyList());
        }

        static void OnList(LobbyMatchList_t p, bool ioFailure)
        {
            Searching = false;
            Generation++;
            if (ioFailure) { Error = "Steam did not answer the search for games"; return; }
            var list = new List<LobbyEntry>();
            for (int i = 0; i < p.m_nLobbiesMatching; i++)
                list.Add(LobbyEntry.Read(SteamMatchmaking.GetLobbyByIndex(i)));
            Results = list;
            Plugin.Log.LogInfo("[Lobbies] " + list.Count + " games found");
        }
    }

    public sealed class LobbyEntry
    {
        public ulong Id;
        public string Name, Host, Version, State;
        public int Players, Max;
        public bool Friend;

        public bool Compatible => Version == Plugin.Version;
        public bool Full => Players >= Max;
        public bool CanJoin => Compatible && !Full;

        internal static LobbyEntry Read(CSteamID id)
        {
            string Data(string key) => SteamMatchmaking.GetLobbyData(id, key);
            int.TryParse(Data(SteamLobby.KeyPlayers), out int players);
            int.TryParse(Data(SteamLobby.KeyMax), out int max);
            ulong.TryParse(Data(SteamLobby.KeyOwner), out ulong owner);
            return new LobbyEntry
            {
                Id = id.m_SteamID,
                Name = Data(SteamLobby.KeyName),
                Host = Data(SteamLobby.KeyHost),
                Version = Data(SteamLobby.KeyVersion),
                State = Data(SteamLobby.KeyState),
                Players = players,
                Max = max,
                Friend = owner != 0 && SteamFriends.HasFriend(new CSteamID(owner), EFriendFlags.k_EFriendFlagImmediate),
            };
        }
    }
}
