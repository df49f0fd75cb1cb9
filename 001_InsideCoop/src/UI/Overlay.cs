/*
 * Builds and drives the co-op menu panel, a status line and a floating partner-name label, all on
 * the shared overlay canvas. Init creates the three text nodes once. It hooks Update into the
 * plugin's per-frame event and PlaceNameTag into the canvas pre-render callback, and nothing
 * appears until Splash.Done. Each frame while the panel is open, BuildRows rebuilds the row list
 * from the session state, HandleKeys moves the shared selected index and fires row actions, and
 * Render turns rows and session text into one rich-text string. A Harmony postfix blanks the local
 * boy's input while the panel is visible.
 */
using System;
using System.Collections.Generic;
using System.Text;
using HarmonyLib;
using InsideCoop.Coop;
using InsideCoop.Net;
using Steamworks;
using UnityEngine;
using UnityEngine.UI;

namespace InsideCoop.UI
{
    // The in-game menu. Native UI — Canvas, Text, no IMGUI. Plain rows with a
    // highlight; everything is sized relative to Ui.Scale.
    public static class Overlay
    {
        /// <summary>
        /// One menu entry; any of the three actions may be null, and HandleKeys invokes only the
        /// ones present. TextInput sends typed characters into the address field while the row is
        /// selected.
        /// </summary>
        private class Row
        {
            public string Label;
            public Action Enter, Left, Right;
            public bool TextInput;
        }

        /// <summary>
        /// Read by Splash for the credit line and by the input patch; only Toggle changes it.
        /// </summary>
        public static bool Visible { get; private set; }

        private static RectTransform panel;
        private static Text body, status, nameTag;
        /// <summary>
        /// Index into rows; rows are rebuilt every frame, so it is clamped again in HandleKeys and
        /// Render whenever the list gets shorter.
        /// </summary>
        private static int selected;

        // direct-connect state
        private static string address;
        /// <summary>
        /// Kept as text so it can be shown in the label and checked with TryParse before hosting.
        /// </summary>
        private static string hostPort;
        /// <summary>
        /// Set after a successful non-public Steam host; BuildRows opens the invite dialog once the
        /// lobby reports InLobby, then clears it.
        /// </summary>
        private static bool inviteWhenReady;
        /// <summary>
        /// One list reused for the whole session, cleared and refilled by BuildRows each frame.
        /// </summary>
        private static readonly List<Row> rows = new List<Row>();

        /// <summary>
        /// Must run after Ui.Init, since nodes with no parent go on Ui.Canvas. Status and nameTag
        /// sit directly on the canvas, so they stay visible while the panel is closed.
        /// </summary>
        public static void Init()
        {
            address = Plugin.CfgLastAddress.Value;
            hostPort = Plugin.CfgUdpPort.Value.ToString();

            panel = Ui.Node("Panel", null);
            Ui.Fill(Ui.Image("bg", panel, Texture2D.whiteTexture,
                new Color(0.04f, 0.04f, 0.06f, 0.88f)).rectTransform);
            body = Ui.Text("body", panel, 20, new Color(0.9f, 0.9f, 0.88f), TextAnchor.UpperLeft);
            // Body text is inset 22 px left and right and 16 px top and bottom inside the dark
            // background.
            Ui.Fill(body.rectTransform, 22, 16, 22, 16);
            panel.gameObject.SetActive(false);

            status = Ui.Text("Status", null, 18, new Color(1f, 0.9f, 0.6f, 0.9f), TextAnchor.UpperLeft);
            Ui.Fill(status.rectTransform, 12, 8, 12, 8);
            nameTag = Ui.Text("NameTag", null, 18, new Color(0.55f, 0.8f, 1f, 0.9f),
                TextAnchor.LowerCenter);

            Plugin.OnUpdate += Update;
            // The tag is placed in the pre-render callback instead of Update, so it is positioned
            // just before the canvases are drawn.
            Canvas.willRenderCanvases += PlaceNameTag;
        }

