/*
 * The developer commands as a developer runs them: lines in the command file, taken by the plugin's
 * own poll. The scripted presses step this player's boy and the second boy by the logic steps asked
 * for; the file runs each line once, skips blank and comment lines and goes on after a failing one.
 */
using System.Text.RegularExpressions;
using InsideCoop.Coop;
using UnityEngine;
using Xunit;

namespace InsideCoop.Tests
{
    [Collection("game")]
    public class DevCommandTests
    {
        public DevCommandTests() => GameFixture.Reset();

        // 3 m/s over 30 logic steps of 1/60 s.
        const float ThirtySteps = 1.5f;

        [Fact]
        public void PressHoldsTheBoysButtonForItsStepsAfterItsDelay()
        {
            GameFixture.Run("tpmain 1 0");
            Boy boy = ScriptGlobals.boy;
            Assert.Equal(1f, boy.pos3.x, 2);

            GameFixture.Run("press right 30 20");
            Assert.Equal(1f, boy.pos3.x, 2);          // still waiting out the delay
            GameFixture.Frames(60);
            Assert.Equal(1f + ThirtySteps, boy.pos3.x, 2);

            GameFixture.Run("press left 10");
            GameFixture.Frames(20);
            Assert.Equal(1f + ThirtySteps - 0.5f, boy.pos3.x, 2);
        }

        [Fact]
        public void Press2StepsTheSecondBoyAloneWithNoSession()
        {
            GameFixture.Run("spawn2");
            try
            {
                Assert.True(GameFixture.Until(() => SecondBoy.Boy && SecondBoy.Boy.isCharacterActive));
                Boy second = SecondBoy.Boy, mine = ScriptGlobals.boy;
                GameFixture.Frames(10);
                float x2 = second.pos3.x, x1 = mine.pos3.x;

                GameFixture.Run("press2 right 30");
                GameFixture.Frames(40);
                Assert.Equal(x2 + ThirtySteps, second.pos3.x, 2);
                Assert.Equal(x1, mine.pos3.x, 2);
            }
            finally { GameFixture.Run("despawn2"); }
        }

        [Fact]
        public void TheFileRunsEachLineOnceSkipsBlanksAndCommentsAndGoesOnAfterAFailure()
        {
            int mark = GameFixture.Mark;
            GameFixture.Run("log first", "", "   ", "# log hidden", "press", "nosuchcommand 1", "log last");
            GameFixture.Frames(30);
            string log = GameFixture.LogSince(mark);

            Assert.Single(Regex.Matches(log, Regex.Escape("[cmd] log first")));
            Assert.Single(Regex.Matches(log, Regex.Escape("[cmd] log last")));
            Assert.DoesNotContain("hidden", log);
            Assert.Contains("Command 'press' failed: System.IndexOutOfRangeException", log);
            Assert.Contains("Unknown command: nosuchcommand", log);
            Assert.True(log.IndexOf("[cmd] log first") < log.IndexOf("Command 'press' failed"));
            Assert.True(log.IndexOf("Unknown command") < log.IndexOf("[cmd] log last"));
        }

        [Fact]
        public void JitterRunsItsFramesAndReportsHowTheCopyHeldUp()
        {
            using var p = Partner.JoinPlugin();
            int mark = GameFixture.Mark;
            GameFixture.Run("jitter 30");
            Assert.Contains("[Jitter] 30 frames of 0-40 ms extra each", GameFixture.LogSince(mark));
            // A report far from the copy during the run makes it snap once.
            p.Send(WorldTests.BoyMsg(1, new[] { 0f }, new Vector2(SecondBoy.Boy.pos.x + 3, 0), flags: 8), false);
            Assert.True(GameFixture.Until(() => GameFixture.LogSince(mark).Contains("[Jitter] done after 30 frames: the copy snapped 1 times")));
        }
    }
}
