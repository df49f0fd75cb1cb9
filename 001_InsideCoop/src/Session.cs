/*
 * Runs the connection between host and client over an ITransport, either UDP or Steam. Begin opens
 * a session and Stop closes it. Each frame, Update polls the transport into Receive, which routes
 * each packet by its first byte to a handler registered with On. Update then drives the handshake
 * (Hello, then Welcome or Reject), once-a-second pings and the silence timeouts. A background
 * thread sends one-byte Alive packets while Unity's Update stands still, and the partner uses them
 * to tell a stalled game from a lost one. All outgoing messages share one ByteWriter, so each
 * message is built with Begin and sent before the next Begin.
 */
using System;
using System.Text;
using Steamworks;
using UnityEngine;
using InsideCoop.Coop;
using InsideCoop.Net;
using InsideCoop.Util;

namespace InsideCoop
{
    /// <summary>
    /// The link between two players. One of them hosts, the other joins.
    /// Nothing here knows the game; everything game-specific lives in
    /// BoySync and the Coop classes.
    /// </summary>
    static class Session
    {
        /// <summary>
        /// Off between sessions. Begin sets Host or Client, and Stop sets Off again.
        /// </summary>
        public enum Mode { Off, Host, Client }

        public static Mode Current { get; private set; } = Mode.Off;
        public static bool IsHost => Current == Mode.Host;
        public static bool IsClient => Current == Mode.Client;
        /// <summary>
        /// Becomes true only after the handshake, through SetConnected. A client gets there on
        /// Welcome, and a host on a valid Hello.
        /// </summary>
        public static bool Connected { get; private set; }
        public static string Status { get; private set; } = "";
        public static string LastError { get; private set; } = "";
        public static string PartnerName { get; private set; } = "";
        /// <summary>Smoothed round trip in seconds, from the pings.</summary>
        public static float Rtt { get; private set; }

        public static ITransport Transport { get; private set; }
        public static SteamLobby Lobby { get; private set; }

        public static event Action OnConnected;
        public static event Action OnDisconnected;

        /// <summary>
        /// The partner's transport id. Zero means no partner, and Send drops every message while it
        /// is zero. A UDP client uses 1, and a host takes the sender of the first Hello it hears.
        /// </summary>
        static ulong peer;
        /// <summary>
        /// All are Time.realtimeSinceStartup values. lastHeard is refreshed by every packet Receive
        /// accepts, including ones with no handler.
        /// </summary>
        static float lastHeard, nextHello, nextPing, nextLobbyData,
            nextLinkLog, connectedAt;
        static bool callbacksReady;
        /// <summary>
        /// Seconds without any packet before a connected partner counts as lost.
        /// </summary>
        const float LostAfter = 30f;

        // Used instead of LostAfter while the partner says it is loading.
        const float LostAfterLoading = 90f;

        // A client that hears nothing from the host this long gives up.
        const float HostSilentAfter = 30f;

        /// <summary>
        /// The whole second of silence last checked for a warning, so each second is considered
        /// only once.
        /// </summary>
        static int lastSilentLog;

        // Keep-alive from a thread of our own. Unity stops our Update
        // calls while the window is in the background (and while the
        // level is loading), so the partner would hear nothing from us.
        static System.Threading.Thread aliveThread;
        /// <summary>
        /// aliveRun keeps the thread looping, and aliveWanted lets it send. Both are volatile
        /// because the thread reads them while the main thread writes them.
        /// </summary>
        static volatile bool aliveRun, aliveWanted;
        /// <summary>
        /// Incremented on the keep-alive thread and reset by Update after it reports a stall.
        /// </summary>
        static volatile int alivesSent;
        // Last time our Update ran; the thread above only sends while
        // Update has stood still.
        static volatile int mainTick = Environment.TickCount;
        /// <summary>
        /// Tick of the previous Update, used to measure how long the game stood still between
        /// frames.
        /// </summary>
        static int prevTick = Environment.TickCount;

