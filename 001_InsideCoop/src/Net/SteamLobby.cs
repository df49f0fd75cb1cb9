/*
 * One Steam lobby of this mod: the host creates it and the client joins it. The host's lobby
 * carries what the game list shows: its name, the host's name and id, this mod's version, and from
 * UpdateHostData the players, the maximum and the world description. The static part tells whether
 * Steam is ready, names the lobby types for the menus and passes Steam's join requests (an accepted
 * invite, a friend's "join game") on through OnJoinRequested. A lobby left before Steam answered
 * leaves again when the answer comes, and reports nothing.
 */
using System;
using Steamworks;

namespace InsideCoop.Net
{
    public sealed class SteamLobby
    {
        internal const string KeyName = "name", KeyHost = "host", KeyOwner = "owner", KeyVersion = "version",
            KeyPlayers = "players", KeyMax = "max", KeyState = "state";

        /// <summary>Steam runs and has signed the user in (the game initialised it).</summary>
        public static bool SteamReady
        {
            get { try { return SteamAPI.IsSteamRunning() && SteamUser.GetSteamID().m_SteamID != 0; } catch { return false; } }
        }

        /// <summary>Raised with the lobby id when Steam asks this game to join a lobby.</summary>
        public static event Action<ulong> OnJoinRequested;
        static Callback<GameLobbyJoinRequested_t> joinRequested;

        /// <summary>Needs Steam ready; a second call does nothing.</summary>
        public static void InitGlobalCallbacks()
        {
            if (joinRequested != null) return;
            joinRequested = Callback<GameLobbyJoinRequested_t>.Create(p =>
            {
                Plugin.Log.LogInfo("[Lobby] Steam asks to join lobby " + p.m_steamIDLobby.m_SteamID
                    + " of " + SteamFriends.GetFriendPersonaName(p.m_steamIDFriend));
                OnJoinRequested?.Invoke(p.m_steamIDLobby.m_SteamID);
            });
        }

        public static string TypeName(ELobbyType type) =>
            type == ELobbyType.k_ELobbyTypeFriendsOnly ? "friends"
            : type == ELobbyType.k_ELobbyTypePrivate ? "invite" : "public";

        public CSteamID LobbyId { get; private set; }
        public bool InLobby => LobbyId.m_SteamID != 0;

        CallResult<LobbyCreated_t> created;
        CallResult<LobbyEnter_t> entered;
        bool left;

        public void Create(int max, ELobbyType type, string name, Action<bool, string> done)
        {
            created = CallResult<LobbyCreated_t>.Create((p, ioFailure) =>
            {
                if (ioFailure || p.m_eResult != EResult.k_EResultOK)
                {
                    if (!left) done(false, "Could not create the Steam lobby (" + (ioFailure ? "no answer" : p.m_eResult.ToString()) + ")");
                    return;
                }
                var id = new CSteamID(p.m_ulSteamIDLobby);
                if (left) { SteamMatchmaking.LeaveLobby(id); return; }
                LobbyId = id;
                SteamMatchmaking.SetLobbyData(id, KeyName, name);
                SteamMatchmaking.SetLobbyData(id, KeyHost, SteamFriends.GetPersonaName());
                SteamMatchmaking.SetLobbyData(id, KeyOwner, SteamUser.GetSteamID().m_SteamID.ToString());
                SteamMatchmaking.SetLobbyData(id, KeyVersion, Plugin.Version);
                UpdateHostData(1, max, "");
                Plugin.Log.LogInfo("[Lobby] created " + TypeName(type) + " lobby " + id.m_SteamID);
                done(true, "");
            });
            created.Set(SteamMatchmaking.CreateLobby(type, max));
        }

        /// <summary>On success, done gets the owner's Steam id: the host to connect to.</summary>
        public void Join(ulong lobby, Action<bool, ulong, string> done)
        {
            entered = CallResult<LobbyEnter_t>.Create((p, ioFailure) =>
            {
                var response = (EChatRoomEnterResponse)p.m_EChatRoomEnterResponse;
                if (ioFailure || response != EChatRoomEnterResponse.k_EChatRoomEnterResponseSuccess)
                {
                    if (!left) done(false, 0, ioFailure ? "No answer from Steam"
                        : response == EChatRoomEnterResponse.k_EChatRoomEnterResponseFull ? "That game is full"
                        : response == EChatRoomEnterResponse.k_EChatRoomEnterResponseDoesntExist ? "That game is gone"
                        : "Could not join the Steam lobby (" + p.m_EChatRoomEnterResponse + ")");
                    return;
                }
                var id = new CSteamID(p.m_ulSteamIDLobby);
                if (left) { SteamMatchmaking.LeaveLobby(id); return; }
                LobbyId = id;
                ulong owner = SteamMatchmaking.GetLobbyOwner(id).m_SteamID;
                Plugin.Log.LogInfo("[Lobby] joined lobby " + id.m_SteamID + " of " + SteamFriends.GetFriendPersonaName(new CSteamID(owner)));
                done(true, owner, "");
            });
            entered.Set(SteamMatchmaking.JoinLobby(new CSteamID(lobby)));
        }

        /// <summary>Opens Steam's invite dialog for this lobby.</summary>
        public void Invite()
        {
            if (InLobby) SteamFriends.ActivateGameOverlayInviteDialog(LobbyId);
        }

        public void Leave()
        {
            left = true;
            if (!InLobby) return;
            SteamMatchmaking.LeaveLobby(LobbyId);
            Plugin.Log.LogInfo("[Lobby] left lobby " + LobbyId.m_SteamID);
            LobbyId = CSteamID.Nil;
        }

        /// <summary>What the game list shows of the host's game.</summary>
        public void UpdateHostData(int players, int max, string world)
        {
            if (!InLobby) return;
            SteamMatchmaking.SetLobbyData(LobbyId, KeyPlayers, players.ToString());
            SteamMatchmaking.SetLobbyData(LobbyId, KeyMax, max.ToString());
            SteamMatchmaking.SetLobbyData(LobbyId, KeyState, world ?? "");
        }
    }
}
