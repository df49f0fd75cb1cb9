/*
 * Stand-in for Steam's servers: the users, lobbies and P2P packets of this process, kept in its
 * memory. Every change happens under one lock, because the mod sends keep-alives from a thread of
 * its own. What the local user is told waits in a queue until SteamAPI.RunCallbacks delivers it.
 * Other users (see OtherSteamUser) read their packets directly and accept every session; the
 * local user reads only packets of sessions it accepted or opened by sending.
 */
using System;
using System.Collections.Generic;

namespace Steamworks
{
    internal sealed class Account
    {
        public ulong Id;
        public string Name;
        public bool Local, Friend;     // Friend: on the local user's friends list
        public readonly HashSet<ulong> Accepted = new HashSet<ulong>();
        public readonly Dictionary<ulong, byte> Failed = new Dictionary<ulong, byte>();
        public readonly List<Packet> Inbox = new List<Packet>();
    }

    internal sealed class Packet
    {
        public ulong From;
        public int Channel;
        public byte[] Data;
    }

    internal sealed class Lobby
    {
        public ulong Id, Owner;
        public int Max;
        public readonly List<ulong> Members = new List<ulong>();
        public readonly Dictionary<string, string> Data = new Dictionary<string, string>();
    }

    internal static class SteamMemory
    {
        public const int MaxUnreliable = 1200, MaxReliable = 1024 * 1024;
        public const byte ErrorNotLoggedIn = 3;   // k_EP2PSessionErrorDestinationNotLoggedIn

        public static readonly object Lock = new object();
        public static readonly Dictionary<ulong, Account> Users = new Dictionary<ulong, Account>();
        public static readonly List<Lobby> Lobbies = new List<Lobby>();
        public static Account Local;
        /// <summary>The lobbies of the last RequestLobbyList, by index.</summary>
        public static readonly List<ulong> Listed = new List<ulong>();

        static readonly List<Action> pending = new List<Action>();
        static ulong nextAccount = 76561197960265729, nextLobby = 109775240917000001, nextCall = 1;

        public static Account NewAccount(string name, bool local, bool friend)
        {
            lock (Lock)
            {
                var a = new Account { Id = nextAccount++, Name = name, Local = local, Friend = friend };
                Users[a.Id] = a;
                return a;
            }
        }

        public static Account Me()
        {
            if (Local == null) throw new InvalidOperationException("Steamworks is not initialized.");
            return Local;
        }

        public static void Post(Action deliver) { lock (Lock) pending.Add(deliver); }

        public static void RunPending()
        {
            Action[] now;
            lock (Lock) { now = pending.ToArray(); pending.Clear(); }
            foreach (var deliver in now) deliver();
        }

        /// <summary>Starts a call whose result reaches its CallResult at the next RunCallbacks.</summary>
        public static SteamAPICall_t Complete<T>(T result) where T : struct
        {
            SteamAPICall_t call;
            lock (Lock) call = new SteamAPICall_t(nextCall++);
            Post(() => CallResult<T>.Dispatch(call, result));
            return call;
        }

        public static Lobby FindLobby(ulong id) { lock (Lock) return Lobbies.Find(l => l.Id == id); }

        /// <summary>Every lobby is listed and open to join, whatever its type.</summary>
        public static ulong CreateLobby(Account a, int max)
        {
            lock (Lock)
            {
                var l = new Lobby { Id = nextLobby++, Owner = a.Id, Max = max };
                l.Members.Add(a.Id);
                Lobbies.Add(l);
                return l.Id;
            }
        }

        public static EChatRoomEnterResponse JoinLobby(Account a, ulong id)
        {
            lock (Lock)
            {
                var l = FindLobby(id);
                if (l == null) return EChatRoomEnterResponse.k_EChatRoomEnterResponseDoesntExist;
                if (!l.Members.Contains(a.Id))
                {
                    if (l.Members.Count >= l.Max) return EChatRoomEnterResponse.k_EChatRoomEnterResponseFull;
                    l.Members.Add(a.Id);
                }
                return EChatRoomEnterResponse.k_EChatRoomEnterResponseSuccess;
            }
        }

        /// <summary>The next member becomes the owner; an empty lobby is gone.</summary>
        public static void LeaveLobby(Account a, ulong id)
        {
            lock (Lock)
            {
                var l = FindLobby(id);
                if (l == null || !l.Members.Remove(a.Id)) return;
                if (l.Members.Count == 0) Lobbies.Remove(l);
                else if (l.Owner == a.Id) l.Owner = l.Members[0];
            }
        }