        // Pongs before this time are backlog from a stall and not measured.
        static float rttIgnoreUntil;
        // Application.runInBackground as it was before the session.
        static bool runInBackgroundBefore, runInBackgroundSet;

        /// <summary>
        /// Realtime of the first Alive packet in the current stall, or -1 while the partner runs
        /// normally.
        /// </summary>
        static float partnerStillSince = -1f;
        /// <summary>
        /// Realtime of the latest Alive packet. It starts in the past so that the first check in
        /// Update passes.
        /// </summary>
        static float lastAliveAt = -10f;

        /// <summary>
        /// Indexed by message id, so On throws for an id of 64 or more.
        /// </summary>
        static readonly Handler[] handlers = new Handler[64];
        /// <summary>
        /// The one writer behind every Begin(byte). A message must be sent before the next Begin,
        /// or its bytes are overwritten.
        /// </summary>
        static readonly ByteWriter w = new ByteWriter(2048);
        /// <summary>
        /// Reused for every packet, so a handler must read its fields during the call.
        /// </summary>
        static readonly PacketReader r = new PacketReader();

        /// <summary>
        /// The reader is positioned just after the id byte.
        /// </summary>
        public delegate void Handler(PacketReader r, bool reliable);

        /// <summary>
        /// Wakes every 250 ms. It sends only while connected, when Update has not run for at least
        /// 1.5 s and at least 1 s has passed since its last send. For example, if the window goes
        /// to the background at tick T, keep-alives go out from about T+1500, roughly once a
        /// second.
        /// </summary>
        static void AliveLoop()
        {
            // One byte: Proto.MsgAlive.
            byte[] one = new byte[] { Proto.MsgAlive };
            int at = 0;
            while (aliveRun)
            {
                System.Threading.Thread.Sleep(250);
                // Reads Transport once into a local, because the main thread may set it to null at
                // any time.
                var t = Transport;
                if (aliveWanted && t != null
                    && Environment.TickCount - mainTick >= 1500
                    && Environment.TickCount - at >= 1000)
                {
                    at = Environment.TickCount;
                    // Exceptions are swallowed so the thread never dies. SendAlive is used here
                    // instead of Send.
                    try { t.SendAlive(one, 1); alivesSent++; } catch { }
                }
            }
        }

        /// <summary>
        /// The thread starts once per process and is reused by later sessions, which switch it on
        /// and off through aliveWanted.
        /// </summary>
        static void StartAlive()
        {
            if (aliveThread != null) return;
            aliveRun = true;
            aliveThread = new System.Threading.Thread(AliveLoop) { IsBackground = true, Name = "InsideCoop keep-alive" };
            aliveThread.Start();
        }

        public static void OnQuit() { aliveWanted = aliveRun = false; }

        /// <summary>
        /// Sets Application.runInBackground for the session and restores
        /// the earlier value when it ends.
        /// </summary>
        static void KeepRunningInBackground(bool on)
        {
            try
            {
                // runInBackgroundSet makes a second call with on=true keep the first saved value,
                // and lets an off call restore it only once.
                if (on && !runInBackgroundSet)
                {
                    runInBackgroundBefore = Application.runInBackground;
                    runInBackgroundSet = true;
                    Application.runInBackground = true;
                }
                else if (!on && runInBackgroundSet)
                {
                    Application.runInBackground = runInBackgroundBefore;
                    runInBackgroundSet = false;
                }
            }
            catch { }
        }