        /// <summary>
        /// Opening always resets the highlight to the first row; once closed, Update stops
        /// rebuilding rows.
        /// </summary>
        public static void Toggle()
        {
            Visible = !Visible;
            panel.gameObject.SetActive(Visible);
            if (Visible) selected = 0;
        }

        private static void Update()
        {
            // Everything waits for the title animation. No status/name tag either,
            // so nothing hangs over the splash.
            if (!Splash.Done)
            {
                status.enabled = nameTag.enabled = false;
                return;
            }

            // The toggle key is read whether or not the panel is open.
            if (Input.GetKeyDown(Plugin.CfgOverlayKey.Value)) Toggle();

            float sc = Ui.Scale;
            // The status line is updated before the visibility check because it only shows while
            // the panel is closed.
            UpdateStatus(sc);
            if (!Visible) return;

            // Rows are built before keys are handled so the selection and the actions match this
            // frame's session state.
            BuildRows();
            HandleKeys();

            float w = 760f * sc;
            body.fontSize = Mathf.RoundToInt(20f * sc);
            body.text = Render();
            // Height follows the text: preferredHeight is read after the new font size and text
            // are set, then 36 scaled pixels of padding are added.
            float content = body.preferredHeight + 36f * sc;
            // At scale 1 on a 1080 px screen, content of 900 px fits as is; content of 1200 px is
            // cut to 1040 px.
            float h = Mathf.Min(Screen.height - 40f, content);  // never off screen
            Ui.Place(panel, 20f * sc, 20f * sc, w, h);
        }

        // --- rows ---

