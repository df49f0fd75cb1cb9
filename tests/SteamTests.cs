/*
 * The session job over Steam through the Steam stand-in: another Steam user, played by the test,
 * joins the plugin's lobby or hosts one that the plugin joins, and speaks the session protocol
 * over P2P; the lobby browser reads the other users' lobbies.
 */
using System;
using InsideCoop.Net;
using InsideCoop.Util;
using Steamworks;
using Xunit;

namespace InsideCoop.Tests
{
    /// <summary>
    /// Runs the session over Steam with OtherSteamUser instances that the test plays: one joins the
    /// plugin's lobby, one hosts a lobby that the plugin is asked to join, and several publish
    /// lobbies for the browser to read. Send and Read carry raw P2P packets whose first byte is the
    /// message id. Reliable packets go on channel 1 and unreliable ones on channel 0. The users are
    /// kept in fields so that Dispose can stop the session and log off every user created, even
    /// when a test fails.
    /// </summary>
    [Collection("game")]
    public class SteamTests : IDisposable
    {
        OtherSteamUser a, b, c;

        public SteamTests() => GameFixture.Reset();

        public void Dispose()
        {
            Session.Stop("user");
            // The null-conditional calls skip any user that a test did not create.
            a?.LogOff(); b?.LogOff(); c?.LogOff();
        }

        /// <summary>
        /// Sends m.Length bytes of the writer's buffer to the local Steam user: on channel 1 when
        /// reliable, on channel 0 when not.
        /// </summary>
        static void Send(OtherSteamUser u, ByteWriter m, bool reliable) => u.SendP2PPacket(SteamUser.GetSteamID(), m.Buffer, m.Length,
            reliable ? EP2PSend.k_EP2PSendReliable : EP2PSend.k_EP2PSendUnreliable, reliable ? 1 : 0);

        /// <summary>Runs frames until the user reads a packet of that id from the local user; its body, or null.</summary>
        static PacketReader Read(OtherSteamUser u, byte id)
        {
            PacketReader found = null;
            GameFixture.Until(() =>
            {
                // Both channels are drained, each until it is empty or a match is found; packets
                // from other senders or with other ids are read and dropped. The returned body
                // starts after the id byte.
                for (int ch = 0; ch <= 1 && found == null; ch++)
                    for (byte[] d; found == null && (d = u.ReadP2PPacket(ch, out CSteamID from)) != null;)
                        if (d[0] == id && from.m_SteamID == SteamUser.GetSteamID().m_SteamID) found = new PacketReader(d, 1, d.Length - 1);
                return found != null;
            });
            // Stays null if the fixture's wait runs out without a match.
            return found;
        }

        [Fact]
        public void AnotherUserJoinsTheHostedLobbyAndShakesHandsOverP2P()
        {
            Assert.True(Session.HostSteam(ELobbyType.k_ELobbyTypeFriendsOnly));
            // Creating the lobby takes frames, so hosting only counts once the session reports it
            // is in the lobby.
            Assert.True(GameFixture.Until(() => Session.Lobby.InLobby));
            Assert.Equal("Hosting (Steam, friends lobby), waiting for a player", Session.Status);
            ulong lobby = Session.Lobby.LobbyId.m_SteamID;

            // The bool decides whether this user counts as a friend, as the browser test's Friend
            // flags show.
            a = new OtherSteamUser("Friend", true);
            Assert.True(a.JoinLobby(lobby));
            var hello = Partner.Msg(Proto.MsgHello);
            // The Hello body is the protocol version, then the mod version, then the player name,
            // in that order.
            hello.I32(Proto.Version); hello.Str(Plugin.Version); hello.Str("Friend");
            Send(a, hello, false);
            // A missing Welcome gives null here, which fails the comparison instead of throwing.
            Assert.Equal(Session.LocalName(), Read(a, Proto.MsgWelcome)?.Str());
            Assert.True(Session.Connected);
            Assert.Equal("Friend", Session.PartnerName);
            Assert.True(Session.Transport.GetLinkInfo(a.Id.m_SteamID).Active);
            // The lobby's players field must reach "2" once the partner is connected, within five
            // seconds.
            Assert.True(GameFixture.Until(() => a.GetLobbyData(lobby, "players") == "2", 5));
        }

        [Fact]
        public void AJoinRequestFromSteamJoinsTheOtherUsersLobbyAndConnects()
        {
            a = new OtherSteamUser("Hoster", false);
            ulong lobby = a.CreateLobby(2);
            // The join request makes the plugin join this user's lobby as a client; its first
            // packet must be a Hello that starts with the protocol version.
            a.RequestJoin(lobby);
            var hello = Read(a, Proto.MsgHello);
            Assert.NotNull(hello);
            Assert.True(Session.IsClient);
            Assert.Equal(Proto.Version, hello.I32());

            var welcome = Partner.Msg(Proto.MsgWelcome);
            welcome.Str("Hoster");
            // The Welcome goes out reliably and carries the host's name.
            Send(a, welcome, true);
            Assert.True(GameFixture.Until(() => Session.Connected));
            Assert.Equal("Hoster", Session.PartnerName);
            Assert.Equal(lobby, Session.Lobby.LobbyId.m_SteamID);
        }

        /// <summary>
        /// Publishes the metadata fields that the browser reads; the version and player count let
        /// one helper make an open, an outdated or a full lobby.
        /// </summary>
        static ulong Lobby(OtherSteamUser u, string version, int players)
        {
            ulong id = u.CreateLobby(2);
            u.SetLobbyData(id, "name", u.Name + "'s game");
            u.SetLobbyData(id, "host", u.Name);
            u.SetLobbyData(id, "owner", u.Id.m_SteamID.ToString());
            u.SetLobbyData(id, "version", version);
            u.SetLobbyData(id, "players", players.ToString());
            u.SetLobbyData(id, "max", "2");
            u.SetLobbyData(id, "state", "chapter 1");
            return id;
        }

        [Fact]
        public void TheBrowserListsLobbiesAsCompatibleFullAndFriends()
        {
            a = new OtherSteamUser("Friend", true);
            b = new OtherSteamUser("Stranger", false);
            c = new OtherSteamUser("Crowd", false);
            ulong open = Lobby(a, Plugin.Version, 1), old = Lobby(b, "0.1.0", 1), full = Lobby(c, Plugin.Version, 2);

            // The browse is finished once Generation passes the value it had before the command.
            int gen = LobbyBrowser.Generation;
            GameFixture.Run("browse");
            Assert.True(GameFixture.Until(() => LobbyBrowser.Generation > gen));
            LobbyEntry O = LobbyBrowser.Results.Find(e => e.Id == open), B = LobbyBrowser.Results.Find(e => e.Id == old),
                F = LobbyBrowser.Results.Find(e => e.Id == full);

            Assert.Equal(("Friend's game", "Friend", 1, 2, "chapter 1"), (O.Name, O.Host, O.Players, O.Max, O.State));
            Assert.True(O.Compatible && !O.Full && O.CanJoin && O.Friend);
            // A version mismatch alone makes a lobby incompatible and unjoinable; players equal to
            // max makes it full and unjoinable.
            Assert.True(!B.Compatible && !B.Full && !B.CanJoin && !B.Friend);
            Assert.Equal("0.1.0", B.Version);
            Assert.True(F.Compatible && F.Full && !F.CanJoin && !F.Friend);
        }
    }
}