        /// <summary>
        /// Must run before any packet arrives. It hooks Update to the frame loop and registers the
        /// built-in message handlers.
        /// </summary>
        public static void Init()
        {
            Plugin.OnUpdate += Update;
            // A Steam join request goes to JoinSteam, which refuses while a session is running.
            SteamLobby.OnJoinRequested += id => JoinSteam(id);

            On(Proto.MsgHello, OnHello);
            // Only an unconnected client acts on Welcome, so repeated Welcomes from resent Hellos
            // are ignored.
            On(Proto.MsgWelcome, (rd, rel) =>
            {
                if (IsClient && !Connected)
                {
                    PartnerName = rd.Str();
                    SetConnected();
                }
            });
            // Receive lets Reject through even before a connection is made.
            On(Proto.MsgReject, (rd, rel) =>
            {
                LastError = "Host refused: " + rd.Str();
                Stop("rejected");
            });
            On(Proto.MsgBye, (rd, rel) => PartnerGone("left"));
            On(Proto.MsgPing, (rd, rel) =>
            {
                // Echo: the time the other player sent it, untouched.
                var p = Begin(Proto.MsgPong);
                p.F32(rd.F32());
                Send(p, false);
            });
            // The sample is now minus the echoed send time. It is dropped while rttIgnoreUntil is
            // ahead or the partner stands still. Rtt then moves 30% toward the sample, starting
            // from 0.1 s: a first sample of 0.05 gives 0.1 + 0.3 × (0.05 − 0.1) = 0.085, and a
            // next sample of 0.2 gives about 0.12.
            On(Proto.MsgPong, (rd, rel) =>
            {
                var now = Time.realtimeSinceStartup;
                float sent = rd.F32(), r = now - sent;
                if (now < rttIgnoreUntil || partnerStillSince >= 0f) return;
                Rtt = Mathf.Lerp(Rtt <= 0f ? 0.1f : Rtt, r, 0.3f);
            });
            // Alive packets come only from a partner whose Update has stopped. The first one marks
            // when the stall began, and Update clears the mark once normal traffic resumes.
            On(Proto.MsgAlive, (rd, rel) =>
            {
                lastAliveAt = Time.realtimeSinceStartup;
                if (partnerStillSince >= 0f) return;
                partnerStillSince = lastAliveAt;
                Plugin.Log.LogInfo("[Session] the partner's game stands still (window in the background, or loading): waiting for it");
            });
            // Logs only on a change. While partnerBusy is set, Update waits LostAfterLoading
            // instead of LostAfter.
            On(Proto.MsgBusy, (rd, rel) =>
            {
                bool b = rd.U8() != 0;
                if (b != partnerBusy)
                    Plugin.Log.LogInfo("[Session] the partner's game " + (b ? "is loading" : "is done loading"));
                partnerBusy = b;
            });
        }

        static bool partnerBusy;
        static bool ownBusy;

        /// <summary>
        /// Counts sent pings so that every fifth one goes reliably.
        /// </summary>
        static int pings;
        /// <summary>
        /// Tells the partner whether our own game is in a load screen, so
        /// that a long stall is not taken for a lost connection.
        /// </summary>
        public static void SetBusy(bool busy)
        {
            // Remembered even while not connected, because SetConnected reports a load screen that
            // started earlier.
            if (busy == ownBusy) return;
            ownBusy = busy;
            if (!Connected) return;
            var m = Begin(Proto.MsgBusy);
            m.U8(busy ? 1 : 0);
            Send(m, true);
        }

        /// <summary>
        /// Registering a second handler for the same id replaces the first.
        /// </summary>
        public static void On(byte msg, Handler h) => handlers[msg] = h;

        /// <summary>
        /// Uses the Steam persona name when Steam is ready. It falls back to the OS user name,
        /// including when the Steam call throws.
        /// </summary>
        public static string LocalName()
        {
            try { if (SteamLobby.SteamReady) return SteamFriends.GetPersonaName(); }
            catch { }
            return Environment.UserName;
        }

        // ---------- starting ----------

        public static bool HostUdp(int port)
        {
            // Only possible from Off. If the transport constructor throws, Begin is never reached,
            // so the mode stays Off and the reason goes to LastError.
            if (Current != Mode.Off) return false;
            try
            {
                var t = new UdpTransport(port);
                Begin(Mode.Host, t);
                Status = "Hosting (UDP port " + t.LocalPort + "), waiting for a player";
                return true;
            }
            catch (Exception e)
            {
                LastError = "UDP host failed: " + e.Message;
                Plugin.Log.LogError(e);
                return false;
            }
        }