        private static void BuildRows()
        {
            rows.Clear();
            // Three layouts: with no session, the hosting and joining rows; with a session not yet
            // linked, only invite and cancel; once connected, regroup and stop. The name-tag
            // toggle and Close follow in every case.
            if (Session.Current == Session.Mode.Off)
            {
                var type = ParseLobbyType(Plugin.CfgLobbyType.Value);

                // Enter parses the lobby type from config again instead of using the captured one,
                // since ←/→ run earlier in the same HandleKeys call. Public lobbies skip the
                // invite; other types arm inviteWhenReady when HostSteam returns true.
                rows.Add(new Row
                {
                    // ↑/↓ picks the row, ←/→ changes the lobby type.
                    Label = "Host a game on Steam    <color=#9cf>< " + SteamLobby.TypeName(type) + " ></color>",
                    Enter = () => { var t = ParseLobbyType(Plugin.CfgLobbyType.Value); if (Session.HostSteam(t) && t != ELobbyType.k_ELobbyTypePublic) inviteWhenReady = true; },
                    Left = () => CycleLobbyType(-1),
                    Right = () => CycleLobbyType(+1),
                });
                // The overlay call sits in an empty catch so a failure there leaves the menu
                // running.
                rows.Add(new Row
                {
                    Label = "Join a friend (Steam friends list)",
                    Enter = () => { try { SteamFriends.ActivateGameOverlay("friends"); } catch { } },
                });
                rows.Add(new Row
                {
                    Label = LobbyBrowser.Searching ? "Games: searching..." : "Games: refresh the list",
                    Enter = LobbyBrowser.Refresh,
                });
                // One indented row per lobby from the last search result.
                foreach (var entry in LobbyBrowser.Results)
                {
                    // Incompatible lobbies show their version in red; "full" is shown only for
                    // compatible ones. Enter does nothing unless CanJoin is true.
                    rows.Add(new Row
                    {
                        Label = "    " + (entry.Friend ? "[friend] " : "")
                              + entry.Name + "   " + entry.Players + "/" + entry.Max + "   " + entry.State
                              + (entry.Compatible ? "" : "   <color=#f88>v" + entry.Version + "</color>")
                              + (entry.Full && entry.Compatible ? "   full" : ""),
                        Enter = () => { if (entry.CanJoin) Session.JoinSteam(entry.Id); }
                    });
                }
                // The port must parse and lie in 1..65535; it is written to config before hosting.
                rows.Add(new Row
                {
                    Label = "Host directly (UDP port " + hostPort + ")",
                    Enter = () => { if (int.TryParse(hostPort, out var p) && p > 0 && p < 65536) { Plugin.CfgUdpPort.Value = p; Session.HostUdp(p); } },
                });
                // The underscore cursor blinks on the real-time clock, half a second on and half
                // off, since the label is rebuilt every frame.
                rows.Add(new Row
                {
                    Label = "Join address:  <color=#fff>" + address + "</color>"
                          + (Time.realtimeSinceStartup % 1f < 0.5f ? "_" : " ")
                          + "   <color=#888>(type IP[:port], Enter)</color>",
                    TextInput = true,
                    Enter = JoinTyped,
                });
            }
            else if (!Session.Connected)
            {
                // The invite row appears only for a host whose Steam lobby exists and reports
                // InLobby.
                if (Session.IsHost && Session.Lobby != null && Session.Lobby.InLobby)
                    rows.Add(new Row { Label = "Invite friends (Steam overlay)", Enter = () => Session.Lobby.Invite() });
                rows.Add(new Row { Label = Session.IsHost ? "Stop hosting" : "Cancel",
                    Enter = () => Session.Stop("user") });
            }
            else
            {
                // Closing the menu after regrouping gives the boy his input back.
                rows.Add(new Row { Label = "Go to my partner (if you are stuck)",
                    Enter = () => { Regroup.GoToPartner(); Toggle(); } });
                rows.Add(new Row { Label = Session.IsHost ? "End the session" : "Leave",
                    Enter = () => Session.Stop("user") });
            }

            // bare text, no dots: the value reads in color on its own
            rows.Add(new Row { Label = "Partner's name over their boy:  <color=#9cf>"
                                       + (Plugin.CfgNameTags.Value ? "on" : "off") + "</color>",
                               Enter = () => Plugin.CfgNameTags.Value = !Plugin.CfgNameTags.Value,
                               Left = () => Plugin.CfgNameTags.Value = !Plugin.CfgNameTags.Value,
                               Right = () => Plugin.CfgNameTags.Value = !Plugin.CfgNameTags.Value });
            rows.Add(new Row { Label = "Close", Enter = Toggle });

            // The deferred invite opens on the first rebuild where the lobby reports InLobby;
            // clearing the flag makes it fire once.
            if (inviteWhenReady && Session.Lobby != null && Session.Lobby.InLobby)
            { inviteWhenReady = false; Session.Lobby.Invite(); }

            // Starts a search by itself while Generation is still 0 and none is running, so the
            // list is not left empty the first time the menu opens with Steam ready.
            if (Session.Current == Session.Mode.Off && LobbyBrowser.Generation == 0
                && !LobbyBrowser.Searching && SteamLobby.SteamReady)
                LobbyBrowser.Refresh();
        }

