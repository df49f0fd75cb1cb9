/*
 * Keeps the partner's boy on this machine following the partner's game. After each physics step
 * each side packs its last eight input commands and its boy's position, depth, velocity, flags and
 * theme name into a Boy packet. OnBoy on the other side queues only the commands it has not seen
 * and stores the report in a 64-entry ring. RemoteInput feeds one queued command per step into the
 * copy's input and records its step number, and Remember then compares the copy with the report
 * for that same step, teleporting it when it is too far off. Reset runs on each new connection so
 * that step numbers from an earlier session are not compared.
 */
using HarmonyLib;
using InsideCoop.Net;
using InsideCoop.Util;
using UnityEngine;

namespace InsideCoop.Coop
{
    // The second boy, and where he stands.
    //
    // The partner's machine is the one that is right about the boy its player steers. Every physics
    // step it sends the commands it ran and where its boy stood. My copy of him plays those commands
    // in order. When the two are apart, he is moved to where he was reported. A boy the story is
    // animating is left with the story.
    //
    // Commands are applied one per step. When more wait than that, steps have been missed, and the
    // front of the queue is dropped.
    internal static class BoySync
    {
        // Each packet carries the commands before it as well, so one that is lost is covered by the
        // next.
        private const int Window = 8;
        private const int MaxQueue = 6;
        // How far apart the two boys may be before the copy is moved.
        private const float SnapDistance = 0.35f;

        /// <summary>
        /// Last Window commands recorded, newest at index 0; Record shifts them down on each input
        /// update, so consecutive packets resend overlapping windows.
        /// </summary>
        private static readonly Cmd[] sent = new Cmd[Window];
        /// <summary>
        /// Step number of the newest local command; Record increments it before use, so 0 means
        /// nothing has been recorded yet and AfterStep skips SendOwn.
        /// </summary>
        private static uint localSeq;
        private static readonly System.Collections.Generic.Queue<Cmd> queue
            = new System.Collections.Generic.Queue<Cmd>();
        /// <summary>
        /// Highest step number queued so far; OnBoy enqueues only newer commands, which removes the
        /// overlap between consecutive windows.
        /// </summary>
        private static uint lastQueued;

        // The step the host's Huddle command was taken from (HostCommandInto).
        private static uint huddleApplied;

        // What the retired command was, for the steps the copy reaches without one.
        private static Cmd lastCmd;
        /// <summary>
        /// Step number of the command the copy last played; Remember compares nothing while it is
        /// 0.
        /// </summary>
        private static uint lastApplied;

        public static int QueueLength => queue.Count;
        public static bool PartnerInSub { get; private set; }
        /// <summary>
        /// One report per received packet, keyed by the newest command's step number so it can be
        /// matched with the command the copy plays.
        /// </summary>
        private struct Report { public uint seq; public vector2f pos; public float z; public vector2f vel;
            public bool scripted; public bool huddle; public float facing; }
        /// <summary>
        /// Ring of the last 64 reports, written at reportAt; older entries are overwritten, so a
        /// step more than 64 packets old can no longer be matched.
        /// </summary>
        private static readonly Report[] reported = new Report[64];
        /// <summary>
        /// Count of comparisons in which the copy ran or swam facing the other way; Correct turns
        /// the copy once it passes 15.
        /// </summary>
        private static int facingOff;
        private static int reportAt;
        private static Report latest;
        /// <summary>
        /// Theme name from the newest packet and the name ApplyTheme last handled; an empty string
        /// means no theme.
        /// </summary>
        private static string remoteTheme = "";
        private static string appliedTheme = "";

        // How far apart the two boys were the last time they were compared.
        public static float LastError { get; private set; }
        public static int Snaps { get; private set; }

        /// <summary>
        /// Registers the packet handler, makes RemoteInput the copy's input source and clears the
        /// received state on each new connection.
        /// </summary>
        public static void Init()
        {
            Session.On(Proto.MsgBoy, OnBoy);
            SecondBoy.InputSource = RemoteInput;
            Session.OnConnected += Reset;
        }

        /// <summary>
        /// Empties the queue and the report ring so that reports from before the connection cannot
        /// match the step numbers of new commands.
        /// </summary>
        public static void Reset()
        {
            queue.Clear();
            lastQueued = lastApplied = 0;
            lastCmd = default(Cmd);
            huddleApplied = 0;
            PartnerInSub = false;
            remoteTheme = appliedTheme = "";
            reportAt = 0;
            latest = default(Report);
            for (int i = 0; i < reported.Length; i++) reported[i] = default(Report);
        }

        // --- the partner's game: say what their boy did ------------------------------------------