        public static bool HostSteam(ELobbyType type)
        {
            if (Current != Mode.Off) return false;
            if (!SteamLobby.SteamReady) { LastError = "Steam is not available"; return false; }
            // The transport accepts any sender, and Receive then locks onto the first one to say Hello as peer.
            var t = WatchSteam(new SteamTransport { AcceptFilter = id => true }); // check at connect time
            Begin(Mode.Host, t);
            Lobby = new SteamLobby();
            Status = "Creating Steam lobby...";
            // Creates a two-member lobby. Status is updated later in the callback, and the session
            // stays hosting even if the lobby fails.
            Lobby.Create(2, type, LocalName() + "'s game", (ok, err) =>
            {
                if (ok)
                {
                    Status = "Hosting (Steam, " + SteamLobby.TypeName(type) + " lobby), waiting for a player";
                    Plugin.Log.LogInfo("[Session] Steam lobby " + Lobby.LobbyId.m_SteamID);
                }
                else { LastError = err; Status = "Hosting (Steam; lobby failed, friends can still join from your profile)"; }
            });
            return true;
        }

        public static bool JoinUdp(string address, int port)
        {
            if (Current != Mode.Off) return false;
            try
            {
                var t = new UdpTransport(0, address, port);
                Begin(Mode.Client, t);
                // Set after Begin, because Begin clears peer. Receive compares every sender
                // against this fixed id.
                peer = 1;
                Status = "Connecting to " + address + ":" + port + "...";
                return true;
            }
            catch (Exception e)
            {
                LastError = "Connect failed: " + e.Message;
                Plugin.Log.LogError(e);
                // Stop does nothing here unless Begin had already run.
                Stop("error");
                return false;
            }
        }

        public static void JoinSteam(ulong lobby)
        {
            if (Current != Mode.Off) { LastError = "Leave the current session first"; return; }
            if (!SteamLobby.SteamReady) { LastError = "Steam is not available"; return; }
            var l = new SteamLobby();
            Status = "Joining Steam lobby...";
            // The session begins only inside this callback, after the lobby join succeeds. A
            // failed join leaves the mode Off.
            l.Join(lobby, (ok, owner, err) =>
            {
                if (!ok)
                {
                    LastError = err;
                    Status = "";
                    return;
                }
                // A session started while the join waited keeps running, and this lobby is left.
                if (Current != Mode.Off) { l.Leave(); return; }
                Lobby = l;
                // Only the lobby owner is accepted, the same id that becomes peer below.
                var t = WatchSteam(new SteamTransport { AcceptFilter = id => id == owner });
                Begin(Mode.Client, t);
                peer = owner;
                Status = "Connecting to " + SteamFriends.GetFriendPersonaName(new CSteamID(owner)) + "...";
            });
        }

        /// <summary>
        /// Hooks a failed-session event to a reliable ping. The event is ignored if it comes from
        /// an old transport or concerns someone other than the current peer.
        /// </summary>
        static SteamTransport WatchSteam(SteamTransport t)
        {
            // When the session to the partner fails, send a ping; only an
            // answer says the path works again.
            t.OnPeerFailed += id =>
            {
                if (Transport != t || id != peer) return;
                var w = Begin(Proto.MsgPing);
                w.F32(Time.realtimeSinceStartup);
                Send(w, true);
            };
            return t;
        }

        // ---------- session roles ----------

        /// <summary>
        /// The start of every session: it resets the per-session state and clears peer, so callers
        /// set peer after calling it.
        /// </summary>
        static void Begin(Mode mode, ITransport t)
        {
            Current = mode;
            Transport = t;
            Connected = false;
            LastError = "";
            peer = 0;
            lastHeard = Time.realtimeSinceStartup;
            nextHello = 0f;
            Rtt = 0f;
            partnerBusy = false;
            partnerStillSince = -1f;
            // Keeps Update and the pings running when the window loses focus. The keep-alive
            // thread covers the times Unity stops anyway.
            KeepRunningInBackground(true);
            StartAlive();
            Plugin.Log.LogInfo("[Session] " + mode + " on " + t.Name
                + " (runs in background: " + Application.runInBackground
                + ", fullscreen: " + Screen.fullScreen + ")");
        }