        /// <summary>
        /// Layout order: a header with the toggle key, a session-dependent intro, the rows with the
        /// selected one highlighted, then status and error lines and a key hint.
        /// </summary>
        private static string Render()
        {
            var sb = new StringBuilder();
            // The title size follows Ui.Scale, like the body font.
            sb.Append("<size=" + Mathf.RoundToInt(28f * Ui.Scale) + "><b>INSIDE Coop</b></size>  <color=#888>" + Plugin.Version + "   "
                      + Plugin.CfgOverlayKey.Value + " - close</color>\n");

            if (Session.Current == Session.Mode.Off)
            {
                sb.Append("<color=#aaa>Two boys, one world. The host's game decides where you are; when one of you dies, both go back to the checkpoint. Your partner's boy wears blue. Your own save is not touched while you play in someone else's game.</color>\n\n");
            }
            else if (Session.Connected)
            {
                // Rtt is multiplied by 1000 for the ms figure, so 0.043 shows as 43 ms.
                sb.Append("<b>" + (Session.IsHost ? "Hosting, playing with " : "Playing with ") + Session.PartnerName
                          + "</b>   ping " + Mathf.RoundToInt(Session.Rtt * 1000) + " ms"
                          + (Session.Transport != null ? "   via " + Session.Transport.Name : "")
                          + "\n<color=#aaa>" + (Session.IsHost
                              ? "You lead: your checkpoints count and your game decides where both of you are."
                              : "The host leads: you load where they are. Your own save stays as it was.")
                          + "</color>\n\n");
            }
            else
            {
                sb.Append("<b>" + (Session.IsHost ? "Waiting for a player..." : "Connecting...") + "</b>\n\n");
            }

            // Clamped again because the row count can change between frames.
            selected = Mathf.Clamp(selected, 0, rows.Count - 1);
            for (int i = 0; i < rows.Count; i++)
                sb.Append(i == selected ? "<color=#ffd24a>›  " + rows[i].Label + "</color>\n"
                                        : "   " + rows[i].Label + "\n");

            if (!string.IsNullOrEmpty(Session.Status)) sb.Append("\n<color=#bbb>" + Session.Status + "</color>");
            if (!string.IsNullOrEmpty(Session.LastError)) sb.Append("\n<color=#f77>" + Session.LastError + "</color>");
            // Browser errors matter only on the host/join screen, so they are hidden once a
            // session exists.
            if (!string.IsNullOrEmpty(LobbyBrowser.Error) && Session.Current == Session.Mode.Off)
                sb.Append("\n<color=#f77>" + LobbyBrowser.Error + "</color>");

            sb.Append("\n\n<color=#777>↑↓ choose   Enter do   ←→ change</color>");
            return sb.ToString();
        }

        // --- input ---

        // A key (and typed text) fed in from outside; consumed by the next HandleKeys.
        public static void DevKey(string key, string text) { devKey = key.ToLowerInvariant(); devText = text; }
        /// <summary>
        /// Key names are lower-cased on entry; the "type" key appends devText to the address row,
        /// and HandleKeys clears devKey at the end of each call.
        /// </summary>
        private static string devKey, devText;

        /// <summary>
        /// True on a real key press this frame or when the injected key name matches.
        /// </summary>
        private static bool Key(KeyCode k, string dev) => Input.GetKeyDown(k) || devKey == dev;

        private static void HandleKeys()
        {
            // With no rows the injected key is dropped so it cannot fire on a later frame.
            if (rows.Count == 0) { devKey = null; return; }
            // Up wraps: adding Count - 1 before the modulo avoids a negative index, so with 6
            // rows, up from row 0 goes to row 5.
            if (Key(KeyCode.UpArrow, "up")) selected = (selected + rows.Count - 1) % rows.Count;
            if (Key(KeyCode.DownArrow, "down")) selected = (selected + 1) % rows.Count;
            selected = Mathf.Clamp(selected, 0, rows.Count - 1);

            var row = rows[selected];
            if (row.TextInput)
            {
                // Typed characters come from Unity's inputString plus any injected text. Backspace
                // removes the last character, and newline characters are skipped because the
                // Return key already fires the row action below.
                string probe = Input.inputString + (devKey == "type" ? devText : "");
                for (int i = 0; i < probe.Length; i++)
                {
                    char c = probe[i];
                    if (c == '\b') { if (address.Length > 0) address = address.Substring(0, address.Length - 1); continue; }
                    if (c == '\n' || c == '\r') continue;
                    // Only letters, digits, '.', ':' and '-' are kept, and the address never grows
                    // past 64 characters.
                    if (address.Length < 64 && (char.IsLetterOrDigit(c) || c == '.' || c == ':' || c == '-'))
                        address += c;
                }
            }
            // Left and right run before Enter, so a change and a confirm in the same frame both
            // take effect.
            if (Key(KeyCode.LeftArrow, "left")) row.Left?.Invoke();
            if (Key(KeyCode.RightArrow, "right")) row.Right?.Invoke();
            if (Key(KeyCode.Return, "enter") || Input.GetKeyDown(KeyCode.KeypadEnter)) row.Enter?.Invoke();
            // Clearing the injected key makes it act exactly once.
            devKey = null;
        }

