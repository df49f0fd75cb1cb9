/*
 * Things in the world on two machines: the pushable bodies and the submarine that follow the
 * partner's game, the mind hat, the chicken and the cover that act for or ignore the copy of the
 * partner's boy, and the path id that finds one object on both machines.
 */
using System.Linq;
using InsideCoop.Coop;
using InsideCoop.Net;
using UnityEngine;
using Xunit;

namespace InsideCoop.Tests
{
    /// <summary>
    /// Tests in this xUnit collection never run in parallel with one another, because they all
    /// drive one shared game.
    /// </summary>
    [Collection("game")]
    public class WorldThingsTests
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so the game state is reset before every test.
        /// </summary>
        public WorldThingsTests() => GameFixture.Reset();

        /// <summary>
        /// Returns the first component of type T whose object has this name; Unity's
        /// FindObjectsOfType skips inactive objects by default, and First throws if nothing
        /// matches.
        /// </summary>
        static T Named<T>(string name) where T : Component => Object.FindObjectsOfType<T>().First(c => c.name == name);

        [Fact]
        public void ClientSteersItsBodiesToTheHostsAndSnapsThoseFarOff()
        {
            using var p = Partner.HostPlugin();
            Rigidbody crate = Named<Rigidbody>("Crate");
            // The counters are static and survive across tests, so the assertions compare against
            // these starting values.
            int corrected = BodySync.Corrected, snapped = BodySync.Snapped;
            // Builds a bodies message holding the generation, a count of two, and then for each
            // body its path id, position, rotation and velocity.
            void Bodies(int gen, Vector3 at, Vector3 v)
            {
                var w = Partner.Msg(Proto.MsgBodies);
                w.I32(gen);
                w.U8(2);
                w.U64(BodySync.PathId(crate.transform));
                w.Vec3(at); w.Quat(Quaternion.identity); w.Vec3(v);
                w.U64(12345);   // a body this game lacks
                w.Vec3(at); w.Quat(Quaternion.identity); w.Vec3(v);
                p.Send(w, false);
            }

            Vector3 start = crate.position;
            // The first message carries a generation one ahead of the current load and must not
            // move the crate. Only the second, at +3, may snap it, which is why exactly one snap
            // is expected and the crate ends at start.x + 3.
            Bodies(WorldSync.LoadGeneration + 1, start + new Vector3(5, 0, 0), Vector3.zero);
            Bodies(WorldSync.LoadGeneration, start + new Vector3(3, 0, 0), Vector3.zero);
            Assert.True(GameFixture.Until(() => BodySync.Snapped > snapped));
            Assert.Equal(snapped + 1, BodySync.Snapped);
            // Only one of the two entries matches an object here, since id 12345 resolves to
            // nothing.
            Assert.Equal(1, BodySync.Known);
            Assert.Equal(start.x + 3, crate.position.x, 2);

            // Near the host's: steered by the host's velocity plus five times the gap.
            Bodies(WorldSync.LoadGeneration, crate.position + new Vector3(0.5f, 0, 0), new Vector3(1, 0, 0));
            Assert.True(GameFixture.Until(() => BodySync.Corrected > corrected));
            // The gap is 0.5, so the expected velocity is 1 + 5 × 0.5 = 3.5, checked to one
            // decimal place.
            Assert.Equal(3.5f, crate.velocity.x, 1);
        }

        [Fact]
        public void PartnersSubmarineFollowsAndOwnHiddenBoyKeepsTheSecondBoy()
        {
            using var p = Partner.HostPlugin();
            // own is this player's boy; copy is the second boy that plays the partner.
            Boy own = ScriptGlobals.boy, copy = SecondBoy.Boy;
            // The partner boards far from this player's boy, whose game then unloads that part.
            own.Teleport(Vector3.zero, Vector3.zero);
            // Placed 66 units from own so that the submarine area is far from this player's boy.
            copy.Teleport(new Vector3(66, 0, 0), Vector3.zero);
            GameFixture.Frames(2);
            var sub = Named<SubmarineBoyInteraction>("Submarine");
            // A submarine message holds the generation, the inside flag, the submarine's path id
            // and a position on x; only the leave message is sent with true as Send's second
            // argument.
            void Sub(bool inside, float x)
            {
                var w = Partner.Msg(Proto.MsgSub);
                w.I32(WorldSync.LoadGeneration);
                w.Bool(inside);
                w.U64(BodySync.PathId(sub.transform));
                w.Vec3(new Vector3(x, 0, 0));
                p.Send(w, !inside);
            }

            // Boarding at x = 75 should put the copy inside with its character inactive, and move
            // both the submarine and the copy to 75.
            Sub(true, 75);
            Assert.True(GameFixture.Until(() => sub.boyInside == copy));
            Assert.False(copy.isCharacterActive);
            Assert.Equal(75f, sub.transform.position.x, 2);
            Assert.Equal(75f, copy.pos3.x, 2);
            Assert.True(GameFixture.Until(() => !sub.gameObject.activeInHierarchy));
            // Leaving at x = 90 should reactivate the copy there and clear boyInside. OwnHidden
            // stays false because it was the copy that rode, not this player's boy.
            Sub(false, 90);
            Assert.True(GameFixture.Until(() => copy.isCharacterActive));
            Assert.Null(sub.boyInside);
            Assert.Equal(90f, copy.pos3.x, 2);
            Assert.False(SubmarineSync.OwnHidden);

            // When this player's boy boards directly, OwnHidden is set at once, without waiting
            // for frames, and a submarine message is sent to the partner.
            sub.TeleportBoyInside(own);
            Assert.True(SubmarineSync.OwnHidden);
            Assert.True(GameFixture.Until(() => { p.Poll(); return p.Has(Proto.MsgSub); }));
            var r = p.Last(Proto.MsgSub);
            Assert.Equal(WorldSync.LoadGeneration, r.I32());
            Assert.True(r.Bool());
            Assert.Equal(BodySync.PathId(sub.transform), r.U64());
            GameFixture.Frames(5);
            // Hiding this player's own boy must not replace the second boy.
            Assert.Same(copy, SecondBoy.Boy);
        }

