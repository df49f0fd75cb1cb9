/*
 * Enemies in both games, played on the level's dog: the client's dog follows the host's and goes
 * back to its own AI when the host falls silent, each enemy goes for the nearer boy and holds him,
 * the host's game decides kills and catches and tells the partner, whose game plays them.
 */
using System.Diagnostics;
using System.Linq;
using InsideCoop.Coop;
using InsideCoop.Net;
using UnityEngine;
using Xunit;

namespace InsideCoop.Tests
{
    /// <summary>
    /// Shares the one booted game with the other test classes in this collection, so these tests
    /// run one at a time and each starts from Reset.
    /// </summary>
    [Collection("game")]
    public class EnemyTests
    {
        public EnemyTests() => GameFixture.Reset();

        /// <summary>
        /// Takes the first Hulv in the level; First throws if the level holds none.
        /// </summary>
        static Hulv Dog => Object.FindObjectsOfType<Hulv>().First();

        [Fact]
        public void ClientsDogFollowsTheHostsAndGoesBackToItsOwnAiAfterASecondOfSilence()
        {
            using var p = Partner.HostPlugin();
            Hulv dog = Dog;
            Animation anim = dog.GetComponent<Animation>();
            ScriptGlobals.boy.Teleport(new Vector3(17, 0, 0), Vector3.zero);
            // Builds one enemies message that names this dog by its path id at x = 25 and carries
            // the bite clip's name hash; it is sent unreliably, so it is resent on a timer.
            void Enemies()
            {
                var w = Partner.Msg(Proto.MsgEnemies);
                w.I32(WorldSync.LoadGeneration);
                w.U8(1);
                w.U64(BodySync.PathId(dog.transform));
                w.Vec3(new Vector3(25, 0, 0));
                w.Quat(Quaternion.identity);
                w.U8(1);
                w.U8(1);
                w.I32("bite".GetHashCode()); w.F32(0.2f); w.U8(255); w.F32(0f); w.U8(0);
                p.Send(w, false);
            }

            var clock = Stopwatch.StartNew();
            Assert.True(GameFixture.Until(() =>
            {
                // Resends every 50 ms of real time, so the dog keeps hearing from the host while
                // the condition is polled between frames.
                if (clock.ElapsedMilliseconds > 50) { Enemies(); clock.Restart(); }
                // Done once the dog follows the host, it is the only enemy followed, its bite
                // state has nearly full weight and idle has stopped.
                return EnemySync.FollowsHost(dog) && EnemySync.Following == 1 && anim["bite"].weight > 0.95f && !anim.IsPlaying("idle");
            }));
            // The boy stands in the dog's sight, but its own AI is skipped: it stays where the host has it.
            Assert.Equal(25f, dog.transform.position.x, 1);

            // No more messages are sent from here, so the clock measures how long the dog keeps
            // following a silent host.
            clock.Restart();
            Assert.True(GameFixture.Until(() => !EnemySync.FollowsHost(dog)));
            Assert.InRange(clock.Elapsed.TotalSeconds, 0.9, 1.5);
            // On its own AI it leaves the host's spot at 25 again, moving toward the boy at 17.
            Assert.True(GameFixture.Until(() => dog.transform.position.x < 24.5f));
            Assert.Equal(0, EnemySync.Following);
        }

        [Fact]
        public void EachEnemyGoesForTheNearerBoyAndHoldsHimWhileHeLives()
        {
            using var p = Partner.JoinPlugin();
            Hulv dog = Dog;
            Boy own = ScriptGlobals.boy, copy = SecondBoy.Boy;
            own.Teleport(new Vector3(20, 0, 0), Vector3.zero);
            copy.Teleport(new Vector3(38, 0, 0), Vector3.zero);
            // Own boy at 20 and copy at 38; the test waits until the dog is past x = 31, nearer
            // the copy than the own boy.
            Assert.True(GameFixture.Until(() => dog.transform.position.x > 31));

            // The own boy is now 2 m from the dog and the copy under 7 m away, yet TargetFor still
            // returns the copy the dog holds.
            own.Teleport(new Vector3(dog.transform.position.x - 2, 0, 0), Vector3.zero);
            Assert.Same(copy, EnemyTargets.TargetFor(dog, own));
            // AllowKill is set only around this one Kill and reset in finally, so it cannot leak
            // into later tests sharing the game.
            SecondBoy.AllowKill = true;
            try { copy.Kill(); } finally { SecondBoy.AllowKill = false; }
            Assert.Same(own, EnemyTargets.TargetFor(dog, own));
            own.Teleport(Vector3.zero, Vector3.zero);
        }