        // "host:port" or "host" (the configured UDP port).
        private static void JoinTyped()
        {
            string a = (address ?? "").Trim();
            // Empty or blank text does nothing.
            if (a.Length == 0) return;
            int port = Plugin.CfgUdpPort.Value;
            string host = a;
            int colon = a.LastIndexOf(':');
            if (colon > 0 && int.TryParse(a.Substring(colon + 1), out int p)) { port = p; host = a.Substring(0, colon); }
            // The typed text is saved so Init shows it again next time.
            Plugin.CfgLastAddress.Value = address.Trim();
            Session.JoinUdp(host, port);
        }

        // Friends only / Public / Invite only, cycled with ←/→ before hosting.
        private static void CycleLobbyType(int dir)
        {
            // Order the arrows step through; adding the length before the modulo wraps both ways,
            // so left from Friends only gives Invite only.
            var order = new[] { ELobbyType.k_ELobbyTypeFriendsOnly, ELobbyType.k_ELobbyTypePublic, ELobbyType.k_ELobbyTypePrivate };
            // ParseLobbyType always returns one of these three, so the index is never -1.
            int i = Array.IndexOf(order, ParseLobbyType(Plugin.CfgLobbyType.Value));
            Plugin.CfgLobbyType.Value = LobbyTypeKey(order[(i + dir + order.Length) % order.Length]);
        }
        /// <summary>
        /// Null or unknown text falls back to Public.
        /// </summary>
        public static ELobbyType ParseLobbyType(string s)
        {
            switch ((s ?? "").ToLowerInvariant())
            {
                case "friends": return ELobbyType.k_ELobbyTypeFriendsOnly;
                case "invite":  return ELobbyType.k_ELobbyTypePrivate;
                default:        return ELobbyType.k_ELobbyTypePublic;
            }
        }
        /// <summary>
        /// Inverse of ParseLobbyType for the three types cycled here; any other type is written as
        /// "public".
        /// </summary>
        public static string LobbyTypeKey(ELobbyType t) =>
            t == ELobbyType.k_ELobbyTypeFriendsOnly ? "friends"
            : t == ELobbyType.k_ELobbyTypePrivate ? "invite" : "public";

        // --- a status line and the partner's name ---

        private static void UpdateStatus(float sc)
        {
            // Shown only during a session, with the panel closed and the option on.
            bool show = Plugin.CfgShowStatus.Value && Session.Current != Session.Mode.Off && !Visible;
            status.enabled = show;
            if (!show) return;
            status.fontSize = Mathf.RoundToInt(18f * sc);
            string key = Plugin.CfgOverlayKey.Value.ToString();
            // Russian uses its own fixed strings. Other languages get English, showing
            // Session.Status while not linked.
            if (Localization.Current == Localization.Languages.Russian)
            {
                status.text = !Session.Connected
                    ? (Session.IsHost ? "КООП: ожидание второго игрока" : "КООП: подключение...") + "  |  " + key + " - меню"
                    : (Session.IsHost ? "КООП (хост)" : "КООП") + "  |  с " + Session.PartnerName
                      + "  |  " + Mathf.RoundToInt(Session.Rtt * 1000) + " мс  |  " + key + " - меню";
                return;
            }
            status.text = !Session.Connected
                ? Session.Status + "  |  " + key + " - menu"
                : (Session.IsHost ? "HOSTING" : "ONLINE") + "  |  with " + Session.PartnerName
                  + "  |  " + Mathf.RoundToInt(Session.Rtt * 1000) + " ms  |  " + key + " - menu";
        }

