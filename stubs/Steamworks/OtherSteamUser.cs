/*
 * Stand-in for another Steam user on another computer, played by a test in this process. It signs
 * in with its own id and name, on the local user's friends list or not, and acts at once through
 * the same in-memory Steam as the local user: it creates, joins and leaves lobbies, sets and reads
 * lobby data, sends and reads P2P packets, and makes Steam ask the local user's game to join a
 * lobby, as when the local user accepts its invite. It accepts every P2P session.
 */
namespace Steamworks
{
    public sealed class OtherSteamUser
    {
        readonly Account account;

        public OtherSteamUser(string name, bool friend)
        {
            account = SteamMemory.NewAccount(name, false, friend);
        }

        public CSteamID Id => new CSteamID(account.Id);
        public string Name => account.Name;

        public ulong CreateLobby(int maxMembers) => SteamMemory.CreateLobby(account, maxMembers);

        public bool SetLobbyData(ulong lobby, string key, string value) => SteamMemory.SetLobbyData(account, lobby, key, value);

        public string GetLobbyData(ulong lobby, string key) => SteamMemory.GetLobbyData(lobby, key);

        public bool JoinLobby(ulong lobby) =>
            SteamMemory.JoinLobby(account, lobby) == EChatRoomEnterResponse.k_EChatRoomEnterResponseSuccess;

        public bool SendP2PPacket(CSteamID to, byte[] data, int length, EP2PSend type, int channel) =>
            SteamMemory.Send(account, to.m_SteamID, data, (uint)length, type, channel);

        /// <summary>The oldest packet on the channel, or null when none waits.</summary>
        public byte[] ReadP2PPacket(int channel, out CSteamID from)
        {
            var p = SteamMemory.Next(account, channel, true);
            from = new CSteamID(p != null ? p.From : 0);
            return p?.Data;
        }

        /// <summary>Delivers a GameLobbyJoinRequested_t to the local user at the next RunCallbacks.</summary>
        public void RequestJoin(ulong lobby)
        {
            var request = new GameLobbyJoinRequested_t { m_steamIDLobby = new CSteamID(lobby), m_steamIDFriend = Id };
            SteamMemory.Post(() => Callback<GameLobbyJoinRequested_t>.Dispatch(request));
        }

        /// <summary>Leaves its lobbies and signs out; packets to it fail from then on.</summary>
        public void LogOff() => SteamMemory.LogOff(account);
    }
}