        [Fact]
        public void HostsDogCatchingTheCopyTellsThePartnerWithTheAnimation()
        {
            using var p = Partner.JoinPlugin();
            Hulv dog = Dog;
            Boy own = ScriptGlobals.boy, copy = SecondBoy.Boy;
            // The counter is static and outlives each test, so the check compares with its value
            // before the catch.
            int kills = EnemyDeaths.CopyKills;
            own.Teleport(new Vector3(5, 0, 0), Vector3.zero);
            // The own boy stands far off at x = 5, while the copy is half a metre from the dog,
            // within its reach.
            copy.Teleport(dog.transform.position + new Vector3(0.5f, 0, 0), Vector3.zero);
            // Poll gathers what the plugin sent to the partner; both the kill and the catch must
            // arrive.
            Assert.True(GameFixture.Until(() => { p.Poll(); return p.Has(Proto.MsgEnemyKill) && p.Has(Proto.MsgEnemyCatch); }));
            Assert.True(copy.isDead);
            Assert.Equal(kills + 1, EnemyDeaths.CopyKills);
            var kill = p.Last(Proto.MsgEnemyKill);
            Assert.Equal(WorldSync.LoadGeneration, kill.I32());
            Assert.Equal("Hulv", kill.Str());
            var catchMsg = p.Last(Proto.MsgEnemyCatch);
            Assert.Equal(WorldSync.LoadGeneration, catchMsg.I32());
            // The copy is the partner's own boy, so the flag is true, matching Catch(mine) below,
            // where true means the receiver's own boy.
            Assert.True(catchMsg.Bool());
            var a = BoyAnims.Read(catchMsg);
            // The animation travels as the path id of the bite animation's transform, with the
            // affect mode after it.
            Assert.Equal(BodySync.PathId(dog.biteAnim.transform), a.id);
            Assert.Equal(Boy.AffectMode.Affect, a.mode);

            // An animation that is no enemy's goes to the partner as the own boy's.
            BoyUtils.StartCustomAnim(own, dog.biteAnim, 0.5f, Boy.AffectMode.ASAP);
            Assert.True(GameFixture.Until(() => { p.Poll(); return p.Has(Proto.MsgBoyAnim); }));
            Assert.False(own.isDead);
        }

        [Fact]
        public void ClientsOwnDogCannotKillItsBoy()
        {
            using var p = Partner.HostPlugin();
            Hulv dog = Dog;
            Boy own = ScriptGlobals.boy;
            // Both counters are read first; waiting for two more refusals shows the dog keeps
            // trying while the boy stays in reach.
            int refused = EnemyDeaths.Refused, mark = GameFixture.Mark;
            own.Teleport(dog.transform.position + new Vector3(0.5f, 0, 0), Vector3.zero);
            Assert.True(GameFixture.Until(() => EnemyDeaths.Refused >= refused + 2));
            // Moved away before the checks, so later frames no longer put him within the dog's
            // reach.
            own.Teleport(Vector3.zero, Vector3.zero);
            Assert.False(own.isDead);
            // Not even the bite animation starts on the own boy.
            Assert.IsNotType<BoyCustomAnimState>(own.state);
            Assert.Contains("[Enemies] Hulv would kill my boy here; the host's game decides", GameFixture.LogSince(mark));
        }

        [Fact]
        public void HostsCatchesAndKillPlayOnTheClientsBoys()
        {
            using var p = Partner.HostPlugin();
            Hulv dog = Dog;
            Boy own = ScriptGlobals.boy, copy = SecondBoy.Boy;
            own.Teleport(new Vector3(5, 0, 0), Vector3.zero);
            void Catch(bool mine)
            {
                var w = Partner.Msg(Proto.MsgEnemyCatch);
                w.I32(WorldSync.LoadGeneration);
                w.Bool(mine);
                BoyAnims.Write(w, dog.biteAnim, 1f, Boy.AffectMode.Affect);
                p.Send(w);
            }

            // False points the catch at the copy: it plays the bite and CopyJustCaught is raised.
            Catch(false);
            Assert.True(GameFixture.Until(() => copy.state is BoyCustomAnimState s && s.anim == dog.biteAnim));
            Assert.True(EnemyDeaths.CopyJustCaught);
            Catch(true);
            // The kill follows the catch of the own boy: generation, the enemy's type name, then
            // the same true flag as Catch(true).
            var w = Partner.Msg(Proto.MsgEnemyKill);
            w.I32(WorldSync.LoadGeneration);
            w.Str("Hulv");
            w.Bool(true);
            p.Send(w);
            Assert.True(GameFixture.Until(() => own.isDead));
            // The own boy dies inside the bite animation that the catch started.
            Assert.True(own.state is BoyCustomAnimState s && s.anim == dog.biteAnim);
        }
    }
}