        private static void SendOwn(Character mc)
        {
            var w = Session.Begin(Proto.MsgBoy);
            w.U32((uint)WorldSync.LoadGeneration);
            // Fewer than eight commands exist only during the first steps; for example, with
            // localSeq at 3, three are sent.
            int n = Mathf.Min(Window, (int)localSeq);
            w.U8((byte)n);
            // Only the newest step number is written; the receiver numbers the rest downward from
            // it.
            w.U32(sent[0].seq);
            for (int i = 0; i < n; i++)
            {
                var s = sent[i];
                // Sticks are packed as signed bytes scaled by 127: 0.25 becomes 32 and reads back
                // as 32/127, about 0.252; -1 becomes -127, stored as byte 129, and reads back as
                // exactly -1.
                w.U8((byte)(sbyte)Mathf.RoundToInt(Mathf.Clamp(s.stick.x, -1f, 1f) * 127f));
                w.U8((byte)(sbyte)Mathf.RoundToInt(Mathf.Clamp(s.stick.y, -1f, 1f) * 127f));
                w.U8((byte)((s.jump ? 1 : 0) | (s.action ? 2 : 0)));
            }
            var b = mc as Boy;
            if (b != null)
            {
                w.F32(b.pos.x);
                w.F32(b.pos.y);
                w.F32(b.plane.posz);
                w.F32(b.velocity.x);
                w.F32(b.velocity.y);
                // Flag bits: 1 while story-animated, 4 in Huddle mode, 8 when facing left.
                w.U8((byte)((Scripted(b) ? 1 : 0)
                    | (b.specialBoyMode == Boy.SpecialBoyMode.Huddle ? 4 : 0)
                    | (b.facing < 0f ? 8 : 0)));
                // The body a level put on him.
                var theme = b.visualBoy ? b.visualBoy.theme : null;
                w.Str(theme ? theme.name : "");
            }
            else
            {
                // A main character that is not a Boy sends its 3D position and velocity with only
                // flag bit 2 set and an empty theme.
                var p = mc.pos3;
                var v = mc.velocity3;
                w.F32(p.x);
                w.F32(p.y);
                w.F32(p.z);
                w.F32(v.x);
                w.F32(v.y);
                w.U8(2);
                w.Str("");
            }
            // Sent with reliable false; a lost packet is covered by the overlapping window of the
            // next one.
            Session.Send(w, false);
        }

        private static void OnBoy(PacketReader r, bool reliable)
        {
            if (r.U32() != (uint)WorldSync.LoadGeneration) return; // their last level ended with this packet still on its way
            int n = r.U8();
            uint first = r.U32();
            var cmds = new Cmd[n];
            for (int i = 0; i < n; i++)
            {
                float sx = (sbyte)r.U8() / 127f;
                float sy = (sbyte)r.U8() / 127f;
                int bits = r.U8();
                // Commands arrive newest first, so entry i belongs to step first - i; with first
                // 10 and n 8 they cover steps 10 down to 3.
                cmds[i] = new Cmd { seq = first - (uint)i,
                    stick = new vector2f(sx, sy), jump = (bits & 1) != 0, action = (bits & 2) != 0 };
            }
            var pos = new vector2f(r.F32(), r.F32());
            float z = r.F32();
            var vel = new vector2f(r.F32(), r.F32());
            int flags = r.U8();
            remoteTheme = r.Str();
            bool scripted = (flags & 1) != 0;
            // Walked oldest first so the queue stays in step order; if the next packet has first
            // 11, only step 11 is newer than lastQueued and is queued.
            for (int i = n - 1; i >= 0; i--)
                if (cmds[i].seq > lastQueued) { queue.Enqueue(cmds[i]); lastQueued = cmds[i].seq; }
            if (n > 0) { newestRemote = cmds[0]; newestRemoteAt = Time.realtimeSinceStartup; }
            PartnerInSub = (flags & 4) != 0; // the digest does not compare the copy while this is set
            while (queue.Count > 64) queue.Dequeue();
            // The report is stored under the newest step number, and latest always ends up as the
            // entry just written.
            reported[reportAt] = new Report { seq = first, pos = pos, z = z, vel = vel,
                scripted = scripted, huddle = (flags & 2) != 0, facing = (flags & 8) != 0 ? -1f : 1f };
            reportAt = (reportAt + 1) % reported.Length;
            latest = reported[(reportAt + reported.Length - 1) % reported.Length];
        }

        // A boy the story is animating.
        private static bool Scripted(Boy b)
        {
            return b.state is BoyCustomAnimState;
        }

        // --- his own game: use what his boy did instead of what his player does ------------------

        private static int fullSteps;

