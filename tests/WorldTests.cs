/*
 * Tests of the shared world and the second boy: the partner's game is played by the test over a
 * Partner on loopback, speaking the plugin's own messages (Load, Boy, Death, Regroup, Digest).
 * Each test starts from the first savepoint with no session and leaves the level reloaded there.
 */
using System;
using System.IO;
using System.Linq;
using InsideCoop.Coop;
using InsideCoop.Net;
using InsideCoop.Util;
using UnityEngine;
using Xunit;

namespace InsideCoop.Tests
{
    /// <summary>
    /// Plays the partner's side of the shared world over a loopback Partner. The plugin either
    /// joins a partner that hosts (Join) or hosts one itself (HostFor), and the tests send
    /// hand-built messages to drive loads, deaths, regrouping, the second boy's steps and state
    /// digests. LoadMsg, Data, BoyMsg and I32Msg write message bodies field by field, so their
    /// order must match what the plugin reads. Many checks wait on WorldSync.LoadGeneration, which
    /// the tests expect to rise by one per load and which the Load, Death, Regroup and Boy messages
    /// carry. The constructor and Dispose both wait out any load and return to savepoint (0, 0).
    /// </summary>
    [Collection("game")]
    public class WorldTests : IDisposable
    {
        public WorldTests()
        {
            GameFixture.Reset();
            LoadAt(0, 0);
        }

        public void Dispose()
        {
            Session.Stop("user");
            // The left arrow pressed in the huddle test is released here, so a failure cannot
            // leave it held.
            Input.Release(KeyCode.LeftArrow);
            LoadAt(0, 0);
        }

        static Boy Me => ScriptGlobals.boy;

        static void LoadAt(int sub, int sp)
        {
            // A new load is started only after the previous one finishes, and the helper returns
            // once play has resumed.
            Assert.True(GameFixture.Until(() => !GameManager.IsLoading()));
            GameManager.LoadSavepoint(sub, sp);
            Assert.True(GameFixture.Until(() => GameManager.IsPlaying() && !GameManager.IsLoading()));
        }

        /// <summary>
        /// Pump(p, () =&gt; false, t) is used to let t seconds of frames pass with the partner
        /// polled.
        /// </summary>
        static bool Pump(Partner p, Func<bool> done, double seconds = 5) =>
            GameFixture.Until(() => { p.Poll(); return done(); }, seconds);

        /// <summary>The plugin joins a partner that hosts.</summary>
        static Partner Join()
        {
            // The partner waits for the plugin's Hello and answers with a Welcome, so the session
            // is connected when the helper returns.
            var p = Partner.Host();
            Assert.True(Session.JoinUdp("127.0.0.1", p.Transport.LocalPort));
            Assert.True(Pump(p, () => p.Has(Proto.MsgHello)));
            p.Welcome();
            Assert.True(Pump(p, () => Session.Connected));
            return p;
        }

        /// <summary>The plugin hosts a partner; its reload for the partner is done and the copy steps.</summary>
        static Partner HostFor()
        {
            Assert.True(Session.HostUdp(0));
            var p = Partner.Join(((UdpTransport)Session.Transport).LocalPort);
            p.Hello();
            // The wait covers the first reload for the partner (generation 1) finishing and the
            // copy having taken at least one step.
            Assert.True(Pump(p, () => Session.Connected && WorldSync.LoadGeneration == 1 && !GameManager.IsLoading()
                                      && SecondBoy.Boy && SecondBoy.StepsTaken > 0));
            return p;
        }

        static ByteWriter LoadMsg(int gen, int sub, int sp, byte[] data)
        {
            // The body is the generation, the load kind, sub, sp, then the save data as a length
            // and its bytes. With empty data, the length field is the last four bytes written.
            var w = Partner.Msg(Proto.MsgLoad);
            w.I32(gen);
            w.U8((byte)GameManager.Load.SameChapter);
            w.I32(sub);
            w.I32(sp);
            w.I32(data.Length);
            w.Bytes(data, 0, data.Length);
            return w;
        }

        static byte[] Data(string key, int value)
        {
            // Serializes a PersistentData that holds one key, giving the save bytes a load
            // carries.
            var d = new PersistentData();
            d.values[key] = value;
            var ms = new MemoryStream();
            var bw = new BinaryWriter(ms);
            d.Serialize(bw);
            bw.Flush();
            return ms.ToArray();
        }

