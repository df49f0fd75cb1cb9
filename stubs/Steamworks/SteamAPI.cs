/*
 * Stand-in for Steam's client API: start-up, callbacks and the interfaces that the mod calls
 * (user, friends, matchmaking, P2P networking), all acting for the one local user over the
 * in-memory state of SteamMemory. Steam counts as running; Init signs in the local user under the
 * OS user name. Callbacks and call results wait until RunCallbacks, which the game calls once a
 * frame. The overlay is not drawn.
 */
using System;
using System.Collections.Generic;

namespace Steamworks
{
    public static class SteamAPI
    {
        /// <summary>
        /// Always succeeds in this stub. Steam's Init returns false when its client is not running.
        /// </summary>
        public static bool Init()
        {
            lock (SteamMemory.Lock)
                if (SteamMemory.Local == null)
                    SteamMemory.Local = SteamMemory.NewAccount(Environment.UserName, true, false);
            return true;
        }

        public static void RunCallbacks() => SteamMemory.RunPending();

        /// <summary>
        /// Fixed at true here. Steam reports whether its client process is actually running.
        /// </summary>
        public static bool IsSteamRunning() => true;
    }

    /// <summary>A handler for every callback of type T that Steam delivers, until disposed.</summary>
    public sealed class Callback<T> : IDisposable where T : struct
    {
        public delegate void DispatchDelegate(T param);

        static readonly List<Callback<T>> live = new List<Callback<T>>();
        DispatchDelegate func;

        public static Callback<T> Create(DispatchDelegate func)
        {
            var c = new Callback<T> { func = func };
            lock (live) live.Add(c);
            return c;
        }

        public void Dispose() { lock (live) live.Remove(this); }

        internal static void Dispatch(T param)
        {
            Callback<T>[] now;
            lock (live) now = live.ToArray();
            foreach (var c in now) c.func(param);
        }
    }

    /// <summary>The handler for the result of one asynchronous call, set again for each call.</summary>
    public sealed class CallResult<T> where T : struct
    {
        public delegate void APIDispatchDelegate(T param, bool bIOFailure);

        static readonly List<CallResult<T>> waiting = new List<CallResult<T>>();
        APIDispatchDelegate func;
        ulong call;

        public static CallResult<T> Create(APIDispatchDelegate func = null) => new CallResult<T> { func = func };

        public void Set(SteamAPICall_t hAPICall, APIDispatchDelegate func = null)
        {
            if (func != null) this.func = func;
            lock (waiting)
            {
                call = hAPICall.m_SteamAPICall;
                if (!waiting.Contains(this)) waiting.Add(this);
            }
        }

        internal static void Dispatch(SteamAPICall_t hAPICall, T param)
        {
            CallResult<T> c;
            lock (waiting)
            {
                c = waiting.Find(w => w.call == hAPICall.m_SteamAPICall);
                if (c == null) return;
                waiting.Remove(c);
            }
            // bIOFailure is always false in this stub. Steam sets it when the result of the call
            // could not be retrieved.
            c.func?.Invoke(param, false);
        }
    }

    public static class SteamUser
    {
        public static CSteamID GetSteamID() => new CSteamID(SteamMemory.Me().Id);
    }

    public static class SteamFriends
    {
        public static string GetPersonaName() => SteamMemory.Me().Name;

        public static string GetFriendPersonaName(CSteamID steamIDFriend)
        {
            lock (SteamMemory.Lock)
                return SteamMemory.Users.TryGetValue(steamIDFriend.m_SteamID, out var a) ? a.Name : "[unknown]";
        }

        /// <summary>
        /// The flags are ignored here, so any account marked Friend counts. Steam checks only the
        /// relationships that the flags name.
        /// </summary>
        public static bool HasFriend(CSteamID steamIDFriend, EFriendFlags iFriendFlags)
        {
            lock (SteamMemory.Lock)
                return SteamMemory.Users.TryGetValue(steamIDFriend.m_SteamID, out var a) && a.Friend;
        }

        /// <summary>
        /// Both overlay calls have empty bodies in this stub. In Steam the first opens the overlay
        /// and the second opens its invite dialog for the lobby.
        /// </summary>
        public static void ActivateGameOverlay(string pchDialog) { }

        public static void ActivateGameOverlayInviteDialog(CSteamID steamIDLobby) { }
    }