        /// <summary>
        /// Fills cmd with the partner's command for this step and returns true, or returns false
        /// without touching cmd when not connected. HostCommandInto calls it too, and every call
        /// consumes from the same queue.
        /// </summary>
        private static bool RemoteInput(GameInput.Cmd cmd)
        {
            if (!Session.Connected) return false;
            while (queue.Count > MaxQueue)
            {
                // Steps were missed: the front of the queue is dropped.
                lastCmd = queue.Dequeue();
            }
            // A queue that stays more than two deep for twenty steps running falls further behind,
            // so one more command is dropped.
            fullSteps = queue.Count > 2 ? fullSteps + 1 : 0;
            // Example: with four commands queued on 21 steps in a row, fullSteps reaches 21 and
            // one extra command is dropped, then the counter restarts.
            if (fullSteps > 20) { if (queue.Count > 0) lastCmd = queue.Dequeue(); fullSteps = 0; }
            if (queue.Count > 0) lastCmd = queue.Dequeue();
            // Nothing typed for this step: the last command goes on, without its jump.
            else lastCmd.jump = false;
            // When the queue was empty, lastApplied keeps the previous step number, so Remember
            // compares the copy against that same report again.
            lastApplied = lastCmd.seq;
            cmd.mStick = lastCmd.stick;
            cmd.mRawJump = lastCmd.jump;
            cmd.mRawAction = lastCmd.action;
            return true;
        }

        // A command as it was typed, by step number.
        private struct Cmd { public uint seq; public vector2f stick; public bool jump; public bool action; }
        /// <summary>
        /// Command handed over by NoteLocal, used once by Record in place of the core's current
        /// command.
        /// </summary>
        private static Cmd localNote;
        private static bool haveLocal;
        /// <summary>
        /// Newest command from the latest packet and the real time it arrived, read by
        /// NewestRemote.
        /// </summary>
        private static Cmd newestRemote;
        private static float newestRemoteAt;
        public static int HuddleSnaps { get; private set; }
        /// <summary>
        /// The noted command replaces what Record reads from the core on the next input update
        /// only; Record clears haveLocal there.
        /// </summary>
        public static void NoteLocal(GameInput.Cmd c)
        {
            localNote = new Cmd { stick = c.mStick, jump = c.mRawJump, action = c.mRawAction };
            haveLocal = true;
        }
        /// <summary>
        /// Always fills the outputs, even with old or default values; the result says whether they
        /// came from a packet less than half a second old in real time.
        /// </summary>
        public static bool NewestRemote(out vector2f stick, out bool jump, out bool action)
        {
            stick = newestRemote.stick; jump = newestRemote.jump; action = newestRemote.action;
            return Time.realtimeSinceStartup - newestRemoteAt < 0.5f;
        }

        // The partner's command for this step, and the step it belongs to, which CorrectHuddle
        // compares against.
        public static void HostCommandInto(GameInput.Cmd cmd)
        {
            // Consumes a command from the queue the copy reads, and the step number recorded here
            // is the one CorrectHuddle looks up.
            RemoteInput(cmd);
            huddleApplied = lastApplied;
        }

        // The Huddle is moved to where the partner reported it for the same step, when the two are
        // far apart.
        private static void CorrectHuddle()
        {
            // Only the first report with the matching step and flag bit 2 is used; if none is in
            // the ring, nothing is compared and LastError keeps its value.
            var huddle = ScriptGlobals.huddle;
            for (int i = 0; i < reported.Length; i++)
            {
                var rep = reported[i];
                if (rep.seq != huddleApplied || !rep.huddle) continue;
                var p = huddle.pos3;
                float dist = Vector2.Distance(new Vector2(p.x, p.y), new Vector2(rep.pos.x, rep.pos.y));
                LastError = dist;
                // The Huddle's threshold is 1.5 units in x and y, much looser than SnapDistance,
                // and depth is not compared.
                if (dist > 1.5f)
                {
                    huddle.Teleport(new Vector3(rep.pos.x, rep.pos.y, rep.z), new Vector3(rep.vel.x, rep.vel.y, 0));
                    HuddleSnaps++;
                }
                return;
            }
        }

        // --- the theme: the copy wears the body the partner's boy wears ------------------------

