/*
 * The session job over a real UdpTransport on loopback: the plugin hosts (or joins) and the test
 * speaks the protocol as the partner. The silence timeouts count on the real clock, so their test
 * moves the session's last-heard time back instead of waiting 30 seconds.
 */
using System.Reflection;
using InsideCoop.Net;
using UnityEngine;
using Xunit;

namespace InsideCoop.Tests
{
    /// <summary>
    /// Runs the plugin's session over loopback UDP, with the test acting as the other player
    /// through a Partner: the handshake, round-trip pings, goodbyes, version refusal and silence
    /// timeouts. Host starts the plugin hosting on a free port and returns that port for
    /// Partner.Join. Until polls the partner on every frame, so messages it received show up while
    /// the game advances. Silence moves the private lastHeard field back on Unity's real-time
    /// clock, so a timeout can fire within a couple of frames without waiting.
    /// </summary>
    [Collection("game")]
    public class SessionTests
    {
        public SessionTests() => GameFixture.Reset();

        static int Host()
        {
            // Port 0 lets the socket take any free port; the real port is read back from the UDP
            // transport.
            Assert.True(Session.HostUdp(0));
            return ((UdpTransport)Session.Transport).LocalPort;
        }

        /// <summary>
        /// The partner is polled before each check, so its Has and Last see messages that arrived
        /// during the frame.
        /// </summary>
        static bool Until(Partner p, System.Func<bool> done) => GameFixture.Until(() => { p.Poll(); return done(); });

        /// <summary>
        /// lastHeard is set to the real-time clock minus seconds, which makes the session's last
        /// contact look that many seconds old.
        /// </summary>
        static void Silence(float seconds) => typeof(Session).GetField("lastHeard", BindingFlags.NonPublic | BindingFlags.Static)
            .SetValue(null, Time.realtimeSinceStartup - seconds);

        [Fact]
        public void HostShakesHandsMeasuresTheRoundTripAndTakesANewPlayerAfterAGoodbye()
        {
            int port = Host();
            using (var p = Partner.Join(port))
            {
                p.Hello("Tester");
                Assert.True(Until(p, () => Session.Connected && p.Has(Proto.MsgWelcome)));
                Assert.Equal("Tester", Session.PartnerName);
                // The Welcome body carries the host's own name as a string.
                Assert.Equal(Session.LocalName(), p.Last(Proto.MsgWelcome).Str());

                // The host's pings come back as pongs; the partner's ping is echoed.
                Assert.True(Until(p, () => p.Has(Proto.MsgPing)));
                // The pong echoes the float from the host's last ping; after it arrives, the
                // session's Rtt must become positive.
                var pong = Partner.Msg(Proto.MsgPong);
                pong.F32(p.Last(Proto.MsgPing).F32());
                p.Send(pong, false);
                var ping = Partner.Msg(Proto.MsgPing);
                ping.F32(12.5f);
                p.Send(ping, false);
                Assert.True(Until(p, () => Session.Rtt > 0f && p.Has(Proto.MsgPong)));
                // The plugin answers the partner's ping with a pong that carries the same 12.5.
                Assert.Equal(12.5f, p.Last(Proto.MsgPong).F32());

                // A goodbye as Stop sends it: three unreliable, one reliable.
                for (int i = 0; i < 3; i++) p.Send(Partner.Msg(Proto.MsgBye), false);
                p.Send(Partner.Msg(Proto.MsgBye));
                // After the goodbye the session drops the partner; five frames let the host settle
                // back into waiting before its status is checked.
                Assert.True(Until(p, () => !Session.Connected));
                GameFixture.Frames(5);
            }
            Assert.True(Session.IsHost);
            Assert.Equal("Hosting: your partner left, waiting for a player", Session.Status);

            // A new Partner on the same port is accepted and named, so the host kept listening
            // after the goodbye.
            using (var next = Partner.Join(port))
            {
                next.Hello("Second");
                Assert.True(Until(next, () => Session.Connected && next.Has(Proto.MsgWelcome)));
                Assert.Equal("Second", Session.PartnerName);
            }
        }

