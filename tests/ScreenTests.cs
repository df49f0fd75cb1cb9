/*
 * The mod's screens read through the renderer's stand-in (the shot command writes the visible
 * texts): the splash with its placeholder art, the overlay panel driven by its keys, the co-op page
 * in the game's menu in both languages, the status line and the partner's name tag in a session,
 * and the panel keeping the boy's input to itself.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using InsideCoop.Coop;
using InsideCoop.Net;
using InsideCoop.UI;
using Xunit;

namespace InsideCoop.Tests
{
    /// <summary>
    /// Drives the mod's screens through fixture commands and checks what they show, either from the
    /// text lines the shot command writes or from the log that coopmenu fills. Shot, Keys and Page
    /// are the shared readers and inputs: Keys sends one panel command per key, and Page waits a
    /// frame, runs coopmenu and keeps the whole report in lastDescription for later assertions.
    /// Each test starts from GameFixture.Reset. Tests that change static state (the overlay's host
    /// port, the UDP port setting, the language, the name-tag setting, a spawned second boy) put it
    /// back in finally blocks, so the shared game collection is left usable for the next test.
    /// </summary>
    [Collection("game")]
    public class ScreenTests
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so every test begins from the fixture's reset
        /// state.
        /// </summary>
        public ScreenTests() => GameFixture.Reset();

        static string[] Shot()
        {
            // The shot command writes the visible texts into a file named shot.png under the
            // BepInEx root, one per line, so the file is read as text lines and not as an image.
            GameFixture.Run("shot");
            return File.ReadAllLines(Path.Combine(BepInEx.Paths.BepInExRootPath, "shot.png"));
        }

        /// <summary>One panel key a frame, as a player presses them.</summary>
        static void Keys(params string[] keys)
        {
            // Each key is its own command, so the panel sees separate presses; for "type ..." the
            // rest of the string is passed on as the typed text.
            foreach (string k in keys) GameFixture.Run("panel " + k);
        }

        /// <summary>The whole of the last coopmenu report: the entry, the rows and the status.</summary>
        static string lastDescription = "";

        /// <summary>The page's rows as coopmenu lists them, after a frame for the page to refresh.</summary>
        static string[] Page()
        {
            // One frame lets the page rebuild its rows after the last command, before they are
            // listed.
            GameFixture.Frames(1);
            // The log mark limits the read to this coopmenu's output; if the "coopmenu phase" text
            // is missing, IndexOf returns -1 and Substring throws, which fails the test.
            int mark = GameFixture.Mark;
            GameFixture.Run("coopmenu");
            string log = GameFixture.LogSince(mark);
            lastDescription = log.Substring(log.IndexOf("coopmenu phase"));
            // Rows are log lines indented two spaces with an index and a colon: "  3: BACK" yields
            // "BACK". The optional \r keeps Windows line ends out of the captured text.
            return Regex.Matches(lastDescription, @"^  \d+: (.*?)\r?$", RegexOptions.Multiline).Select(m => m.Groups[1].Value).ToArray();
        }

        /// <summary>
        /// Gives the index of the first row that begins with start, or -1 if there is none; this
        /// turns a row label into the index that coopsubmit takes.
        /// </summary>
        static int Row(string[] rows, string start) => Array.FindIndex(rows, r => r.StartsWith(start));

        const string Credit = "Sample co-op mods  ·  coopmods.example";

        /// <summary>
        /// The whole run's log is searched, and the alternation counts either start marker, so
        /// exactly one splash start and one finish may appear in the session.
        /// </summary>
        [Fact]
        public void SplashPlaysOnceWithThePlaceholdersAndLeavesTheCreditLineToTheMenus()
        {
            // The fixture's key at the title came early in the splash: skipped, not played again.
            string log = GameFixture.Log;
            Assert.DoesNotContain("missing resource", log);
            Assert.Single(Regex.Matches(log, "splash sound: |splash: started"));
            Assert.Single(Regex.Matches(log, "splash: done"));

            // The splash screen must not show the credit, but the game's pause menu must.
            Assert.DoesNotContain(Credit, Shot());
            GameFixture.Run("pause");
            Assert.Contains(Credit, Shot());
            // The second pause closes the menu again, so later tests do not start paused.
            GameFixture.Run("pause");
        }

        [Fact]
        public void OverlayJoinsTheTypedAddressAndHostsThroughItsRows()
        {
            // The overlay's typed host port is a private static field; its text is saved here and
            // restored in finally, along with the configured UDP port.
            FieldInfo hostPort = typeof(Overlay).GetField("hostPort", BindingFlags.NonPublic | BindingFlags.Static);
            object portText = hostPort.GetValue(null);
            int port = Plugin.CfgUdpPort.Value;
            GameFixture.Run("menu");
            try
            {
                // From the first row, up wraps to Close; above it the name tag, the address, the host row.
                Keys("up", "up", "up", "type " + new string('\b', 70), "enter");
                // Seventy backspaces empty the address field, so enter starts no session, and the
                // row shows an empty field, either the cursor underscore or a blank.
                Assert.Contains(Shot(), l => Regex.IsMatch(l, @"^›  Join address:  [_ ]   \(type IP"));
                Assert.Equal(Session.Mode.Off, Session.Current);

                using (var host = Partner.Host())
                {
                    // After the typed host:port, enter on the same selected row joins the Partner
                    // host that the test runs.
                    Keys("type 127.0.0.1:" + host.Transport.LocalPort, "enter");
                    // The partner must be polled to see the plugin's Hello; until the session
                    // reports connected, it answers each poll that holds a Hello with a Welcome.
                    Assert.True(GameFixture.Until(() =>
                    {
                        host.Poll();
                        if (host.Has(Proto.MsgHello) && !Session.Connected) host.Welcome();
                        return Session.Connected;
                    }), "the typed address was not joined");
                    Assert.False(Session.IsHost);
                    // The ping figure varies, so every number after "ping " is rewritten to 0
                    // before the status line is compared.
                    Assert.Contains("Playing with Tester   ping 0 ms   via UDP", Shot().Select(l => Regex.Replace(l, @"ping \d+", "ping 0")));
                    Session.Stop("user");
                }

                // The host port text is set directly, so the hosted transport's port can be
                // checked against a fixed value.
                hostPort.SetValue(null, "27660");
                GameFixture.Run("menu");
                GameFixture.Run("menu");
                // From the first row, four ups pass Close, the name tag and the address, and reach
                // the host row.
                Keys("up", "up", "up", "up", "enter");
                Assert.True(Session.IsHost);
                // The session's transport must be the UDP one, bound to the 27660 taken from the
                // text just set.
                Assert.Equal(27660, ((UdpTransport)Session.Transport).LocalPort);
                Assert.Contains("Hosting (UDP port 27660), waiting for a player", Shot());
            }
            finally
            {
                // The panel is toggled only if it is still open, since a toggle on a closed panel
                // would open it.
                if (Overlay.Visible) GameFixture.Run("menu");
                Plugin.CfgUdpPort.Value = port;
                hostPort.SetValue(null, portText);
            }
        }

        [Fact]
        public void CoopPageRowsFollowTheSessionAndTheLanguageAndAct()
        {
            // Waits for the co-op page to exist in the game's menu before the game is paused and
            // the page opened.
            Assert.True(GameFixture.Until(() => CoopMenu.Ready));
            GameFixture.Run("pause");
            GameFixture.Run("coopopen");
            int port = Plugin.CfgUdpPort.Value;
            try
            {
                // With no session, the page ends with the host row (naming the configured port),
                // then the join row, then BACK.
                string[] off = Page();
                Assert.Equal("BACK", off.Last());
                Assert.StartsWith("JOIN BY IP:  ", off[off.Length - 2]);
                Assert.StartsWith("HOST BY IP (PORT " + port + ")", off[off.Length - 3]);
                using (var host = Partner.Host())
                {
                    // Seventy backspaces clear the page's address field before the partner's
                    // loopback address is typed.
                    GameFixture.Run("cooptype " + new string('\b', 70) + "127.0.0.1:" + host.Transport.LocalPort);
                    // The join row's index is looked up from a fresh listing instead of being
                    // fixed, because coopsubmit takes a row index.
                    GameFixture.Run("coopsubmit " + Row(Page(), "JOIN BY IP"));
                    // While the join is pending, the page shrinks to CANCEL and BACK.
                    Assert.Equal(new[] { "CANCEL", "BACK" }, Page());
                    Assert.True(GameFixture.Until(() =>
                    {
                        host.Poll();
                        if (host.Has(Proto.MsgHello) && !Session.Connected) host.Welcome();
                        return Session.Connected;
                    }), "the page's address was not joined");
                    Assert.Equal(new[] { "GO TO MY PARTNER", "LEAVE", "BACK" }, Page());
                    // Once connected, row 1 is LEAVE, so submitting it ends the session.
                    GameFixture.Run("coopsubmit 1");
                    Assert.Equal(Session.Mode.Off, Session.Current);
                }

                Localization.Current = Localization.Languages.Russian;
                Plugin.CfgUdpPort.Value = 27661;
                // In Russian the host row carries the port just set, so finding it by its full
                // text checks both the localized label and the port.
                GameFixture.Run("coopsubmit " + Row(Page(), "СОЗДАТЬ ПО IP (ПОРТ 27661)"));
                Assert.True(Session.IsHost);
                Assert.Equal(new[] { "ОТМЕНИТЬ ИГРУ", "НАЗАД" }, Page());
                // lastDescription holds the report from the Page call just above, with the entry
                // title and the waiting status.
                Assert.Contains("coopmenu phase 2 entry 'КООПЕРАТИВ'", lastDescription);
                Assert.Contains("Ожидание второго игрока...  UDP-порт 27661", lastDescription);
                // Row 0 is the cancel row, which stops hosting.
                GameFixture.Run("coopsubmit 0");
                Assert.Equal(Session.Mode.Off, Session.Current);
            }
            finally
            {
                Localization.Current = Localization.Languages.English;
                Plugin.CfgUdpPort.Value = port;
            }
        }

        [Fact]
        public void StatusLineAndNameTagShowTheSessionInBothLanguages()
        {
            using (Partner.HostPlugin())
            {
                // Two frames let the status line and the name tag draw before the shot.
                GameFixture.Frames(2);
                // Ping values vary, so every number before ms or мс becomes 0; the name tag shows
                // as a line holding only the partner's name.
                string[] shot = Shot().Select(l => Regex.Replace(l, @"\d+ (ms|мс)", "0 $1")).ToArray();
                Assert.Contains("ONLINE  |  with Tester  |  0 ms  |  F1 - menu", shot);
                Assert.Contains("Tester", shot);

                Localization.Current = Localization.Languages.Russian;
                try
                {
                    // One frame lets the status line redraw in the new language.
                    GameFixture.Frames(1);
                    Assert.Contains("КООП  |  с Tester  |  0 мс  |  F1 - меню", Shot().Select(l => Regex.Replace(l, @"\d+ мс", "0 мс")));
                }
                finally { Localization.Current = Localization.Languages.English; }

                // The panel's name-tag row switches the tag off; with the panel open neither shows.
                GameFixture.Run("menu");
                // While the panel is open, neither the status line nor the tag is on screen.
                Assert.DoesNotContain(Shot(), l => l.StartsWith("ONLINE") || l == "Tester");
                // In the connected panel, two downs from the first row select the name-tag row;
                // enter toggles it, and the panel is then closed so the status line returns.
                Keys("down", "down", "enter");
                GameFixture.Run("menu");
                try
                {
                    // The toggle is stored in the config setting, which the finally turns back on
                    // for later tests.
                    Assert.False(Plugin.CfgNameTags.Value);
                    string[] after = Shot();
                    Assert.Contains(after, l => l.StartsWith("ONLINE"));
                    Assert.DoesNotContain("Tester", after);
                }
                finally { Plugin.CfgNameTags.Value = true; }
            }
        }

        [Fact]
        public void PanelBlanksThisBoysInputButNotTheSecondBoys()
        {
            // The main boy is moved with tpmain and a second boy is spawned; despawn2 in the
            // finally removes it even if an assertion fails.
            GameFixture.Run("tpmain 1 0");
            GameFixture.Run("spawn2");
            try
            {
                // SecondBoy.Boy is tested as a Unity object, so an absent or destroyed boy reads
                // as false.
                Assert.True(GameFixture.Until(() => SecondBoy.Boy && SecondBoy.Boy.isCharacterActive));
                // Ten more frames let both boys settle before their x positions are taken.
                GameFixture.Frames(10);
                Boy mine = ScriptGlobals.boy, second = SecondBoy.Boy;
                float x1 = mine.pos3.x, x2 = second.pos3.x;

                GameFixture.Run("menu");
                // Both boys get 30 frames of right input while the panel is open.
                GameFixture.Run("press right 30", "press2 right 30");
                GameFixture.Frames(40);
                // The open panel keeps this boy within two decimals of where it stood, while the
                // second boy walks 1.5, which fits thirty steps of 0.05.
                Assert.Equal(x1, mine.pos3.x, 2);
                Assert.Equal(x2 + 1.5f, second.pos3.x, 2);

                GameFixture.Run("menu");
                // Closing the panel gives this boy its input back, and the same press now moves it
                // the same 1.5.
                GameFixture.Run("press right 30");
                GameFixture.Frames(40);
                Assert.Equal(x1 + 1.5f, mine.pos3.x, 2);
            }
            finally
            {
                if (Overlay.Visible) GameFixture.Run("menu");
                GameFixture.Run("despawn2");
            }
        }
    }
}
