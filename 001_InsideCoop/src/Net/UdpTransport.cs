/*
 * Carries the session over plain UDP, for direct connections by address. The host binds its port
 * on every IPv4 address and gives each remote endpoint a peer id of its own; the client binds an
 * ephemeral port and talks only to its one host, peer 1. Every datagram starts with one kind
 * byte. Unreliable data follows it as it is. Reliable data is cut into pieces of at most
 * MaxUnreliableSize bytes, each with a 32-bit little-endian sequence number; the receiver acks
 * every piece, puts them back in order, drops the ones it already has and hands each packet over
 * once, while the sender resends every piece not yet acked. Poll runs once a frame on the main
 * thread and never blocks. SendAlive runs on the keep-alive thread, so everything both touch sits
 * behind one lock, which Poll releases while the handler runs. The static Sim* values let the lag
 * command delay, vary and drop this side's outgoing datagrams.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;

namespace InsideCoop.Net
{
    public sealed class UdpTransport : ITransport
    {
        // Wire format: [kind] then, for the reliable kinds and the ack, [sequence u32 LE].
        const byte KindData = 1;        // unreliable, payload follows the kind byte
        const byte KindLast = 2;        // reliable, the last (or only) piece of a packet
        const byte KindPiece = 3;       // reliable, more pieces of the same packet follow
        const byte KindAck = 4;         // acknowledges one reliable sequence number
        const int SeqHeader = 5;

        /// <summary>Fits in one unfragmented datagram on any path (IPv6 guarantees 1280).</summary>
        const int MaxPayload = 1200;
        const int ResendMs = 300;
        // A peer heard within this time counts as up.
        const int ActiveMs = 5000;
        // Reliable pieces further than this ahead of the next expected one are dropped unacked
        // and come again with the resends.
        const int Window = 4096;
        // Datagrams read per Poll at most, so a flood cannot hold the frame.
        const int MaxReadsPerPoll = 4096;

        /// <summary>Set by the lag command: delay (ms), ± variation (ms) and loss (percent).</summary>
        public static float SimLatencyMs, SimJitterMs, SimLossPercent;

        sealed class Unacked { public uint Seq; public byte[] Data; public int SentAt; }
        sealed class Held { public EndPoint To; public byte[] Data; public int Due; }
        struct Ready { public Peer From; public byte[] Buf; public int Off, Len; public bool Reliable; }

        sealed class Peer
        {
            public ulong Id;
            public EndPoint End;
            public bool Heard, Closed;
            public int LastHeard;
            public uint NextSend, NextRecv;
            public readonly List<Unacked> Waiting = new List<Unacked>();
            // Reliable datagrams that came ahead of a gap, by sequence number.
            public readonly Dictionary<uint, byte[]> Early = new Dictionary<uint, byte[]>();
            // Pieces of the packet being put together.
            public readonly MemoryStream Partial = new MemoryStream();
        }

        readonly object gate = new object();
        readonly Socket socket;
        readonly bool client;
        readonly Dictionary<ulong, Peer> peers = new Dictionary<ulong, Peer>();
        readonly List<Held> held = new List<Held>();
        readonly List<Ready> ready = new List<Ready>();
        readonly byte[] rbuf = new byte[65536];
        readonly byte[] sbuf = new byte[MaxPayload + SeqHeader];
        readonly Random rng = new Random();
        ulong nextId = 1;
        bool closed, polling;

        public string Name => "UDP";
        public int MaxUnreliableSize => MaxPayload;
        public int LocalPort { get; }

        /// <summary>
        /// With no host, listens on localPort; with one (a name or an address), binds localPort
        /// (0 for any) and makes that host peer 1.
        /// </summary>
        public UdpTransport(int localPort, string host = null, int hostPort = 0)
        {
            IPAddress target = host != null ? Resolve(host) : null;
            AddressFamily family = target != null ? target.AddressFamily : AddressFamily.InterNetwork;
            socket = new Socket(family, SocketType.Dgram, ProtocolType.Udp);
            try
            {
                socket.Blocking = false;
                // Room for a burst of pieces, such as a large reliable packet.
                try { socket.ReceiveBufferSize = 1 << 20; socket.SendBufferSize = 1 << 20; }
                catch (SocketException) { }
                socket.Bind(new IPEndPoint(family == AddressFamily.InterNetworkV6 ? IPAddress.IPv6Any : IPAddress.Any, localPort));
                LocalPort = ((IPEndPoint)socket.LocalEndPoint).Port;
                if (target != null)
                {
                    client = true;
                    AddPeer(new IPEndPoint(target, hostPort));
                }
            }
            catch
            {
                socket.Close();
                throw;
            }
        }

        // An address as it is, otherwise the host name's first IPv4 address, else its first.
        static IPAddress Resolve(string host)
        {
            if (IPAddress.TryParse(host, out IPAddress ip)) return ip;
            IPAddress[] all = Dns.GetHostAddresses(host);
            foreach (IPAddress a in all)
                if (a.AddressFamily == AddressFamily.InterNetwork) return a;
            if (all.Length == 0) throw new SocketException((int)SocketError.HostNotFound);
            return all[0];
        }

        Peer AddPeer(EndPoint end)
        {
            var p = new Peer { Id = nextId++, End = end };
            peers[p.Id] = p;
            return p;
        }

        public bool Send(ulong peer, byte[] data, int length, bool reliable)
        {
            lock (gate)
            {
                if (closed || length < 0 || length > data.Length || !peers.TryGetValue(peer, out Peer p)) return false;
                if (!reliable)
                {
                    if (length > MaxPayload) return false;
                    sbuf[0] = KindData;
                    Buffer.BlockCopy(data, 0, sbuf, 1, length);
                    Out(p.End, sbuf, length + 1, true);
                    return true;
                }
                // A packet of 0 bytes still goes as one empty piece.
                int at = 0;
                do
                {
                    int n = Math.Min(MaxPayload, length - at);
                    var u = new Unacked { Seq = p.NextSend++, Data = new byte[SeqHeader + n], SentAt = Environment.TickCount };
                    u.Data[0] = at + n < length ? KindPiece : KindLast;
                    PutSeq(u.Data, u.Seq);
                    Buffer.BlockCopy(data, at, u.Data, SeqHeader, n);
                    p.Waiting.Add(u);
                    Out(p.End, u.Data, u.Data.Length, true);
                    at += n;
                }
                while (at < length);
                return true;
            }
        }

        /// <summary>
        /// Goes out at once to every peer as unreliable data, past the lag simulation's delay,
        /// because the main thread that would send held datagrams is standing still.
        /// </summary>
        public void SendAlive(byte[] data, int length)
        {
            lock (gate)
            {
                if (closed || length < 0 || length > MaxPayload) return;
                sbuf[0] = KindData;
                Buffer.BlockCopy(data, 0, sbuf, 1, length);
                foreach (Peer p in peers.Values) Out(p.End, sbuf, length + 1, false);
            }
        }

        public void Poll(PacketHandler onReceive)
        {
            lock (gate)
            {
                if (closed) return;
                Flush();
                // A handler that polls again (Session.Stop does) only presses sends out.
                if (polling) return;
                polling = true;
            }
            try
            {
                for (int reads = 0; reads < MaxReadsPerPoll; reads++)
                {
                    lock (gate)
                    {
                        if (closed || !ReceiveOne()) return;
                    }
                    // Outside the lock, so the keep-alive thread is never held up by a handler. A
                    // handler that throws must not lose the packets behind it, which are acked.
                    for (int i = 0; i < ready.Count; i++)
                    {
                        Ready d = ready[i];
                        try { if (!d.From.Closed) onReceive(d.From.Id, d.Buf, d.Off, d.Len, d.Reliable); }
                        catch (Exception e) { Plugin.Log.LogError("[UDP] packet from " + d.From.End + " failed: " + e); }
                        if (closed) return;
                    }
                    ready.Clear();
                }
            }
            finally
            {
                ready.Clear();
                polling = false;
            }
        }

        // Sends the held datagrams that are due and resends the reliable pieces not acked in time.
        void Flush()
        {
            int now = Environment.TickCount;
            for (int i = 0; i < held.Count; i++)
            {
                if (now - held[i].Due < 0) continue;
                Put(held[i].To, held[i].Data, held[i].Data.Length);
                held.RemoveAt(i--);
            }
            foreach (Peer p in peers.Values)
                foreach (Unacked u in p.Waiting)
                    if (now - u.SentAt >= ResendMs)
                    {
                        u.SentAt = now;
                        Out(p.End, u.Data, u.Data.Length, true);
                    }
        }

        // Reads one datagram into ready. False when nothing is waiting.
        bool ReceiveOne()
        {
            EndPoint from = new IPEndPoint(socket.AddressFamily == AddressFamily.InterNetworkV6 ? IPAddress.IPv6Any : IPAddress.Any, 0);
            int len;
            try
            {
                // Poll rather than Available: an empty datagram reads as 0 bytes available on
                // some systems and would stay in front of the queue.
                if (!socket.Poll(0, SelectMode.SelectRead)) return false;
                len = socket.ReceiveFrom(rbuf, 0, rbuf.Length, SocketFlags.None, ref from);
            }
            catch (SocketException e)
            {
                // An ICMP port-unreachable from a peer that went away comes back as
                // ConnectionReset; the datagrams behind it are still worth reading.
                return e.SocketErrorCode == SocketError.ConnectionReset;
            }
            Handle(from, len);
            return true;
        }

        void Handle(EndPoint from, int len)
        {
            if (len < 1) return;
            byte kind = rbuf[0];
            if (kind < KindData || kind > KindAck || (kind != KindData && len < SeqHeader)) return;
            uint seq = kind == KindData ? 0 : GetSeq(rbuf);
            Peer p = null;
            foreach (Peer q in peers.Values)
                if (q.End.Equals(from)) { p = q; break; }
            if (p == null)
            {
                // Only a host takes new peers, and only on something that can start a
                // conversation: not an ack, not a reliable piece from the middle of an old one.
                if (client || kind == KindAck || (kind != KindData && seq != 0)) return;
                p = AddPeer(from);
            }
            p.Heard = true;
            p.LastHeard = Environment.TickCount;

            if (kind == KindData)
            {
                ready.Add(new Ready { From = p, Buf = rbuf, Off = 1, Len = len - 1, Reliable = false });
                return;
            }
            if (kind == KindAck)
            {
                p.Waiting.RemoveAll(u => u.Seq == seq);
                return;
            }
            int ahead = (int)(seq - p.NextRecv);
            if (ahead >= Window) return;
            // Acked again even when it is a duplicate, because the first ack may have been lost.
            sbuf[0] = KindAck;
            PutSeq(sbuf, seq);
            Out(p.End, sbuf, SeqHeader, true);
            if (ahead < 0 || p.Early.ContainsKey(seq)) return;
            if (ahead > 0)
            {
                var copy = new byte[len];
                Buffer.BlockCopy(rbuf, 0, copy, 0, len);
                p.Early[seq] = copy;
                return;
            }
            Take(p, rbuf, len);
            while (p.Early.TryGetValue(p.NextRecv, out byte[] next))
            {
                p.Early.Remove(p.NextRecv);
                Take(p, next, next.Length);
            }
        }

        // The next reliable piece in order: kept until its packet is complete, then made ready.
        void Take(Peer p, byte[] dgram, int len)
        {
            p.NextRecv++;
            if (dgram[0] == KindLast && p.Partial.Length == 0)
            {
                ready.Add(new Ready { From = p, Buf = dgram, Off = SeqHeader, Len = len - SeqHeader, Reliable = true });
                return;
            }
            p.Partial.Write(dgram, SeqHeader, len - SeqHeader);
            if (dgram[0] == KindPiece) return;
            ready.Add(new Ready { From = p, Buf = p.Partial.ToArray(), Off = 0, Len = (int)p.Partial.Length, Reliable = true });
            p.Partial.SetLength(0);
        }

        // Applies the lag simulation to one outgoing datagram: dropped, held until due, or sent.
        void Out(EndPoint to, byte[] buf, int len, bool delayable)
        {
            if (SimLossPercent > 0f && rng.NextDouble() * 100.0 < SimLossPercent) return;
            int delay = delayable ? (int)(SimLatencyMs + SimJitterMs * (rng.NextDouble() * 2.0 - 1.0)) : 0;
            if (delay <= 0)
            {
                Put(to, buf, len);
                return;
            }
            var copy = new byte[len];
            Buffer.BlockCopy(buf, 0, copy, 0, len);
            held.Add(new Held { To = to, Data = copy, Due = Environment.TickCount + delay });
        }

        void Put(EndPoint to, byte[] buf, int len)
        {
            // A full buffer or an unreachable network loses the datagram, as the wire would.
            try { socket.SendTo(buf, 0, len, SocketFlags.None, to); }
            catch (SocketException) { }
        }

        static void PutSeq(byte[] b, uint seq)
        {
            b[1] = (byte)seq; b[2] = (byte)(seq >> 8); b[3] = (byte)(seq >> 16); b[4] = (byte)(seq >> 24);
        }

        static uint GetSeq(byte[] b) => b[1] | (uint)b[2] << 8 | (uint)b[3] << 16 | (uint)b[4] << 24;

        public void ClosePeer(ulong peer)
        {
            lock (gate)
                if (peers.TryGetValue(peer, out Peer p)) { p.Closed = true; peers.Remove(peer); }
        }

        public void Shutdown()
        {
            lock (gate)
            {
                if (closed) return;
                closed = true;
                foreach (Peer p in peers.Values) p.Closed = true;
                peers.Clear();
                // What the lag simulation holds still goes out, such as the goodbye.
                foreach (Held h in held) Put(h.To, h.Data, h.Data.Length);
                held.Clear();
                socket.Close();
            }
        }

        public string DescribePeer(ulong peer)
        {
            lock (gate)
                return peers.TryGetValue(peer, out Peer p) ? p.End.ToString() : "peer " + peer + " (closed)";
        }

        public LinkInfo GetLinkInfo(ulong peer)
        {
            lock (gate)
            {
                var info = new LinkInfo();
                if (!peers.TryGetValue(peer, out Peer p)) return info;
                info.Active = p.Heard && Environment.TickCount - p.LastHeard < ActiveMs;
                info.Connecting = client && !p.Heard;
                info.QueuedPackets = p.Waiting.Count;
                foreach (Unacked u in p.Waiting) info.QueuedBytes += u.Data.Length - SeqHeader;
                return info;
            }
        }
    }
}