        [Fact]
        public void AnotherProtocolIsRefusedBothWaysAndTheHostStillTakesARightOne()
        {
            int port = Host();
            using (var old = Partner.Join(port))
            {
                // A Hello one protocol version below Proto.Version, with an older mod version
                // string, must be refused with a Reject that names both versions.
                old.Hello("Old", Proto.Version - 1, "0.1.0");
                Assert.True(Until(old, () => old.Has(Proto.MsgReject)));
                Assert.Equal("different INSIDE Coop version (host " + Plugin.Version + ", you 0.1.0)", old.Last(Proto.MsgReject).Str());
                Assert.False(old.Has(Proto.MsgWelcome));
                Assert.False(Session.Connected);
            }
            // After the refusal, a Hello with the right version on the same port still connects.
            using (var right = Partner.Join(port))
            {
                right.Hello("Right");
                Assert.True(Until(right, () => Session.Connected && Session.PartnerName == "Right"));
            }

            // The plugin joining a host that refuses it stops with the host's reason.
            Session.Stop("user");
            using (var host = Partner.Host())
            {
                Assert.True(Session.JoinUdp("127.0.0.1", host.Transport.LocalPort));
                Assert.True(Until(host, () => host.Has(Proto.MsgHello)));
                var hello = host.Last(Proto.MsgHello);
                // The plugin's Hello starts with its protocol version as an int.
                Assert.Equal(Proto.Version, hello.I32());
                var rej = Partner.Msg(Proto.MsgReject);
                rej.Str("too old");
                host.Send(rej);
                Assert.True(Until(host, () => Session.Current == Session.Mode.Off));
                // Once the session turns Off, LastError holds the host's reason prefixed with
                // "Host refused: ".
                Assert.Equal("Host refused: too old", Session.LastError);
            }
        }

        [Fact]
        public void SilenceLosesThePartnerAfter30SecondsOr90WhileItLoadsAndTheClientGivesUp()
        {
            int port = Host();
            using (var p = Partner.Join(port))
            {
                // A Busy with 1 marks the partner as loading.
                p.Hello();
                var busy = Partner.Msg(Proto.MsgBusy);
                busy.U8(1);
                p.Send(busy);
                // The wait also needs the partner's reliable queue for link 1 to be empty, so the
                // Busy is known to be delivered before the silence is set.
                Assert.True(Until(p, () => Session.Connected && p.Transport.GetLinkInfo(1).QueuedPackets == 0));
                GameFixture.Frames(2);
                // 31 seconds of silence is past the 30-second limit but within the 90 allowed
                // while loading, so the partner stays connected.
                Silence(31f);
                GameFixture.Frames(2);
                Assert.True(Session.Connected);

                // A Busy with 0 ends the loading; the wait is for the "done loading" log line
                // after the mark and for the queue to drain.
                busy = Partner.Msg(Proto.MsgBusy);
                busy.U8(0);
                int mark = GameFixture.Mark;
                p.Send(busy);
                Assert.True(Until(p, () => GameFixture.LogSince(mark).Contains("done loading") && p.Transport.GetLinkInfo(1).QueuedPackets == 0));
                // Now 31 seconds exceeds the normal limit, so the host drops the partner but keeps
                // hosting.
                Silence(31f);
                GameFixture.Frames(2);
                Assert.False(Session.Connected);
                Assert.Equal("Hosting: connection lost, waiting for a player", Session.Status);
            }

            Session.Stop("user");
            // The plugin joins the port that was just closed; with nobody answering and the
            // silence moved back, the client must turn Off within two seconds.
            Assert.True(Session.JoinUdp("127.0.0.1", port));
            GameFixture.Frames(2);
            Silence(31f);
            Assert.True(GameFixture.Until(() => Session.Current == Session.Mode.Off, 2));
            Assert.Equal("No answer from the host", Session.LastError);
        }
    }
}