        /// <summary>Only the owner sets a lobby's data.</summary>
        public static bool SetLobbyData(Account a, ulong id, string key, string value)
        {
            lock (Lock)
            {
                var l = FindLobby(id);
                if (l == null || l.Owner != a.Id) return false;
                l.Data[key] = value ?? "";
                return true;
            }
        }

        public static string GetLobbyData(ulong id, string key)
        {
            lock (Lock)
            {
                var l = FindLobby(id);
                return l != null && l.Data.TryGetValue(key, out var v) ? v : "";
            }
        }

        /// <summary>
        /// Refuses a packet over the lane's size. A packet to a user who is not logged on fails its
        /// session once: the sender reads the error in its session state and, if local, gets a
        /// P2PSessionConnectFail_t. Packets from a user whose session the local user has not
        /// accepted wait until it is; the first of them raises a P2PSessionRequest_t.
        /// </summary>
        public static bool Send(Account from, ulong to, byte[] data, uint length, EP2PSend type, int channel)
        {
            lock (Lock)
            {
                if (data == null || length > data.Length
                    || length > (type == EP2PSend.k_EP2PSendUnreliable ? MaxUnreliable : MaxReliable)) return false;
                from.Accepted.Add(to);
                if (!Users.TryGetValue(to, out var dest))
                {
                    if (from.Failed.ContainsKey(to)) return true;
                    from.Failed[to] = ErrorNotLoggedIn;
                    if (from.Local)
                        Post(() => Callback<P2PSessionConnectFail_t>.Dispatch(new P2PSessionConnectFail_t
                            { m_steamIDRemote = new CSteamID(to), m_eP2PSessionError = ErrorNotLoggedIn }));
                    return true;
                }
                var copy = new byte[length];
                Array.Copy(data, copy, length);
                if (dest.Local && !dest.Accepted.Contains(from.Id) && !dest.Inbox.Exists(p => p.From == from.Id))
                    Post(() => Callback<P2PSessionRequest_t>.Dispatch(new P2PSessionRequest_t { m_steamIDRemote = new CSteamID(from.Id) }));
                dest.Inbox.Add(new Packet { From = from.Id, Channel = channel, Data = copy });
                return true;
            }
        }

        /// <summary>The oldest readable packet on the channel, taken out of the inbox or not.</summary>
        public static Packet Next(Account me, int channel, bool take)
        {
            lock (Lock)
            {
                int i = me.Inbox.FindIndex(p => p.Channel == channel && (!me.Local || me.Accepted.Contains(p.From)));
                if (i < 0) return null;
                var p = me.Inbox[i];
                if (take) me.Inbox.RemoveAt(i);
                return p;
            }
        }

        /// <summary>
        /// In memory nothing goes over a relay; packets count as queued until the other user reads
        /// them.
        /// </summary>
        public static bool SessionState(Account me, ulong remote, out P2PSessionState_t state)
        {
            lock (Lock)
            {
                state = default(P2PSessionState_t);
                bool failed = me.Failed.TryGetValue(remote, out byte error);
                if (!failed && !me.Accepted.Contains(remote) && !me.Inbox.Exists(p => p.From == remote)) return false;
                bool active = !failed && me.Accepted.Contains(remote) && Users.ContainsKey(remote);
                state.m_bConnectionActive = (byte)(active ? 1 : 0);
                state.m_bConnecting = (byte)(!active && !failed ? 1 : 0);
                state.m_eP2PSessionError = error;
                if (Users.TryGetValue(remote, out var other))
                    foreach (var p in other.Inbox)
                        if (p.From == me.Id) { state.m_nPacketsQueuedForSend++; state.m_nBytesQueuedForSend += p.Data.Length; }
                return true;
            }
        }

        /// <summary>Closing a session drops what waits from that user and clears its error.</summary>
        public static void Close(Account me, ulong remote)
        {
            lock (Lock)
            {
                me.Accepted.Remove(remote);
                me.Failed.Remove(remote);
                me.Inbox.RemoveAll(p => p.From == remote);
            }
        }

        public static void LogOff(Account a)
        {
            lock (Lock)
            {
                foreach (var l in Lobbies.ToArray()) LeaveLobby(a, l.Id);
                Users.Remove(a.Id);
            }
        }
    }
}
