/*
 * The partner's game as a test plays it: a UdpTransport of the plugin's own that speaks the
 * session protocol with Session's messages, built with the plugin's ByteWriter and read with its
 * PacketReader. JoinPlugin and HostPlugin connect one to the plugin's own session.
 */
using System;
using System.Collections.Generic;
using InsideCoop.Coop;
using InsideCoop.Net;
using InsideCoop.Util;
using Xunit;

namespace InsideCoop.Tests
{
    public sealed class Partner : IDisposable
    {
        public readonly UdpTransport Transport;
        ulong peer;
        public readonly List<(byte id, byte[] body, bool reliable)> Got = new List<(byte, byte[], bool)>();

        Partner(UdpTransport t, ulong peer) { Transport = t; this.peer = peer; }

        /// <summary>A client of the plugin hosting on that port.</summary>
        public static Partner Join(int port) => new Partner(new UdpTransport(0, "127.0.0.1", port), 1);
        /// <summary>A host that the plugin joins on the port it reads from LocalPort.</summary>
        public static Partner Host() => new Partner(new UdpTransport(0), 0);

        public void Poll() => Transport.Poll((from, buf, off, len, rel) =>
        {
            if (peer == 0) peer = from;
            var body = new byte[len - 1];
            Array.Copy(buf, off + 1, body, 0, len - 1);
            Got.Add((buf[off], body, rel));
        });

        public static ByteWriter Msg(byte id) { var w = new ByteWriter(); w.U8(id); return w; }
        public void Send(ByteWriter w, bool reliable = true) => Transport.Send(peer, w.Buffer, w.Length, reliable);

        public bool Has(byte id) => Got.Exists(m => m.id == id);

        /// <summary>The newest message of that id, read from just after its id, or null.</summary>
        public PacketReader Last(byte id)
        {
            var m = Got.FindLast(x => x.id == id);
            return m.body == null ? null : new PacketReader(m.body, 0, m.body.Length);
        }

        public void Hello(string name = "Tester", int protocol = Proto.Version, string version = Plugin.Version)
        {
            var w = Msg(Proto.MsgHello);
            w.I32(protocol);
            w.Str(version);
            w.Str(name);
            Send(w, false);
        }

        public void Welcome(string name = "Tester")
        {
            var w = Msg(Proto.MsgWelcome);
            w.Str(name);
            Send(w);
        }

        /// <summary>The plugin hosts over UDP and a partner joins; back once the host's reload for him is done and his copy stands.</summary>
        public static Partner JoinPlugin()
        {
            Assert.True(Session.HostUdp(0));
            var p = Join(((UdpTransport)Session.Transport).LocalPort);
            p.Hello();
            Assert.True(GameFixture.Until(() => { p.Poll(); return Session.Connected && WorldSync.LoadGeneration > 0 && !GameManager.IsLoading() && SecondBoy.Boy; }), "the partner did not join");
            return p;
        }

        /// <summary>A partner hosts and the plugin joins it from a freshly loaded level; back once connected with the host's copy.</summary>
        public static Partner HostPlugin()
        {
            GameManager.Respawn();
            Assert.True(GameFixture.Until(() => GameManager.IsPlaying() && !GameManager.IsLoading()));
            var p = Host();
            Assert.True(Session.JoinUdp("127.0.0.1", p.Transport.LocalPort));
            bool welcomed = false;
            Assert.True(GameFixture.Until(() =>
            {
                p.Poll();
                if (!welcomed && p.Has(Proto.MsgHello)) { p.Welcome(); welcomed = true; }
                return Session.Connected && SecondBoy.Boy;
            }), "the plugin did not join");
            return p;
        }

        public void Dispose() => Transport.Shutdown();
    }
}