        /// <summary>A Boy packet: the sticks (x only) newest first, the newest at step first.</summary>
        internal static ByteWriter BoyMsg(uint first, float[] sticks, Vector2 pos, int flags = 0, string theme = "Default")
        {
            // The body is the load generation, the stick count, the first step number, then three
            // bytes per stick, then position x and y plus three zero floats, the flags and the
            // theme. Each stick's x is scaled to a signed byte: -1 becomes -127, written as 129.
            // The other two bytes of each stick are 0.
            var w = Partner.Msg(Proto.MsgBoy);
            w.U32((uint)WorldSync.LoadGeneration);
            w.U8(sticks.Length);
            w.U32(first);
            foreach (float s in sticks) { w.U8((byte)(sbyte)(s * 127)); w.U8(0); w.U8(0); }
            w.F32(pos.x); w.F32(pos.y); w.F32(0); w.F32(0); w.F32(0);
            w.U8(flags);
            w.Str(theme);
            return w;
        }

        static ByteWriter I32Msg(byte id, int v)
        {
            var w = Partner.Msg(id);
            w.I32(v);
            return w;
        }

        [Fact]
        public void HostsLoadTakesTheClientFromItsTitleWithItsDataAndNoOtherLoadRuns()
        {
            // The game as it starts: the title up over the level.
            Resources.FindObjectsOfTypeAll<UnityEngine.UI.Text>().First(t => t.text == "PRESS ANY KEY").gameObject.SetActive(true);
            Assert.True(GameEventManager.IsTitleMenu());
            using var p = Join();
            int mark = GameFixture.Mark;
            // started records the kind of the last load the game begins; its first value,
            // NewChapter, only has to differ from the expected Reload.
            var started = GameManager.Load.NewChapter;
            Action<GameManager.Load, SavepointManager.SavepointIndex> seen = (l, _) => started = l;
            GameManager.loadStarted += seen;
            try
            {
                // A load to generation 1 at sub 1, sp 0, with save data holding "host door" = 7.
                p.Send(LoadMsg(1, 1, 0, Data("host door", 7)));
                Assert.True(Pump(p, () => WorldSync.LoadGeneration == 1 && GameManager.IsPlaying() && !GameManager.IsLoading()));
            }
            finally { GameManager.loadStarted -= seen; }
            Assert.False(GameEventManager.IsTitleMenu());
            Assert.Equal(GameManager.Load.Reload, started);   // the host decided its same-chapter load
            // Savepoint (1, 0) puts the boy at x 60.
            Assert.Equal(60f, Me.pos.x);
            Assert.Equal(new SavepointManager.SavepointIndex(1, 0), Savegame.GetCurrentSavepoint());
            Assert.Equal(7, PersistentDataManager.instance.persistentData.values["host door"]);

            // The client's own loads are not run, and a load with a broken length is dropped.
            GameManager.LoadSavepoint(0, 0);
            Assert.False(GameManager.IsLoading());
            var bad = LoadMsg(2, 0, 0, new byte[0]);
            // Position moves back four bytes to the empty data's length field, and -1 is written
            // over it.
            bad.Position -= 4;
            bad.I32(-1);
            p.Send(bad);
            Assert.True(Pump(p, () => GameFixture.LogSince(mark).Contains("save data length -1 ignored")));
            // Five more frames confirm that the generation stays at 1 and no load begins.
            GameFixture.Frames(5);
            Assert.Equal(1, WorldSync.LoadGeneration);
            Assert.False(GameManager.IsLoading());
        }