        [Fact]
        public void MindHatWornByTheCopyRunsOnThePartnersInput()
        {
            using var p = Partner.HostPlugin();
            Boy own = ScriptGlobals.boy, copy = SecondBoy.Boy;
            var hat = Named<MindHat>("MindHat");
            own.Teleport(Vector3.zero, Vector3.zero);
            // The copy is placed 1.2 units below the hat so that the hat picks it up as its
            // wearer.
            copy.Teleport(hat.transform.position + Vector3.down * 1.2f, Vector3.zero);
            Assert.True(GameFixture.Until(() => hat.boyUsingHat_internal == copy));
            Assert.True(copy.mindControlled);

            // The partner steers left while this player holds right: the hat reads the copy's input.
            var w = Partner.Msg(Proto.MsgBoy);
            w.U32((uint)WorldSync.LoadGeneration);
            w.U8(1);
            w.U32(1);
            // Casting sbyte -127 to byte stores 129, the signed value -127 in one byte.
            w.U8(unchecked((byte)(sbyte)-127)); w.U8(0); w.U8(0);
            w.F32(copy.pos.x); w.F32(0); w.F32(0); w.F32(0); w.F32(0);
            w.U8(0);
            w.Str("Default");
            p.Send(w, false);
            Transform dude = hat.dude;
            float from = dude.position.x;
            InsideCoop.Dev.DevInput.Press("right", 30, 0);
            // The dude moving more than 0.3 to the left shows the hat follows the copy's input
            // rather than the held right key.
            Assert.True(GameFixture.Until(() => dude.position.x < from - 0.3f));
        }

        [Fact]
        public void ClientsChickenFollowsThePartnersBoy()
        {
            using var p = Partner.HostPlugin();
            Boy own = ScriptGlobals.boy, copy = SecondBoy.Boy;
            var chicken = Named<Chicken>("Chicken");
            float from = chicken.transform.position.x;
            // This player's boy stands at x = 2 and the copy at x = 14, so moving toward the copy
            // means x increases.
            own.Teleport(new Vector3(2, 0, 0), Vector3.zero);
            copy.Teleport(new Vector3(14, 0, 0), Vector3.zero);
            Assert.True(GameFixture.Until(() => chicken.transform.position.x > from + 0.5f));
            Assert.Same(copy.gameObject, chicken.Target);
        }

        [Fact]
        public void CoverCountsOwnBoyAndIgnoresTheCopy()
        {
            using var p = Partner.HostPlugin();
            var cover = Named<ForcePushCover>("Cover");
            SecondBoy.Boy.Teleport(cover.transform.position, Vector3.zero);
            GameFixture.Frames(3);
            // The copy standing in the cover leaves the count at zero.
            Assert.Equal(0, cover.boysInside);
            ScriptGlobals.boy.Teleport(cover.transform.position, Vector3.zero);
            GameFixture.Frames(3);
            ScriptGlobals.boy.Teleport(Vector3.zero, Vector3.zero);
            // The count is read right after the teleport away, before any further frame runs, so
            // it still reflects the earlier entry.
            Assert.Equal(1, cover.boysInside);
        }

        [Fact]
        public void PathIdIsOneForOnePathAndAnotherForAnother()
        {
            // Builds a chain of new objects, each parented to the one before without changing its
            // local transform, and returns the deepest one.
            GameObject Path(params string[] names)
            {
                Transform parent = null;
                foreach (string n in names)
                {
                    var go = new GameObject(n);
                    if (parent) go.transform.SetParent(parent, false);
                    parent = go.transform;
                }
                return parent.gameObject;
            }
            // ab and ab2 are separate objects with the same names along their paths. ac differs
            // only in its leaf. joined is a single object whose name is the two names run
            // together, so the id cannot come from simply concatenating names.
            GameObject ab = Path("A", "B"), ab2 = Path("A", "B"), ac = Path("A", "C"), joined = Path("AB");
            try
            {
                Assert.Equal(BodySync.PathId(ab.transform), BodySync.PathId(ab2.transform));
                Assert.NotEqual(BodySync.PathId(ab.transform), BodySync.PathId(ac.transform));
                Assert.NotEqual(BodySync.PathId(ab.transform), BodySync.PathId(joined.transform));
            }
            finally
            {
                // Destroying each root removes its whole chain, and the finally block cleans up
                // even when an assertion fails.
                foreach (var go in new[] { ab, ab2, ac, joined }) Object.Destroy(go.transform.root.gameObject);
            }
        }
    }
}