        /// <summary>
        /// Builds one line of link diagnostics. The catch keeps a failing transport query from
        /// breaking the logging in Stop, PartnerGone or Update.
        /// </summary>
        static string LinkReport()
        {
            float now = Time.realtimeSinceStartup;
            var sb = new StringBuilder();
            sb.Append("last heard " + (now - lastHeard).ToString("F1") + " s ago, ping "
                + Mathf.RoundToInt(Rtt * 1000f) + " ms");
            if (Connected) sb.Append(", connected for " + (now - connectedAt).ToString("F0") + " s");
            if (partnerBusy) sb.Append(", the partner was loading");
            try
            {
                if (Transport != null && peer != 0)
                    sb.Append(", " + Transport.Name + " " + Transport.GetLinkInfo(peer));
                if (Transport is SteamTransport s && (s.SendFailures > 0 || s.SessionFailures > 0))
                    sb.Append(", " + s.SendFailures + " sends refused, " + s.SessionFailures
                        + " session failures (last " + s.LastSessionError + ")");
            }
            catch { }
            return sb.ToString();
        }

        /// <summary>
        /// Does nothing when no session runs. It sends three unreliable Proto.MsgBye messages and one
        /// reliable one, then polls once with an empty receiver, so anything that arrives in that
        /// poll is dropped.
        /// </summary>
        public static void Stop(string reason)
        {
            if (Current == Mode.Off) return;
            Plugin.Log.LogInfo("[Session] stop: " + reason + " (" + LinkReport() + ")");
            try
            {
                if (peer != 0)
                {
                    for (int i = 0; i < 3; i++) Send(Begin(Proto.MsgBye), false);
                    Send(Begin(Proto.MsgBye), true);
                    Transport.Poll((_, _, _, _, _) => { }); // press the goodbye out
                }
            }
            catch { }
            // OnDisconnected fires only if a partner had actually been connected.
            bool was = Connected;
            aliveWanted = false;
            KeepRunningInBackground(false);
            try { Transport?.Shutdown(); } catch { }
            try { Lobby?.Leave(); } catch { }
            Transport = null;
            Lobby = null;
            Current = Mode.Off;
            Connected = false;
            peer = 0;
            // A stop the user asked for leaves no status message.
            Status = reason == "user" ? "" : "Disconnected: " + reason;
            if (was) OnDisconnected?.Invoke();
        }

        /// <summary>
        /// A host keeps its transport and waits for a new client, while a client ends the whole
        /// session through Stop.
        /// </summary>
        static void PartnerGone(string why)
        {
            if (IsHost)
            {
                // Keep the world; wait for a new client.
                Plugin.Log.LogInfo("[Session] partner " + why + " (" + LinkReport() + "), waiting for a player again");
                // Clearing peer afterwards lets the sender of the next Hello become the new partner.
                try { Transport.ClosePeer(peer); } catch { }
                bool was = Connected;
                Connected = false;
                aliveWanted = false;
                partnerStillSince = -1f;
                peer = 0;
                PartnerName = "";
                Status = "Hosting: " + (why == "left" ? "your partner left" : "connection lost") + ", waiting for a player";
                if (was) OnDisconnected?.Invoke();
            }
            else
            {
                LastError = why == "left" ? "The host ended the session" : "Connection lost";
                Stop(why);
            }
        }