        // Placed from the camera projection just before the canvases render.
        private static bool tagError;
        /// <summary>
        /// Renderer cached for tagBoy; looked up again only when the partner's Boy instance
        /// changes.
        /// </summary>
        private static SkinnedMeshRenderer tagSkin;
        private static Boy tagBoy;

        private static void PlaceNameTag()
        {
            // Nothing is drawn until the splash has finished.
            if (!Splash.Done || nameTag == null) return;   // never paint over the menu
            // Any exception hides the tag; only the first is logged, so a failure that repeats
            // every frame does not flood the log.
            try { UpdateNameTag(Ui.Scale); }
            catch (Exception e)
            {
                nameTag.enabled = false;
                if (!tagError) { tagError = true; Plugin.Log.LogError("name tag: " + e); }
            }
        }

        // The tag floats over the head: above the visible mesh's root bone when there
        // is one, otherwise above the character's position.
        private static Vector3 TagPoint(Boy b)
        {
            // The GetComponentInChildren search runs only when the Boy changes.
            if (tagBoy != b)
            {
                tagBoy = b;
                tagSkin = b.visualBoy ? b.visualBoy.GetComponentInChildren<SkinnedMeshRenderer>() : null;
            }
            // Above the root bone the offset is 0.55 of the character height plus 0.3, so a height
            // of 1.6 gives 1.18 units. Without a skin it is the full height plus 0.3, 1.9 units
            // above pos3.
            if (tagSkin && tagSkin.rootBone)
                return tagSkin.rootBone.position + Vector3.up * (b.properties.height * 0.55f + 0.3f);
            return b.pos3 + Vector3.up * (b.properties.height + 0.3f);
        }

        private static void UpdateNameTag(float sc)
        {
            var boy = SecondBoy.Boy;
            var cam = Camera.main;
            // Hidden while the panel is open, the game is paused or loading, or the partner's boy
            // is missing or inactive.
            bool show = Session.Connected && Plugin.CfgNameTags.Value && !Visible && boy &&
                        boy.isCharacterActive && cam && !GameManager.IsPaused && !GameManager.IsLoading();

            Vector3 sp = Vector3.zero;
            if (show)
            {
                sp = cam.WorldToScreenPoint(TagPoint(boy));
                show = sp.z > 0f;                  // behind the camera -> hide
            }
            nameTag.enabled = show;
            if (!show) return;

            nameTag.fontSize = Mathf.RoundToInt(18f * sc);
            nameTag.text = Session.PartnerName;
            const float dw = 400f;                 // wide enough for a name
            // Screen points count y from the bottom and Place counts from the top, so y is
            // flipped. The 400 px box is centred on the point with its bottom edge on it, and
            // lower-centre alignment puts the text just above the head.
            Ui.Place(nameTag.rectTransform, sp.x - dw * 0.5f, Screen.height - sp.y - 30f * sc, dw, 30f * sc);
        }

        // --- the panel must not steer the boy ---

        // With the menu open, the local boy gets no stick, jump or action input;
        // the second boy's input core is left alone.
        [HarmonyPatch(typeof(GameInput.Core), "UpdateCommand")]
        private static class NoBoyInputInPanel
        {
            /// <summary>
            /// Last priority makes this postfix run after other postfixes on UpdateCommand, so its
            /// zeroing is what the game keeps.
            /// </summary>
            [HarmonyPriority(Priority.Last)]
            static void Postfix(GameInput.Core __instance, GameInput.Cmd cmd)
            {
                // The second boy's core is skipped so the partner's boy keeps moving while the
                // local menu is open.
                if (!Visible || SecondBoy.IsCore(__instance)) return;
                // The command is cleared after the game has filled it, so the boy stands still
                // while the arrows and Enter drive the menu.
                cmd.mStick = vector2f.zero;
                cmd.mRawJump = cmd.mRawAction = false;
            }
        }
    }
}
