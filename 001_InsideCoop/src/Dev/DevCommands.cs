/*
 * Runs developer commands that are dropped as text files into the BepInEx root folder. Init fills
 * a case-insensitive table of named handlers and hooks Poll onto the plugin's per-frame update.
 * Four times a second, Poll checks a file specific to this process and a shared file. TryRun reads
 * and deletes each file, and Execute splits every line on spaces and passes the whole token array,
 * with the command name at index zero, to the matching handler. Most handlers forward to session,
 * sync, menu and savepoint classes, or build text reports (Status, Diag, Hierarchy, MenuWalk) that
 * go to the plugin log.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using InsideCoop.Coop;
using InsideCoop.Net;
using InsideCoop.UI;

namespace InsideCoop.Dev
{
    internal static class DevCommands
    {
        /// <summary>
        /// Handlers receive the split line including the command name at a[0], so their arguments
        /// start at a[1]. The comparer makes "Host" and "host" the same key.
        /// </summary>
        private static readonly Dictionary<string, Action<string[]>> commands = new Dictionary<string, Action<string[]>>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Realtime timestamp before which Poll skips the file checks; it starts at zero, so the
        /// first Poll after Init checks at once.
        /// </summary>
        private static float nextPoll;

        public static void Init()
        {
            // When the config switch is off, nothing is registered and Poll is never hooked, so
            // command files are ignored.
            if (!Plugin.CfgDevCommands.Value) return;
            Plugin.OnUpdate += Poll;
            DevInput.Init();

            // The screenshot path is the first argument if given, otherwise shot.png in the
            // BepInEx root.
            Register("shot", a => Application.CaptureScreenshot(a.Length > 1 ? a[1] : Path.Combine(BepInEx.Paths.BepInExRootPath, "shot.png")));
            Register("log", a => Plugin.Log.LogInfo("[cmd] " + string.Join(" ", a)));
            Register("status", a => Plugin.Log.LogInfo(Status()));
            Register("diag", a => Plugin.Log.LogInfo(Diag()));
            // Dumps from the boy's grandparent transform; with no boy, Hierarchy receives null and
            // reports "(none)".
            Register("dumpboy", a => Plugin.Log.LogInfo(Hierarchy(ScriptGlobals.boy ? ScriptGlobals.boy.transform.parent.parent : null)));
            // Poll decrements this once per frame, so it stays nonzero for three frames.
            Register("anykey", a => DevInput.AnyKeyFrames = 3);
            // Takes a name and two optional integers defaulting to 5 and 0, so "press jump" calls
            // Press("jump", 5, 0). A non-numeric value throws, and Execute logs the failure.
            Register("press", a => DevInput.Press(a[1], a.Length > 2 ? int.Parse(a[2]) : 5, a.Length > 3 ? int.Parse(a[3]) : 0));
            Register("spawn2", a => SecondBoy.Spawn());
            Register("despawn2", a => SecondBoy.Despawn());
            Register("press2", a => DevInput.Press2(a[1], a.Length > 2 ? int.Parse(a[2]) : 5, a.Length > 3 ? int.Parse(a[3]) : 0));

            // "host steam public" opens a public lobby, and "host steam" with any other or no
            // third word opens a friends-only one. "host" alone hosts over UDP on 27020, and "host
            // 27021" hosts on the given port. The "steam" match is ordinal, so it must be
            // lowercase.
            Register("host", a =>
            {
                if (a.Length > 1 && a[1] == "steam")
                    Session.HostSteam(a.Length > 2 && a[2] == "public" ? Steamworks.ELobbyType.k_ELobbyTypePublic : Steamworks.ELobbyType.k_ELobbyTypeFriendsOnly);
                else
                    Session.HostUdp(a.Length > 1 ? int.Parse(a[1]) : 27020);
            });
            Register("join", a => Session.JoinUdp(a.Length > 1 ? a[1] : "127.0.0.1", a.Length > 2 ? int.Parse(a[2]) : 27020));
            Register("joinsteam", a => Session.JoinSteam(ulong.Parse(a[1])));
            Register("stop", a => Session.Stop("user"));

            Register("bodies", a =>
            {
                Boy boy = ScriptGlobals.boy;
                if (!boy) return;
                // The radius is parsed with the invariant culture, so "12.5" reads the same under
                // any locale; the default is 12.
                float r = a.Length > 1 ? float.Parse(a[1], System.Globalization.CultureInfo.InvariantCulture) : 12f;
                StringBuilder sb = new StringBuilder("bodies near " + boy.pos3.ToString("F1") + ":");
                foreach (Rigidbody rb in UnityEngine.Object.FindObjectsOfType<Rigidbody>())
                {
                    if (rb.isKinematic) continue;
                    if (rb.IsSleeping() && (rb.position - boy.pos3).sqrMagnitude > r * r) continue;
                    // Squared distance is compared with r*r, so no square root is needed; with
                    // r=12, bodies within 144 squared units are kept.
                    if ((rb.position - boy.pos3).sqrMagnitude > r * r) continue;
                    // Skips rigidbodies under a Boy and those SecondBoy.IsCopy reports, leaving
                    // only world bodies.
                    if (rb.GetComponentInParent<Boy>()) continue;
                    if (SecondBoy.IsCopy(rb)) continue;
                    sb.Append(Environment.NewLine + "  " + rb.name + " @" + rb.position.ToString("F2") + " v=" + rb.velocity.magnitude.ToString("F2") + " m=" + rb.mass + (rb.IsSleeping() ? " sleeping" : ""));
                }
                Plugin.Log.LogInfo(sb.ToString());
            });

            // game menus
            Register("pause", a => { if (GameManager.IsPaused) { GameManager.Resume(); MenuManager.CloseAll(); } else MenuManager.Open(); });

            // world sync
            Register("pushables", a => Plugin.Log.LogInfo(BodySync.Describe(a.Length > 1 ? float.Parse(a[1], System.Globalization.CultureInfo.InvariantCulture) : 30f)));
            Register("nudge", a => Plugin.Log.LogInfo(BodySync.Nudge(float.Parse(a[1], System.Globalization.CultureInfo.InvariantCulture), float.Parse(a[2], System.Globalization.CultureInfo.InvariantCulture))));
            Register("nearest", a => Plugin.Log.LogInfo("nearest pushable: " + BodySync.Nearest()));
            // Only an exact third token "off" disables; "toggle bodies" and "toggle bodies on"
            // both enable. Turning "copy" off also despawns the second boy. Any other target
            // changes nothing but is still logged.
            Register("toggle", a => { bool on = a.Length < 3 || a[2] != "off"; if (a[1] == "bodies") BodySync.Enabled = on; else if (a[1] == "copy") { SecondBoy.Enabled = on; if (!on) SecondBoy.Despawn(); } Plugin.Log.LogInfo("toggle " + a[1] + " " + on); });
            Register("find", a =>
            {
                // Resolves the type through Harmony's AccessTools, so any loaded type name works,
                // for example "find MindHat".
                Type t = HarmonyLib.AccessTools.TypeByName(a[1]);
                if (t == null) { Plugin.Log.LogInfo("find: no type " + a[1]); return; }
                StringBuilder sb = new StringBuilder("find " + a[1] + ":");
                // FindObjectsOfTypeAll also returns inactive objects and assets. The filters below
                // keep only components with no hideFlags whose root object is active.
                foreach (UnityEngine.Object u in Resources.FindObjectsOfTypeAll(t))
                {
                    Component c = u as Component;
                    if (c == null || c.gameObject.hideFlags != HideFlags.None) continue;
                    if (!c.transform.root.gameObject.activeSelf) continue;
                    sb.Append(Environment.NewLine + "  " + c.name + " @" + c.transform.position.ToString("F1") + (c.gameObject.activeInHierarchy ? "" : " (inactive)") + "  " + c.transform.root.name);
                }
                Plugin.Log.LogInfo(sb.ToString());
            });
            // Keeps the character's current z and zeroes velocity, so only x and y change.
            Register("tpmain", a => { Character m = ScriptGlobals.mainCharacter; if (!m) return; m.Teleport(new Vector3(float.Parse(a[1], System.Globalization.CultureInfo.InvariantCulture), float.Parse(a[2], System.Globalization.CultureInfo.InvariantCulture), m.pos3.z), Vector3.zero); });
            // Acts on every active EndCredits instance and logs once per instance.
            Register("endcredits", a => { foreach (EndCredits ec in Resources.FindObjectsOfTypeAll<EndCredits>()) if (ec.gameObject.activeInHierarchy) { ec.ShowCredits(); Plugin.Log.LogInfo("credits started"); } });
            Register("endrestart", a => { foreach (EndCredits ec in Resources.FindObjectsOfTypeAll<EndCredits>()) if (ec.gameObject.activeInHierarchy) { ec.SetRestartState(); Plugin.Log.LogInfo("credits: restart"); } });
            Register("boardsub", a =>
            {
                Boy boy = ScriptGlobals.boy;
                SubmarineBoyInteraction best = null;
                // Picks the SubmarineBoyInteraction nearest the boy by squared distance. If there
                // is none, best stays null and nothing is logged.
                foreach (SubmarineBoyInteraction s in UnityEngine.Object.FindObjectsOfType<SubmarineBoyInteraction>())
                    if (best == null || (s.transform.position - boy.pos3).sqrMagnitude < (best.transform.position - boy.pos3).sqrMagnitude) best = s;
                if (best) { best.TeleportBoyInside(boy); Plugin.Log.LogInfo("boarded " + best.name); }
            });
            Register("wearhat", a =>
            {
                Boy boy = ScriptGlobals.boy;
                MindHat best = null;
                foreach (MindHat h in UnityEngine.Object.FindObjectsOfType<MindHat>())
                    if (best == null || (h.transform.position - boy.pos3).sqrMagnitude < (best.transform.position - boy.pos3).sqrMagnitude) best = h;
                if (best != null)
                {
                    // Places the boy 1.2 units below the nearest hat before force-attaching it.
                    boy.Teleport(best.transform.position + Vector3.down * 1.2f, Vector3.zero);
                    best.ForceAttach();
                    Plugin.Log.LogInfo("wearing " + best.name + " @" + best.transform.position.ToString("F1"));
                }
            });
            Register("gotopartner", a => Regroup.GoToPartner());
            Register("enemies", a => Plugin.Log.LogInfo(EnemySync.Describe()));
            Register("jitter", a => Jitter.Start(a.Length > 1 ? int.Parse(a[1]) : 180));
            Register("browse", a => LobbyBrowser.Refresh());
            Register("lobbies", a =>
            {
                StringBuilder sb = new StringBuilder("lobbies (" + LobbyBrowser.Results.Count + ", searching=" + LobbyBrowser.Searching + ", error=" + LobbyBrowser.Error + "):");
                foreach (LobbyEntry e in LobbyBrowser.Results) sb.Append(Environment.NewLine + "  " + e.Id + " '" + e.Name + "' host=" + e.Host + " " + e.Players + "/" + e.Max + " v" + e.Version + " friend=" + e.Friend + " state=" + e.State);
                Plugin.Log.LogInfo(sb.ToString());
            });
            Register("kill", a => { if (ScriptGlobals.boy) ScriptGlobals.boy.Kill(); });
            // Blocks the calling thread for the given seconds; "stall 2.5" sleeps 2500 ms and
            // freezes the game for that time.
            Register("stall", a => Thread.Sleep((int)(float.Parse(a[1], System.Globalization.CultureInfo.InvariantCulture) * 1000)));
            Register("lag", a =>
            {
                System.Globalization.CultureInfo ic = System.Globalization.CultureInfo.InvariantCulture;
                // Each missing argument resets its value to 0, so "lag" alone clears the
                // simulation and "lag 100" sets 100 ms latency with no jitter or loss.
                UdpTransport.SimLatencyMs = a.Length > 1 ? float.Parse(a[1], ic) : 0f;
                UdpTransport.SimJitterMs = a.Length > 2 ? float.Parse(a[2], ic) : 0f;
                UdpTransport.SimLossPercent = a.Length > 3 ? float.Parse(a[3], ic) : 0f;
            });
            Register("dumpmats", a =>
            {
                // "dumpmats 2" inspects the second boy; any other argument, or none, inspects the
                // main boy.
                Boy boy = a.Length > 1 && a[1] == "2" ? SecondBoy.Boy : ScriptGlobals.boy;
                if (!boy) return;
                StringBuilder sb = new StringBuilder("materials of " + boy.name + ":");
                Transform root = boy.transform.parent;
                // Walks all renderers under the boy's parent, including inactive ones. Reading
                // sharedMaterials avoids the per-renderer material copies that the materials
                // property creates.
                foreach (Renderer r in root.GetComponentsInChildren<Renderer>(true))
                    foreach (Material m in r.sharedMaterials)
                        if (m) sb.Append(Environment.NewLine + "  " + r.name + " (" + r.GetType().Name + ") -> " + m.name + " shader=" + (m.shader ? m.shader.name : "-") + (m.HasProperty("_Color") ? " color=" + m.color : ""));
                Plugin.Log.LogInfo(sb.ToString());
            });
            Register("savepoints", a =>
            {
                // Subscenes before the from index are skipped, and max caps listed entries at 400
                // by default. The counts line always covers every subscene.
                int from = a.Length > 1 ? int.Parse(a[1]) : 0;
                int max = a.Length > 2 ? int.Parse(a[2]) : 400;
                StringBuilder sb = new StringBuilder("savepoints: " + SavepointManager.SubsceneCount + " subscenes, counts:");
                for (int s = 0; s < SavepointManager.SubsceneCount; s++) sb.Append(' ').Append(SavepointManager.GetSubsceneSavepointCount(s));
                for (int s = 0; s < SavepointManager.SubsceneCount && max > 0; s++)
                    for (int i = 0; i < SavepointManager.GetSubsceneSavepointCount(s) && max > 0; i++)
                    {
                        // The skip comes before max--, so skipped subscenes do not use up the cap;
                        // "savepoints 3 10" lists the first ten savepoints from subscene 3 onward.
                        if (s < from) continue;
                        sb.Append(Environment.NewLine + "  (" + s + ", " + i + ") " + SavepointManager.GetSavepointFullAreaName(s, i) + " " + SavepointManager.GetSavepointCharacterType(s, i) + " @" + SavepointManager.GetSavepointPosition(s, i).ToString("F0"));
                        max--;
                    }
                Plugin.Log.LogInfo(sb.ToString());
            });
            // Prints, for each scene entry of the SavepointData singleton, its index, its
            // savepoint index and its texture path.
            Register("chapters", a => { SavepointData sd = SingletonBehaviour<SavepointData>.instance; StringBuilder sb = new StringBuilder("chapters:"); for (int c = 0; c < sd.scenes.Count; c++) sb.Append(Environment.NewLine + "  " + c + ": " + sd.scenes[c].GetSavepointIndex() + " " + sd.scenes[c].texturePath); Plugin.Log.LogInfo(sb.ToString()); });
            // Both integers are required and are passed straight through; a missing one throws and
            // is logged by Execute.
            Register("loadsp", a => GameManager.LoadSavepoint(int.Parse(a[1]), int.Parse(a[2])));

            // ui
            Register("menu", a => Overlay.Toggle());
            Register("coopmenu", a => Plugin.Log.LogInfo(CoopMenu.DevDescribe()));
            Register("coopopen", a => CoopMenu.DevOpen());
            Register("coopsubmit", a => CoopMenu.DevSubmit(int.Parse(a[1])));
            Register("cooptype", a => CoopMenu.DevType(a.Length > 1 ? a[1] : ""));
            Register("menuopen", a => MenuManager.Open());
            Register("menutree", a =>
            {
                StringBuilder sb = new StringBuilder("menutree:");
                foreach (MenuManager m in Resources.FindObjectsOfTypeAll<MenuManager>())
                    if (m.gameObject.hideFlags == HideFlags.None)
                        MenuWalk(m.transform, 0, sb);
                Plugin.Log.LogInfo(sb.ToString());
            });
            // The first argument is the key. The remaining tokens are rejoined with single spaces,
            // so "panel name my  text" sends "my text", because Execute already dropped the empty
            // tokens.
            Register("panel", a => Overlay.DevKey(a[1], a.Length > 2 ? string.Join(" ", a, 2, a.Length - 2) : ""));
            // Always sets a windowed resolution; both integers are required.
            Register("window", a => Screen.SetResolution(int.Parse(a[1]), int.Parse(a[2]), false));
            // A value of 0 pauses game time, but Poll runs on realtime, so "timescale 1" still
            // gets through.
            Register("timescale", a => Time.timeScale = float.Parse(a[1], System.Globalization.CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Builds a one-line snapshot of level, loading state, both boys, the main character and
        /// the session and sync counters.
        /// </summary>
        private static string Status()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("level=" + Application.loadedLevelName + " playing=" + GameManager.IsPlaying() + " loading=" + GameManager.IsLoading()
                + " title=" + SafeTitle() + " savepoint=" + Savegame.GetCurrentSavepoint());
            Boy boy = ScriptGlobals.boy;
            // Unity's bool conversion makes this false for a destroyed boy as well as a null one.
            if (boy)
                sb.Append(" boy@" + boy.pos3.ToString("F1") + " state=" + (boy.state == null ? "-" : boy.state.GetType().Name) + " dead=" + boy.isDead);
            Boy boy2 = SecondBoy.Boy;
            if (boy2)
                sb.Append(" boy2@" + boy2.pos3.ToString("F1") + " state=" + (boy2.state == null ? "-" : boy2.state.GetType().Name) + " dead=" + boy2.isDead + " active=" + boy2.isCharacterActive);
            // Counts every active Boy in the scene, including the second one.
            sb.Append(" boys=" + UnityEngine.Object.FindObjectsOfType<Boy>().Length);
            Character mc = ScriptGlobals.mainCharacter;
            sb.Append(" main=" + (mc ? mc.GetType().Name + "@" + mc.pos3.ToString("F1") + (mc.isDead ? "(dead)" : "") : "none"));
            // RTT is scaled from seconds to milliseconds, so 0.045 prints "45ms". Connection
            // details appear only while connected.
            sb.Append(" session=" + Session.Current + (Session.Connected ? " connected rtt=" + (Session.Rtt * 1000f).ToString("F0") + "ms" : "")
                + " gen=" + WorldSync.LoadGeneration + " queue=" + BoySync.QueueLength + " err=" + BoySync.LastError.ToString("F2")
                + " snaps=" + BoySync.Snaps + "/" + BoySync.HuddleSnaps + " bodies=" + BodySync.Known + "/" + BodySync.Corrected + "/" + BodySync.Snapped + " status='" + Session.Status + "' error='" + Session.LastError + "'");
            return sb.ToString();
        }

        private static string Diag()
        {
            StringBuilder sb = new StringBuilder();
            GameManager gm = PersistentBehaviour<GameManager>.instance;
            // Each getter runs inside try, so a throwing call prints "!" plus the exception type
            // name instead of aborting the whole report. The bool return value is not used.
            Func<string, Func<object>, bool> add = (k, v) => { object val; try { val = v(); } catch (Exception e) { val = "!" + e.GetType().Name; } sb.Append(k + "=" + val + " "); return true; };
            add("gm.state", () => gm ? gm.state : "none");
            add("started", () => GameManager.GameIsStarted());
            add("waitingOnUser", () => GameManager.IsWaintingOnUser());
            add("userInit", () => User.IsInitialized);
            add("signedIn", () => User.IsSignedIn());
            add("titleShowing", () => TitleManager.IsShowing());
            add("pressStart", () => TitleManager.IsPressStartShowing());
            add("message", () => MessageManager.AnyActive());
            add("menuActive", () => MenuManager.isActive);
            add("selected", () => EventSystem.current ? EventSystem.current.currentSelectedGameObject : "no eventsystem");
            add("timeScale", () => Time.timeScale);
            return sb.ToString();
        }

        private static string SafeTitle()
        {
            // Returns "?" when IsTitleMenu throws, so Status always completes.
            try { return GameEventManager.IsTitleMenu().ToString(); } catch { return "?"; }
        }

        /// <summary>
        /// Returns "(none)" for a null or destroyed root, otherwise an indented tree built by Walk.
        /// </summary>
        public static string Hierarchy(Transform root)
        {
            if (!root) return "(none)";
            StringBuilder sb = new StringBuilder();
            Walk(root, 0, sb);
            return sb.ToString();
        }

        private static void Walk(Transform t, int depth, StringBuilder sb)
        {
            // Each node prints two spaces per depth level, its name, "(off)" when self-inactive,
            // its layer number and its component type names except Transform. The c check drops
            // null or destroyed component entries.
            sb.Append('\n').Append(' ', depth * 2).Append(t.name).Append(t.gameObject.activeSelf ? "" : " (off)")
                .Append(" L").Append(t.gameObject.layer).Append(" [").Append(string.Join(", ", t.GetComponents<Component>().Where(c => c && !(c is Transform)).Select(c => c.GetType().Name).ToArray())).Append(']');
            // Nodes deeper than 3 are printed but not expanded, and only their child count is
            // shown. The tree therefore spans at most five levels.
            if (depth > 3) { if (t.childCount > 0) sb.Append(" +" + t.childCount + " children"); return; }
            for (int i = 0; i < t.childCount; i++) Walk(t.GetChild(i), depth + 1, sb);
        }

        /// <summary>
        /// Like Walk, but it omits CanvasRenderer, adds text content, navigation links and layout,
        /// and expands down to depth 9 with no child-count summary.
        /// </summary>
        private static void MenuWalk(Transform t, int depth, StringBuilder sb)
        {
            sb.Append('\n').Append(' ', depth * 2).Append(t.name).Append(t.gameObject.activeSelf ? "" : " (off)");
            string[] comps = t.GetComponents<Component>().Where(c => c && !(c is Transform) && !(c is CanvasRenderer)).Select(c => c.GetType().Name).ToArray();
            if (comps.Length > 0) sb.Append(" [").Append(string.Join(", ", comps)).Append(']');
            Text text = t.GetComponent<Text>();
            if (text) sb.Append(" \"").Append(text.text).Append('"');
            UIMenuItem item = t.GetComponent<UIMenuItem>();
            if (item)
            {
                UIMenuItem.Navigation nav = item.navigation;
                // Null-safe name lookup in which "-" marks an unset navigation link.
                Func<PDSelectable, string> n = s => s ? s.name : "-";
                sb.Append(" nav(up ").Append(n(nav.up)).Append(", down ").Append(n(nav.down)).Append(", cancel ").Append(n(nav.cancelMenu)).Append(')');
                SelectMenuItem sel = item as SelectMenuItem;
                if (sel != null) sb.Append(" next ").Append(sel.nextMenu ? sel.nextMenu.name : "-");
            }
            RectTransform rt = t as RectTransform;
            // Position and size are printed only for RectTransforms that carry a menu item or a
            // MenuGroup.
            if (rt && (item || t.GetComponent<MenuGroup>()))
                sb.Append(" pos ").Append(rt.anchoredPosition.ToString("F0")).Append(" size ").Append(rt.sizeDelta.ToString("F0"));
            if (depth > 8) return;
            for (int i = 0; i < t.childCount; i++) MenuWalk(t.GetChild(i), depth + 1, sb);
        }

        public static void Register(string name, Action<string[]> fn)
        {
            // A later registration under the same name, in any letter case, replaces the earlier
            // handler.
            commands[name] = fn;
        }

        private static void Poll()
        {
            // Decremented every frame before the throttle check, so AnyKeyFrames counts frames,
            // not polls.
            if (DevInput.AnyKeyFrames > 0) DevInput.AnyKeyFrames--;
            if (Time.realtimeSinceStartup < nextPoll) return;
            // Throttled on real time, which timeScale does not affect, so commands still arrive
            // while the game is paused or slowed.
            nextPoll = Time.realtimeSinceStartup + 0.25f;
            string dir = BepInEx.Paths.BepInExRootPath;
            // The per-process file lets two instances on one machine be driven separately. Because
            // TryRun deletes files, the shared file is consumed by whichever instance polls first.
            TryRun(Path.Combine(dir, "insidecoop_cmd_" + Process.GetCurrentProcess().Id + ".txt"));
            TryRun(Path.Combine(dir, "insidecoop_cmd.txt")); // shared fallback
        }

        private static void TryRun(string file)
        {
            if (!File.Exists(file)) return;
            string[] lines;
            // Reading and then deleting makes each command run once. If the file is locked or
            // still being written, the IOException leaves it for the next poll, and no lines run.
            try { lines = File.ReadAllLines(file); File.Delete(file); }
            catch (IOException) { return; }
            foreach (string line in lines)
            {
                string l = line.Trim();
                // Blank lines and lines starting with # are ignored, so Execute never receives an
                // empty line from here.
                if (l.Length == 0 || l.StartsWith("#")) continue;
                Execute(l);
            }
        }

        public static void Execute(string line)
        {
            // Splits on spaces only and drops empty tokens; tabs and quotes are not treated as
            // separators, so an argument can never contain a space.
            string[] parts = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            Action<string[]> fn;
            if (!commands.TryGetValue(parts[0], out fn))
            {
                Plugin.Log.LogWarning("Unknown command: " + parts[0]);
                return;
            }
            // The line is echoed before it runs. Any exception, including a parse error or a
            // missing argument, is logged with the line, so one bad command does not stop the rest
            // of the file.
            try { Plugin.Log.LogInfo("> " + line); fn(parts); }
            catch (Exception e) { Plugin.Log.LogError("Command '" + line + "' failed: " + e); }
        }
    }
}