        /// <summary>
        /// Restarting lastHeard here makes the silence timeouts count from the moment of
        /// connection, not from the start of the session.
        /// </summary>
        static void SetConnected()
        {
            Connected = true;
            aliveWanted = true; // keep-alives only while connected
            lastHeard = connectedAt = Time.realtimeSinceStartup;
            partnerBusy = false;
            partnerStillSince = -1f;
            nextLinkLog = connectedAt + 30f;
            // We may have entered a load screen before the partner
            // was connected; say so now.
            if (ownBusy)
            {
                var m = Begin(Proto.MsgBusy);
                m.U8(1);
                Send(m, true);
            }

            Status = (IsHost ? "Hosting, playing with " : "Playing with ") + PartnerName;
            Plugin.Log.LogInfo("[Session] connected: " + PartnerName);
            OnConnected?.Invoke();
        }

        // ---------- sending ----------

        public static ByteWriter Begin(byte msg)
        {
            w.Reset();
            w.U8(msg);
            return w;
        }

        /// <summary>
        /// Drops the message silently when there is no transport or no peer, for example on a host
        /// before any client has spoken.
        /// </summary>
        public static void Send(ByteWriter m, bool reliable)
        {
            if (Transport == null || peer == 0) return;
            Transport.Send(peer, m.Buffer, m.Length, reliable);
        }

        /// <summary>
        /// Only the protocol number decides whether a client is accepted; the version string is
        /// used only in the text of the rejection. A Hello repeated while connected gets another
        /// Welcome but does not call SetConnected again.
        /// </summary>
        static void OnHello(PacketReader rd, bool rel)
        {
            if (!IsHost) return;
            int proto = rd.I32();
            string version = rd.Str();
            string name = rd.Str();
            string why = proto != Proto.Version ? "different INSIDE Coop version (host " + Plugin.Version + ", you " + version + ")" : null;
            if (why != null)
            {
                var rej = Begin(Proto.MsgReject);
                rej.Str(why);
                Send(rej, true);
                // The refused sender is no partner: the next Hello may come from another.
                if (!Connected) peer = 0;
                return;
            }

            PartnerName = name;
            var wel = Begin(Proto.MsgWelcome);
            wel.Str(LocalName());
            Send(wel, true);
            if (!Connected) SetConnected();
        }

        /// <summary>
        /// A host adopts the first sender of a Hello as peer (until it refuses it) and ignores
        /// everyone else, and a client listens only to its peer. The first byte picks the handler
        /// and the rest of the packet goes to it through r. Before the connection is made, only
        /// Hello, Welcome and Reject are handled. An exception in a handler is logged and goes no
        /// further.
        /// </summary>
        static void Receive(ulong from, byte[] buf, int off, int len, bool reliable)
        {
            if (len < 1) return;
            if (IsHost)
            {
                // Only a Hello makes a sender the partner, so trailing goodbyes are not adopted.
                if (peer == 0) { if (buf[off] != Proto.MsgHello) return; peer = from; }
                else if (from != peer) return;
            }
            else if (from != peer) return;

            lastHeard = Time.realtimeSinceStartup;
            r.Set(buf, off + 1, len - 1);
            var h = handlers[buf[off]];
            if (h == null) return;
            if (!Connected && buf[off] != Proto.MsgHello && buf[off] != Proto.MsgWelcome && buf[off] != Proto.MsgReject) return;
            try { h(r, reliable); }
            catch (Exception e) { Plugin.Log.LogError("[Session] message " + buf[off] + " failed: " + e); }
        }

        // ---------- per frame ----------