        [Fact]
        public void ClientTakesNoSavepointAndGetsItsOwnCheckpointAndDataBack()
        {
            // The client's own progress is savepoint (0, 1) and the single value "own" = 3; the
            // storage save count is kept to compare against later.
            LoadAt(0, 1);
            PersistentDataManager.instance.persistentData.values = new() { ["own"] = 3 };
            int saves = StorageBase.instance.saves;
            using var p = Join();
            p.Send(LoadMsg(1, 1, 0, Data("host door", 7)));
            Assert.True(Pump(p, () => WorldSync.LoadGeneration == 1 && GameManager.IsPlaying() && !GameManager.IsLoading()));

            Me.Teleport(new Vector3(85, 0, 0), Vector3.zero);   // past savepoint (1, 1)
            GameFixture.Frames(3);
            // The current savepoint stays at the host's (1, 0) even though the boy passed (1, 1).
            Assert.Equal(new SavepointManager.SavepointIndex(1, 0), Savegame.GetCurrentSavepoint());
            // No other save of the game goes through either; a dev run never saves, so that is off meanwhile.
            Plugin.CfgDevCommands.Value = false;
            try { StorageBase.instance.Save(); }
            finally { Plugin.CfgDevCommands.Value = true; }
            // An unchanged save counter means the Save call did not go through.
            Assert.Equal(saves, StorageBase.instance.saves);

            int mark = GameFixture.Mark;
            Session.Stop("user");
            // Stopping the session restores the guest's own checkpoint (0, 1), where the boy
            // stands at x 20, along with its own data without the host's key.
            Assert.True(GameFixture.Until(() => GameFixture.LogSince(mark).Contains("[Guest] own checkpoint back: (0, 1)")
                                                && GameManager.IsPlaying() && !GameManager.IsLoading() && Me.pos.x == 20f));
            Assert.Equal(new SavepointManager.SavepointIndex(0, 1), Savegame.GetCurrentSavepoint());
            var values = PersistentDataManager.instance.persistentData.values;
            Assert.Equal(3, values["own"]);
            Assert.False(values.ContainsKey("host door"));
        }

        [Fact]
        public void PartnersDeathKillsTheCopyAndTheHostRespawnsBothOnce()
        {
            using var p = HostFor();
            var copy = SecondBoy.Boy;
            p.Send(I32Msg(Proto.MsgDeath, 0));   // from an earlier load: ignored
            // 0.3 seconds of polling gives the stale death time to arrive and be ignored.
            Pump(p, () => false, 0.3);
            Assert.False(copy.isDead);
            // A death for the current generation kills the copy, and the host answers with a
            // Reload to generation 2 that brings the copy back alive.
            p.Send(I32Msg(Proto.MsgDeath, 1));
            Assert.True(Pump(p, () => copy.isDead));
            Assert.True(Pump(p, () => WorldSync.LoadGeneration == 2 && !GameManager.IsLoading() && SecondBoy.Boy && !SecondBoy.Boy.isDead));
            // The Load the partner received starts with generation 2, followed by the Reload kind
            // as a byte.
            var load = p.Last(Proto.MsgLoad);
            Assert.Equal(2, load.I32());
            Assert.Equal((int)GameManager.Load.Reload, load.U8());

            // Both die: the partner hears of the host's death, and the game's own respawn is the only one.
            p.Send(I32Msg(Proto.MsgDeath, 2));
            Me.Kill();
            Assert.True(Pump(p, () => p.Has(Proto.MsgDeath)));
            // The host's death reaches the partner tagged with generation 2.
            Assert.Equal(2, p.Last(Proto.MsgDeath).I32());
            // After 3.5 seconds the generation is 3, one past 2, so only a single respawn ran, and
            // the host's boy is alive.
            Pump(p, () => false, 3.5);
            Assert.Equal(3, WorldSync.LoadGeneration);
            Assert.False(Me.isDead);
        }

        [Fact]
        public void ClientFarBehindIsBroughtToTheHostsCheckpointAndGoesToThePartner()
        {
            using var p = Join();
            float x = Me.pos.x;
            foreach (var (gen, dx) in new[] { (0, 40f), (0, 50f), (1, 100f) })   // far; then near; from another load
            {
                var w = Partner.Msg(Proto.MsgRegroup);
                w.I32(gen);
                w.Vec3(new Vector3(x + dx, 0, 0));
                w.F32(0);
                p.Send(w);
            }
            // The first report moves the boy to 0.6 short of x+40, that is x+39.4. The second
            // (x+50) is then only about 10.6 away, and the third carries another generation, so
            // the boy stays there.
            Assert.True(Pump(p, () => Me.pos.x != x));
            Pump(p, () => false, 0.3);
            Assert.Equal(x + 39.4f, Me.pos.x, 3);

            Assert.True(Pump(p, () => SecondBoy.Boy));
            SecondBoy.Boy.Teleport(new Vector3(x + 10, 0, 0), Vector3.zero);
            GameFixture.Run("gotopartner");
            // gotopartner puts the boy the same 0.6 short of the copy placed at x+10.
            Assert.Equal(x + 9.4f, Me.pos.x, 3);
        }

