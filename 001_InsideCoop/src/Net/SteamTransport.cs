/*
 * Carries the session's packets over Steam's peer-to-peer networking, addressed by Steam id.
 * Unreliable packets travel on channel 0 and reliable ones on channel 1, so the receiver knows the
 * lane each came on. A user who opens a session is accepted when AcceptFilter allows it. A session
 * that fails raises OnPeerFailed and counts in SessionFailures; a send that Steam refuses counts in
 * SendFailures. Shutdown closes every session and drops the callbacks.
 */
using System;
using System.Collections.Generic;
using Steamworks;

namespace InsideCoop.Net
{
    public sealed class SteamTransport : ITransport
    {
        const int ChannelUnreliable = 0, ChannelReliable = 1;

        /// <summary>Decides whether a user who opens a session is accepted; unset accepts nobody.</summary>
        public Func<ulong, bool> AcceptFilter;
        /// <summary>Raised with the user's id when the P2P session to that user fails.</summary>
        public event Action<ulong> OnPeerFailed;
        public int SendFailures { get; private set; }
        public int SessionFailures { get; private set; }
        /// <summary>Steam's error code of the last failed session.</summary>
        public int LastSessionError { get; private set; }

        public static bool SteamUp
        {
            get { try { return SteamAPI.IsSteamRunning(); } catch { return false; } }
        }

        public string Name => "Steam";
        public int MaxUnreliableSize => 1200;

        /// <summary>
        /// The users this transport has sent to. SendAlive reads it from the keep-alive thread, so
        /// it is only touched under its lock.
        /// </summary>
        readonly HashSet<ulong> peers = new HashSet<ulong>();
        byte[] buffer = new byte[2048];
        Callback<P2PSessionRequest_t> requested;
        Callback<P2PSessionConnectFail_t> failed;
        volatile bool closed;

        public SteamTransport()
        {
            requested = Callback<P2PSessionRequest_t>.Create(OnSessionRequest);
            failed = Callback<P2PSessionConnectFail_t>.Create(OnSessionFailed);
        }

        void OnSessionRequest(P2PSessionRequest_t p)
        {
            ulong id = p.m_steamIDRemote.m_SteamID;
            if (closed || AcceptFilter == null || !AcceptFilter(id))
            {
                Plugin.Log.LogInfo("[Steam] session request from " + DescribePeer(id) + " ignored");
                return;
            }
            SteamNetworking.AcceptP2PSessionWithUser(p.m_steamIDRemote);
            Plugin.Log.LogInfo("[Steam] session with " + DescribePeer(id) + " accepted");
        }

        void OnSessionFailed(P2PSessionConnectFail_t p)
        {
            ulong id = p.m_steamIDRemote.m_SteamID;
            lock (peers) if (closed || !peers.Contains(id)) return;
            SessionFailures++;
            LastSessionError = p.m_eP2PSessionError;
            Plugin.Log.LogWarning("[Steam] session with " + DescribePeer(id) + " failed, error " + LastSessionError);
            OnPeerFailed?.Invoke(id);
        }

        public void Poll(PacketHandler onReceive)
        {
            // The handler may shut this transport down; reading stops there.
            for (int ch = ChannelUnreliable; ch <= ChannelReliable; ch++)
                while (!closed && SteamNetworking.IsP2PPacketAvailable(out uint size, ch))
                {
                    if (size > buffer.Length) buffer = new byte[size];
                    if (!SteamNetworking.ReadP2PPacket(buffer, (uint)buffer.Length, out uint n, out CSteamID from, ch)) break;
                    onReceive(from.m_SteamID, buffer, 0, (int)n, ch == ChannelReliable);
                }
        }

        public bool Send(ulong peer, byte[] data, int length, bool reliable)
        {
            if (closed) return false;
            lock (peers) peers.Add(peer);
            bool ok = SteamNetworking.SendP2PPacket(new CSteamID(peer), data, (uint)length,
                reliable ? EP2PSend.k_EP2PSendReliable : EP2PSend.k_EP2PSendUnreliable,
                reliable ? ChannelReliable : ChannelUnreliable);
            if (!ok)
            {
                SendFailures++;
                Plugin.Log.LogWarning("[Steam] send of " + length + " bytes to " + DescribePeer(peer) + " refused");
            }
            return ok;
        }

        /// <summary>Runs on the keep-alive thread: an unreliable packet to each peer.</summary>
        public void SendAlive(byte[] data, int length)
        {
            ulong[] to;
            lock (peers) { to = new ulong[peers.Count]; peers.CopyTo(to); }
            foreach (ulong peer in to)
                if (!closed)
                    SteamNetworking.SendP2PPacket(new CSteamID(peer), data, (uint)length, EP2PSend.k_EP2PSendUnreliable, ChannelUnreliable);
        }

        public void ClosePeer(ulong peer)
        {
            lock (peers) peers.Remove(peer);
            SteamNetworking.CloseP2PSessionWithUser(new CSteamID(peer));
        }

        public void Shutdown()
        {
            if (closed) return;
            closed = true;
            ulong[] all;
            lock (peers) { all = new ulong[peers.Count]; peers.CopyTo(all); peers.Clear(); }
            foreach (ulong peer in all) SteamNetworking.CloseP2PSessionWithUser(new CSteamID(peer));
            requested.Dispose();
            failed.Dispose();
        }

        public string DescribePeer(ulong peer) => SteamFriends.GetFriendPersonaName(new CSteamID(peer)) + " (" + peer + ")";

        public LinkInfo GetLinkInfo(ulong peer)
        {
            if (!SteamNetworking.GetP2PSessionState(new CSteamID(peer), out P2PSessionState_t s)) return new LinkInfo();
            return new LinkInfo
            {
                Relay = s.m_bUsingRelay != 0,
                Active = s.m_bConnectionActive != 0,
                Connecting = s.m_bConnecting != 0,
                Error = s.m_eP2PSessionError,
                QueuedPackets = s.m_nPacketsQueuedForSend,
                QueuedBytes = s.m_nBytesQueuedForSend,
            };
        }
    }
}