        static void Update()
        {
            // Steam may become ready after Init, so this is checked every frame until it is.
            if (!callbacksReady && SteamLobby.SteamReady)
            {
                callbacksReady = true;
                SteamLobby.InitGlobalCallbacks();
            }

            // mainTick tells the keep-alive thread that Update ran. A gap over 1500 ms means the
            // game stood still, and pongs in the next 3 s are ignored because they answer pings
            // queued during the stall. A gap of 4200 ms, for example, is logged as 4.2 s.
            int tick = Environment.TickCount;
            int gap = tick - prevTick;
            prevTick = tick;
            mainTick = tick;
            if (gap > 1500 && Transport != null)
            {
                rttIgnoreUntil = Time.realtimeSinceStartup + 3f;
                Plugin.Log.LogInfo("[Session] our game stood still for " + (gap / 1000f).ToString("F1")
                    + " s (window in the background?): " + alivesSent + " keep-alives sent meanwhile");
                alivesSent = 0;
            }

            if (Transport == null) return;
            // Steam went away mid-session.
            if (Transport is SteamTransport && !SteamTransport.SteamUp)
            {
                LastError = "Steam is not running any more";
                Stop("Steam shut down");
                return;
            }

            // Receive can call Stop, for example on Reject or Proto.MsgBye, which sets Transport to
            // null. That is why Transport is checked again right after.
            try { Transport.Poll(Receive); }
            catch (Exception e) { Plugin.Log.LogError("[Session] poll: " + e); }
            if (Transport == null) return;

            float now = Time.realtimeSinceStartup;
            // Until Welcome arrives, the client sends an unreliable Hello every 0.5 s. It gives up
            // after 30 s without any packet, counted from Begin.
            if (IsClient && !Connected && now >= nextHello)
            {
                nextHello = now + 0.5f;
                var h = Begin(Proto.MsgHello);
                h.I32(Proto.Version);
                h.Str(Plugin.Version);
                h.Str(LocalName());
                Send(h, false);
                if (now - lastHeard > HostSilentAfter)
                {
                    LastError = "No answer from the host";
                    Stop("timeout");
                    return;
                }
            }

            if (Connected)
            {
                if (now >= nextPing)
                {
                    nextPing = now + 1f;
                    var p = Begin(Proto.MsgPing);
                    p.F32(now);
                    // Pings 5, 10, 15 and so on are sent reliably.
                    Send(p, (++pings % 5) == 0); // every fifth ping reliably
                }
                // Regular context in the log: what the link looked like
                // (see LinkReport).
                if (now >= nextLinkLog)
                {
                    nextLinkLog = now + 30f;
                    Plugin.Log.LogInfo("[Session] link: " + LinkReport());
                }

                float quiet = now - lastHeard;
                // The partner counts as running again when a packet came less than 0.5 s ago, the
                // stall has lasted over 1.5 s, and no Alive has come for 1.2 s. For example, with
                // a stall marked at 100, the last Alive at 110 and a packet at 111.3, at 111.5 the
                // stall is cleared and logged as 12 s.
                if (partnerStillSince >= 0f
                    && quiet < 0.5f && now - partnerStillSince > 1.5f
                    && lastAliveAt < now - 1.2f)
                {
                    Plugin.Log.LogInfo("[Session] the partner's game runs again (it stood still "
                        + (now - partnerStillSince).ToString("F0") + " s)");
                    partnerStillSince = -1f;
                    rttIgnoreUntil = now + 3f; // the first pings are backlog
                }

                // A loading partner gets longer before it counts as lost.
                if (quiet > (partnerBusy ? LostAfterLoading : LostAfter))
                {
                    // A host goes back to waiting for a player, while a client stops.
                    PartnerGone("connection lost");
                    return;
                }
                // Warns when the whole seconds of silence reach 5, 10, 15, 20 or 25, before the 30
                // s limit. A multiple skipped during a frame stall is not logged.
                if (quiet > 5f && Mathf.FloorToInt(quiet) != lastSilentLog)
                {
                    lastSilentLog = Mathf.FloorToInt(quiet);
                    if (lastSilentLog % 5 == 0)
                        Plugin.Log.LogWarning("[Session] nothing from the partner for " + lastSilentLog + " s (" + LinkReport() + ")");
                }
            }

            // Every 2 s the host publishes 1 or 2 of 2 players and the world description.
            if (IsHost && Lobby != null && Lobby.InLobby && now >= nextLobbyData)
            {
                // Refresh the lobby's player count and world description.
                nextLobbyData = now + 2f;
                try { Lobby.UpdateHostData(Connected ? 2 : 1, 2, WorldSync.Describe()); }
                catch { }
            }
        }
    }
}