        [Fact]
        public void CopyPlaysThePartnersCommandsStepByStepAndSnapsToAFarReport()
        {
            using var p = HostFor();
            var copy = SecondBoy.Boy;
            float x = copy.pos.x;
            int snaps = BoySync.Snaps;
            // Five steps to the left, then standing: 0.05 m a step.
            p.Send(BoyMsg(6, new[] { 0f, -1, -1, -1, -1, -1 }, new Vector2(x - 0.25f, 0), flags: 8), false);
            Assert.True(Pump(p, () => BoySync.QueueLength == 0 && copy.pos.x < x - 0.2f));
            GameFixture.Frames(5);
            // Playing the steps walks the copy to x-0.25 facing left, and no snap is counted.
            Assert.Equal(x - 0.25f, copy.pos.x, 3);
            Assert.Equal(-1f, copy.facing);
            Assert.Equal(snaps, BoySync.Snaps);

            // Step 7 reports x+3, far from the copy, so the copy snaps there and the snap counter
            // rises by one.
            p.Send(BoyMsg(7, new[] { 0f }, new Vector2(x + 3, 0), flags: 8), false);
            Assert.True(Pump(p, () => BoySync.Snaps == snaps + 1));
            Assert.Equal(x + 3, copy.pos.x, 3);
        }

        [Fact]
        public void DigestLogsALastingDifferenceOnceAndSendsTheOwnBoy()
        {
            using var p = HostFor();
            int mark = GameFixture.Mark;
            Assert.True(Pump(p, () => p.Has(Proto.MsgDigest)));
            // The host sends its own boy's digest as a '|'-separated string.
            Assert.Equal("BoyRunState|VisualBoyRunState|Default|R", p.Last(Proto.MsgDigest).Str());

            // A difference seen once is not logged; one that lasts is, on one line.
            foreach (string text in new[] { "BoyCustomAnimState|-|Default|R" }.Concat(Enumerable.Repeat("BoySwimState|-|Diver|L", 10)))
            {
                var w = Partner.Msg(Proto.MsgDigest);
                w.Str(text);
                p.Send(w, false);
                Pump(p, () => false, 0.25);
            }
            var lines = GameFixture.LogSince(mark).Split('\n').Where(l => l.Contains("[Desync]")).ToArray();
            // Exactly one [Desync] line, which compares the partner's digest with the copy's
            // state.
            Assert.Contains("partner BoySwimState|-|Diver|L / copy BoyRunState", Assert.Single(lines));
        }

        [Fact]
        public void HuddleOnTheHostMovesByBothPlayersInput()
        {
            using var p = HostFor();
            Me.Teleport(new Vector3(151, 0, 0), Vector3.zero);
            // At x 151 the huddle becomes active and the copy is gone, so the partner's input goes
            // to the huddle.
            Assert.True(Pump(p, () => ScriptGlobals.huddleActive && !SecondBoy.Boy));
            var huddle = ScriptGlobals.huddle;
            uint seq = 0;
            // Steer sends one Boy packet per 0.01 seconds with the stick fully right, a rising
            // step number and the huddle's current x, then returns how far the huddle moved.
            float Steer(int frames)
            {
                float from = huddle.pos3.x;
                for (int i = 0; i < frames; i++)
                {
                    p.Send(BoyMsg(++seq, new[] { 1f }, new Vector2(huddle.pos3.x, 0), flags: 2), false);
                    Pump(p, () => false, 0.01);
                }
                return huddle.pos3.x - from;
            }
            // The partner's stick alone moves it; with the host's stick the other way they cancel.
            Assert.True(Steer(30) > 0.5f);
            Input.Press(KeyCode.LeftArrow);
            // Holding the left arrow on the host opposes the partner, so twenty frames leave the
            // huddle where it was, to three decimals.
            Assert.Equal(0f, Steer(20), 3);
        }
    }
}