        private static void ApplyTheme(Boy b)
        {
            // Returns early while the copy already wears the partner's theme; an empty name clears
            // the copy's theme.
            var vb = b.visualBoy;
            if (!vb) return;
            string current = vb.theme ? vb.theme.name : "";
            if (current == remoteTheme && appliedTheme == remoteTheme) return;
            appliedTheme = remoteTheme;
            if (current == remoteTheme) return;
            // Looked up by name on the copy's own visual boy.
            var theme = remoteTheme.Length > 0 ? VisualBoyThemeController.GetTheme(vb, remoteTheme) : null;
            // A name the copy cannot resolve leaves its current theme on and logs a warning.
            if (remoteTheme.Length > 0 && !theme)
            {
                Plugin.Log.LogWarning("[BoySync] the copy has no theme " + remoteTheme);
                return;
            }
            vb.theme = theme;
            Plugin.Log.LogInfo("[BoySync] copy theme: " + (remoteTheme.Length > 0 ? remoteTheme : "(none)"));
        }

        // The copy is compared with the report for the step whose command it last played.
        private static void Remember()
        {
            // Nothing is done for a dead or inactive copy. A scripted latest report takes
            // priority; otherwise the ring is searched for the report of lastApplied's step, and
            // the copy is left alone when that report was overwritten or never arrived.
            Boy b = SecondBoy.Boy;
            if (b.isDead || !b.isCharacterActive) return;
            ApplyTheme(b);
            // The default report left by Reset has seq 0 and is never treated as scripted.
            if (latest.scripted && latest.seq != 0)
            {
                // The partner's boy is being animated by the story: the copy is put where he was
                // reported, unless the copy's own story animation has him.
                if (b.state is BoyCustomAnimState) return;
                b.Teleport(new Vector3(latest.pos.x, latest.pos.y, latest.z),
                           new Vector3(latest.vel.x, latest.vel.y, 0));
                return;
            }
            for (int i = 0; i < reported.Length; i++)
            {
                if (reported[i].seq != lastApplied || lastApplied == 0) continue;
                Correct(reported[i]);
                return;
            }
        }

        private static void Correct(Report rep)
        {
            Boy b = SecondBoy.Boy;
            // Example: report at (1.0, 2.0), copy at (1.3, 2.2): the distance is about 0.36, over
            // SnapDistance, so the copy is teleported and given the reported velocity; a depth gap
            // over 0.5 alone also snaps it.
            var p = rep.pos - b.pos;
            LastError = Mathf.Sqrt(p.x * p.x + p.y * p.y);
            if (LastError > SnapDistance || Mathf.Abs(b.plane.posz - rep.z) > 0.5f)
            {
                b.Teleport(new Vector3(rep.pos.x, rep.pos.y, rep.z),
                           new Vector3(rep.vel.x, rep.vel.y, 0));
                Snaps++;
            }
            // Running and swimming take the partner's facing, once it has been different for a
            // while.
            if (b.state is BoyRunState || b.state is BoySwimState)
            {
                // facingOff grows only on differing comparisons in these states and resets when
                // facing matches, so the sixteenth mismatch without a match in between turns him.
                if (b.facing != rep.facing && ++facingOff > 15) { b.facing = rep.facing; facingOff = 0; return; }
            }
            if (b.facing == rep.facing) facingOff = 0;
        }

        // Every input update of the player's own core is kept as the newest command.
        [HarmonyPatch(typeof(GameInput.Core), "UpdateInput")]
        private static class Record
        {
            private static void Postfix(GameInput.Core __instance)
            {
                // The copy's own core is skipped, so only this player's input is recorded and
                // numbered.
                if (!Session.Connected || SecondBoy.IsCore(__instance)) return;
                var c = __instance.currentCmd;
                var cmd = new Cmd { seq = ++localSeq, stick = c.mStick, jump = c.mRawJump, action = c.mRawAction };
                if (haveLocal)
                {
                    cmd.stick = localNote.stick;
                    cmd.jump = localNote.jump;
                    cmd.action = localNote.action;
                    haveLocal = false;
                }
                // Shifts the history down one slot, dropping the oldest, so sent[0] is always the
                // newest.
                for (int i = Window - 1; i > 0; i--) sent[i] = sent[i - 1];
                sent[0] = cmd;
            }
        }

        // After each physics step: report my boy, correct the copy, and on the client the Huddle.
        [HarmonyPatch(typeof(LogicManager), "FixedUpdate")]
        private static class AfterStep
        {
            private static void Postfix()
            {
                if (!Session.Connected) return;
                Character mc = ScriptGlobals.mainCharacter;
                // The own boy is reported only while active, after at least one recorded command,
                // and not during loading.
                if (mc && mc.isCharacterActive && localSeq > 0 && !GameManager.IsLoading()) SendOwn(mc);
                if (SecondBoy.Boy && SecondBoy.StepsTaken > 0) Remember();
                // The Huddle is corrected only on the client, and only once HostCommandInto has
                // recorded a step.
                if (huddleApplied != 0 && Session.IsClient && ScriptGlobals.huddleActive) CorrectHuddle();
            }
        }
    }
}