    public static class SteamMatchmaking
    {
        /// <summary>
        /// The lobby type is ignored and the result is always OK in this stub. In Steam a private
        /// lobby stays out of lobby searches, and creating a lobby can fail.
        /// </summary>
        public static SteamAPICall_t CreateLobby(ELobbyType eLobbyType, int cMaxMembers)
        {
            ulong id = SteamMemory.CreateLobby(SteamMemory.Me(), cMaxMembers);
            return SteamMemory.Complete(new LobbyCreated_t { m_eResult = EResult.k_EResultOK, m_ulSteamIDLobby = id });
        }

        public static SteamAPICall_t JoinLobby(CSteamID steamIDLobby)
        {
            var r = SteamMemory.JoinLobby(SteamMemory.Me(), steamIDLobby.m_SteamID);
            return SteamMemory.Complete(new LobbyEnter_t { m_ulSteamIDLobby = steamIDLobby.m_SteamID, m_EChatRoomEnterResponse = (uint)r });
        }

        public static void LeaveLobby(CSteamID steamIDLobby) => SteamMemory.LeaveLobby(SteamMemory.Me(), steamIDLobby.m_SteamID);

        public static bool SetLobbyData(CSteamID steamIDLobby, string pchKey, string pchValue) =>
            SteamMemory.SetLobbyData(SteamMemory.Me(), steamIDLobby.m_SteamID, pchKey, pchValue);

        public static string GetLobbyData(CSteamID steamIDLobby, string pchKey) => SteamMemory.GetLobbyData(steamIDLobby.m_SteamID, pchKey);

        public static CSteamID GetLobbyOwner(CSteamID steamIDLobby)
        {
            var l = SteamMemory.FindLobby(steamIDLobby.m_SteamID);
            return new CSteamID(l != null ? l.Owner : 0);
        }

        /// <summary>Lists every lobby in memory; GetLobbyByIndex reads the list.</summary>
        public static SteamAPICall_t RequestLobbyList()
        {
            SteamMemory.Me();
            uint n;
            lock (SteamMemory.Lock)
            {
                SteamMemory.Listed.Clear();
                foreach (var l in SteamMemory.Lobbies) SteamMemory.Listed.Add(l.Id);
                n = (uint)SteamMemory.Listed.Count;
            }
            return SteamMemory.Complete(new LobbyMatchList_t { m_nLobbiesMatching = n });
        }

        public static CSteamID GetLobbyByIndex(int iLobby)
        {
            lock (SteamMemory.Lock)
                return new CSteamID(iLobby >= 0 && iLobby < SteamMemory.Listed.Count ? SteamMemory.Listed[iLobby] : 0);
        }
    }

    public static class SteamNetworking
    {
        public static bool SendP2PPacket(CSteamID steamIDRemote, byte[] pubData, uint cubData, EP2PSend eP2PSendType, int nChannel = 0) =>
            SteamMemory.Send(SteamMemory.Me(), steamIDRemote.m_SteamID, pubData, cubData, eP2PSendType, nChannel);

        public static bool IsP2PPacketAvailable(out uint pcubMsgSize, int nChannel = 0)
        {
            var p = SteamMemory.Next(SteamMemory.Me(), nChannel, false);
            pcubMsgSize = p != null ? (uint)p.Data.Length : 0;
            return p != null;
        }

        /// <summary>Takes the packet only when it fits in the buffer.</summary>
        public static bool ReadP2PPacket(byte[] pubDest, uint cubDest, out uint pcubMsgSize, out CSteamID psteamIDRemote, int nChannel = 0)
        {
            var me = SteamMemory.Me();
            lock (SteamMemory.Lock)
            {
                var p = SteamMemory.Next(me, nChannel, false);
                bool fits = p != null && p.Data.Length <= cubDest && p.Data.Length <= pubDest.Length;
                if (fits) Array.Copy(SteamMemory.Next(me, nChannel, true).Data, pubDest, p.Data.Length);
                pcubMsgSize = fits ? (uint)p.Data.Length : 0;
                psteamIDRemote = new CSteamID(fits ? p.From : 0);
                return fits;
            }
        }

        public static bool AcceptP2PSessionWithUser(CSteamID steamIDRemote)
        {
            var me = SteamMemory.Me();
            lock (SteamMemory.Lock) me.Accepted.Add(steamIDRemote.m_SteamID);
            return true;
        }

        public static bool CloseP2PSessionWithUser(CSteamID steamIDRemote)
        {
            SteamMemory.Close(SteamMemory.Me(), steamIDRemote.m_SteamID);
            return true;
        }

        public static bool GetP2PSessionState(CSteamID steamIDRemote, out P2PSessionState_t pConnectionState) =>
            SteamMemory.SessionState(SteamMemory.Me(), steamIDRemote.m_SteamID, out pConnectionState);
    }
}
