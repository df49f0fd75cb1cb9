/*
 * Tests of UdpTransport's reliable lane over loopback: a host on an ephemeral port and a client
 * that joins it by name. The lag simulation's static values make datagrams arrive out of order,
 * go missing or lose their ack; Dispose puts them back to 0 and closes both sockets.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using InsideCoop.Net;
using Xunit;

namespace InsideCoop.Tests
{
    [Collection("game")]
    public class UdpTransportTests : IDisposable
    {
        readonly UdpTransport host = new UdpTransport(0);
        readonly UdpTransport client;
        // What the host handed over, in arrival order.
        readonly List<byte[]> got = new List<byte[]>();
        readonly List<bool> lanes = new List<bool>();

        public UdpTransportTests()
        {
            client = new UdpTransport(0, "localhost", host.LocalPort);
        }

        public void Dispose()
        {
            UdpTransport.SimLatencyMs = UdpTransport.SimJitterMs = UdpTransport.SimLossPercent = 0f;
            host.Shutdown();
            client.Shutdown();
        }

        void OnHost(ulong peer, byte[] buf, int off, int len, bool reliable)
        {
            var b = new byte[len];
            Buffer.BlockCopy(buf, off, b, 0, len);
            got.Add(b);
            lanes.Add(reliable);
        }

        // Polls both sides every 5 ms until done holds; false after 5 s.
        bool Pump(Func<bool> done, bool pollClient = true)
        {
            DateTime until = DateTime.UtcNow.AddSeconds(5);
            while (!done())
            {
                if (DateTime.UtcNow > until) return false;
                host.Poll(OnHost);
                if (pollClient) client.Poll((p, b, o, l, r) => { });
                Thread.Sleep(5);
            }
            return true;
        }

        [Fact]
        public void ReliablePacketsArriveInOrderOnceEachWhenTheWireReordersThem()
        {
            // 0 to 20 ms of delay per datagram reorders a burst.
            UdpTransport.SimLatencyMs = 10f;
            UdpTransport.SimJitterMs = 10f;
            var big = new byte[5000];   // several pieces
            for (int i = 0; i < big.Length; i++) big[i] = (byte)(i * 7);
            for (int i = 0; i < 40; i++)
            {
                byte[] m = i == 20 ? big : new byte[] { (byte)i };
                Assert.True(client.Send(1, m, m.Length, true));
            }

            Assert.True(Pump(() => got.Count >= 40 && client.GetLinkInfo(1).QueuedPackets == 0));
            Assert.Equal(40, got.Count);
            for (int i = 0; i < 40; i++)
                Assert.Equal(i == 20 ? big : new byte[] { (byte)i }, got[i]);
            Assert.DoesNotContain(false, lanes);
        }

        [Fact]
        public void DroppedReliablePacketIsResentUntilAcked()
        {
            UdpTransport.SimLossPercent = 100f;
            Assert.True(client.Send(1, new byte[] { 42 }, 1, true));
            UdpTransport.SimLossPercent = 0f;

            Assert.True(Pump(() => got.Count > 0 && client.GetLinkInfo(1).QueuedPackets == 0));
            Assert.Equal(new byte[] { 42 }, Assert.Single(got));
        }

        [Fact]
        public void ResendAfterALostAckIsNotDeliveredAgain()
        {
            Assert.True(client.Send(1, new byte[] { 7 }, 1, true));
            // The host takes the packet, but its ack goes missing.
            UdpTransport.SimLossPercent = 100f;
            Assert.True(Pump(() => got.Count > 0, pollClient: false));
            UdpTransport.SimLossPercent = 0f;

            // The client resends until the host's ack for the duplicate gets through.
            Assert.True(Pump(() => client.GetLinkInfo(1).QueuedPackets == 0));
            Assert.Equal(new byte[] { 7 }, Assert.Single(got));
        }

        [Fact]
        public void DatagramsHeldByTheLagSimulationStillLeaveAtShutdown()
        {
            UdpTransport.SimLatencyMs = 1000f;
            Assert.True(client.Send(1, new byte[] { 9 }, 1, false));
            client.Shutdown();

            Assert.True(Pump(() => got.Count > 0, pollClient: false));
            Assert.Equal(new byte[] { 9 }, Assert.Single(got));
        }

        [Fact]
        public void GarbageDatagramsAreIgnoredAndTrafficBehindThemGetsThrough()
        {
            using (var raw = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp))
            {
                var to = new IPEndPoint(IPAddress.Loopback, host.LocalPort);
                foreach (byte[] junk in new[] { new byte[0], new byte[] { 99, 1 }, new byte[] { 2, 0 }, new byte[] { 4 } })
                    raw.SendTo(junk, to);
            }
            Assert.True(client.Send(1, new byte[] { 5 }, 1, false));

            Assert.True(Pump(() => got.Count > 0));
            Assert.Equal(new byte[] { 5 }, Assert.Single(got));
            Assert.False(lanes[0]);
        }
    }
}
