/*
 * Grafts a co-op page onto whatever MenuManager is current, driven once per frame by Update as a
 * small state machine. Prepare clones the game's objects and empties the page. Build, on the next
 * frame, fills the page with a fixed pool of rows and re-registers everything with the menu. From
 * then on, Refresh rebuilds a list of Specs from the Session state and copies each one onto a
 * pooled CoopRow, and it redoes the navigation only when the set of visible rows changes. All
 * state is static and is reset when a different MenuManager instance appears.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Steamworks;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using InsideCoop.Net;
using InsideCoop.Coop;

namespace InsideCoop.UI
{
    // A co-op page grafted into the game's own menu:
    //
    //   Main Menu Group ── Co-op (WelteRen), a copy of "Setings (PC only)" placed after "Resume"
    //   Co-op Menu Group (WelteRen), an emptied copy of "Settings Menu Group"
    //
    // The rows on the page are copies of the settings page's "Keyboard (PC only)" toggle with
    // the game's own logic removed; each CoopRow carries our own actions instead.
    internal static class CoopMenu
    {
        /// <summary>
        /// The largest page has at most 12 specs (host, join a friend, six games, refresh, host by
        /// IP, join by IP, back), so it fits; specs past the pool size would simply get no row.
        /// </summary>
        const int PoolSize = 16;            // rows on a page
        const int MaxListed = 6;            // games shown in the browser page

        /// <summary>
        /// Describes one row for the current frame. A null Submit means the row acts as BACK, and
        /// Left and Right are only used when set.
        /// </summary>
        class Spec
        {
            public string Label;
            public Action Submit;
            public Action Left;
            public Action Right;
            public bool TextInput;
        }

        /// <summary>
        /// Filled once per menu in Build and cleared when the menu instance changes; Refresh relies
        /// on index i of the pool matching index i of the specs.
        /// </summary>
        static readonly List<CoopRow> pool = new List<CoopRow>();
        static MenuManager injected; // menu that was given the page
        /// <summary>
        /// Phase 3 is only left when a different MenuManager instance appears, since Update resets
        /// the phase to 0 only then.
        /// </summary>
        static int phase;            // 0 unprepared, 1 prepared, 2 built, 3 given up
        static GameObject entry;
        static Text entryText;
        static MenuGroup page;
        static GameObject rowTemplate;
        static GameObject statusTemplate;
        static Text status;
        /// <summary>
        /// The text typed into the join-by-IP row; it is seeded from config in Init and saved back
        /// only when a join is attempted.
        /// </summary>
        static string address = "";
        /// <summary>
        /// One '1' or '0' per pool row. An empty string means the page has never been laid out,
        /// which also forces the first Refresh to run while the page is hidden.
        /// </summary>
        static string lastLayout = "";
        static readonly List<Spec> specs = new List<Spec>();
        /// <summary>
        /// Set when a Steam host picks a non-public lobby; Refresh consumes it once the lobby is
        /// entered.
        /// </summary>
        static bool inviteWhenReady;

        /// <summary>
        /// Seeds the address from config and hooks Update to the plugin's per-frame callback.
        /// </summary>
        public static void Init()
        {
            address = Plugin.CfgLastAddress.Value ?? "";
            Plugin.OnUpdate += Update;
        }

        static bool Ru { get { return Localization.Current == Localization.Languages.Russian; } }
        /// <summary>
        /// Chooses the text on every call, so labels follow a language change on the next refresh.
        /// </summary>
        static string L(string ru, string en) { return Ru ? ru : en; }

        static void Update()
        {
            MenuManager mm = MenuManager.instance;
            if (mm == null) return;
            if (injected != mm)
            {
                // A new menu: the page and its rows belonged to the old one's hierarchy.
                injected = mm;
                phase = 0;
                pool.Clear();
                lastLayout = "";
            }
            // Any exception in any phase ends all work for this menu instance until it is
            // replaced.
            if (phase == 3) return;
            try
            {
                if (phase == 0) Prepare(mm);
                else if (phase == 1) Build(mm);
                else Refresh();
            }
            catch (Exception e) { Plugin.Log.LogError("[CoopMenu] " + e); phase = 3; }
        }

        /// <summary>
        /// Looks the game's objects up by their exact names. Finding rowSource implies that
        /// menuGroup and settingsGroup were found too, so settingsGroup needs no separate check.
        /// </summary>
        static void Prepare(MenuManager mm)
        {
            Transform menuGroup = mm.transform.Find("Menu Group");
            Transform mainGroup = menuGroup != null ? menuGroup.Find("Main Menu Group") : null;
            Transform entrySource = mainGroup != null ? mainGroup.Find("Setings (PC only)") : null;
            Transform entryAnchor = mainGroup != null ? mainGroup.Find("Resume") : null;
            Transform settingsGroup = menuGroup != null ? menuGroup.Find("Settings Menu Group") : null;
            Transform rowSource = settingsGroup != null ? settingsGroup.Find("Keyboard (PC only)") : null;
            if (!entrySource || !entryAnchor || !rowSource) {
                Plugin.Log.LogWarning("[CoopMenu] the game's menu is not as expected; no co-op entry");
                phase = 3;
                return;
            }

            // The page is a copy of the game's own settings page, emptied below.
            GameObject pageObject = UnityEngine.Object.Instantiate(settingsGroup.gameObject);
            pageObject.name = "Co-op Menu Group (WelteRen)";
            pageObject.transform.SetParent(menuGroup, false);
            pageObject.transform.SetSiblingIndex(settingsGroup.GetSiblingIndex() + 1);
            page = pageObject.GetComponent<MenuGroup>();

            entry = UnityEngine.Object.Instantiate(entrySource.gameObject);
            entry.name = "Co-op (WelteRen)";
            entry.transform.SetParent(mainGroup, false);
            entry.transform.SetSiblingIndex(entryAnchor.GetSiblingIndex() + 1);
            // Pointing the copied entry's nextMenu at the new page is what makes choosing it open
            // the co-op page.
            entry.GetComponent<SelectMenuItem>().nextMenu = pageObject;
            entryText = entry.transform.Find("Text").GetComponent<Text>();

            // The templates made for an earlier menu are not needed any more.
            if (rowTemplate) UnityEngine.Object.Destroy(rowTemplate);
            if (statusTemplate) UnityEngine.Object.Destroy(statusTemplate);
            // The copied rows are the game's own toggles with their own logic and content cut away.
            rowTemplate = UnityEngine.Object.Instantiate(rowSource.gameObject);
            // Clones made from an inactive template start inactive, so Refresh decides which rows
            // show.
            rowTemplate.SetActive(false);
            rowTemplate.name = "Co-op Row Template";
            // Detached and kept across scene loads, the templates sit outside the menu, so the
            // menu's child lookups in Build never pick them up.
            rowTemplate.transform.SetParent(null, false);
            UnityEngine.Object.DontDestroyOnLoad(rowTemplate);
            // Unity's Destroy takes effect at the end of the frame, which is another reason the
            // rows are only cloned from this template in Build, a frame later.
            UnityEngine.Object.Destroy(rowTemplate.GetComponent<SelectMenuItem>());
            UnityEngine.Object.Destroy(rowTemplate.GetComponent<UIMenuToggle>());
            Transform pivot = rowTemplate.transform.Find("Pivot");
            if (pivot != null) UnityEngine.Object.Destroy(pivot.gameObject);

            statusTemplate = UnityEngine.Object.Instantiate(rowTemplate.transform.Find("Text").gameObject);
            statusTemplate.name = "Co-op Status";
            statusTemplate.transform.SetParent(null, false);
            UnityEngine.Object.DontDestroyOnLoad(statusTemplate);
            // Only MonoBehaviours are removed, so the Text and the RectTransform survive.
            foreach (MonoBehaviour mb in statusTemplate.GetComponents<MonoBehaviour>())
                if (!(mb is Text)) UnityEngine.Object.Destroy(mb);

            // Destroy is deferred, so each child is also switched off at once to keep it from
            // showing or being navigated this frame.
            foreach (Transform child in pageObject.transform)
            {
                child.gameObject.SetActive(false);
                UnityEngine.Object.Destroy(child.gameObject);
            }
            Relink(pageObject);
            Relink(entry);
            phase = 1; // rows are built on the next frame, once the emptied page's children are gone
        }

        // Copied selectables still point at the original's parents and menu groups.
        static void Relink(GameObject go)
        {
            FieldInfo parentField = AccessTools.Field(typeof(PDSelectable), "parent");
            MethodInfo setMenuGroup = AccessTools.Property(typeof(UIMenuItem), "menuGroup").GetSetMethod(true);
            foreach (PDSelectable s in go.GetComponentsInChildren<PDSelectable>(true))
            {
                Transform up = s.transform.parent;
                // The search starts at the object's parent, so a selectable never becomes its own
                // parent.
                parentField.SetValue(s, up != null ? up.GetComponentInParent<PDSelectable>() : null);
                UIMenuItem item = s as UIMenuItem;
                if (item != null) setMenuGroup.Invoke(item, new object[] { s.GetComponentInParent<MenuGroup>() });
            }
        }

        /// <summary>
        /// Clones the row template PoolSize times and adds the status text, then replaces the
        /// menu's cached group and selectable arrays with fresh ones, including inactive objects,
        /// so the new page and rows take part in navigation.
        /// </summary>
        static void Build(MenuManager mm)
        {
            for (int i = 0; i < PoolSize; i++)
            {
                GameObject go = UnityEngine.Object.Instantiate(rowTemplate);
                go.name = "Co-op Row " + i;
                go.transform.SetParent(page.transform, false);
                CoopRow row = go.AddComponent<CoopRow>();
                // Cancelling from any row returns to the Co-op entry; the BACK row reaches the
                // same place through CoopRow.Activate.
                row.navigation.cancelMenu = entry.GetComponent<UIMenuItem>();
                row.label = go.transform.Find("Text").GetComponent<Text>();
                pool.Add(row);
            }

            GameObject statusObject = UnityEngine.Object.Instantiate(statusTemplate);
            statusObject.name = "Co-op Status";
            statusObject.transform.SetParent(page.transform, false);
            statusObject.SetActive(true);
            status = statusObject.GetComponent<Text>();
            status.horizontalOverflow = HorizontalWrapMode.Overflow;
            status.verticalOverflow = VerticalWrapMode.Overflow;
            status.alignment = TextAnchor.UpperLeft;
            // Shrinks the copied font to 62% with a floor of 12: size 40 becomes 25 and size 16
            // becomes 12.
            status.fontSize = Mathf.Max(12, Mathf.RoundToInt(status.fontSize * 0.62f));
            status.color = new Color(0.72f, 0.72f, 0.72f, 1f);

            // The menu collected its groups and selectables before the page existed.
            AccessTools.Field(typeof(MenuManager), "subGroups").SetValue(mm, mm.GetComponentsInChildren<MenuGroup>(true));
            AccessTools.Field(typeof(MenuManager), "selectables").SetValue(mm, mm.GetComponentsInChildren<PDSelectable>(true));
            // The page stays hidden until the Co-op entry opens it.
            page.Hide();
            phase = 2;
            Plugin.Log.LogInfo("[CoopMenu] co-op entry added to the game's menu");
        }

        /// <summary>
        /// Runs every frame once built: it keeps the entry label and a pending invite up to date,
        /// then fills the rows and status text, but does the filling only while the page shows or
        /// before the first layout.
        /// </summary>
        static void Refresh()
        {
            if (page == null) { phase = 0; injected = null; return; } // menu rebuilt around us: redo it
            if (entryText != null) entryText.text = L("КООПЕРАТИВ", "CO-OP");
            // a just-opened host's invitation waits out CreateLobby's round-trip
            if (inviteWhenReady && Session.Lobby != null && Session.Lobby.InLobby)
            {
                // The flag is cleared before the call so the invite is sent only once.
                inviteWhenReady = false;
                Session.Lobby.Invite();
            }
            // Once laid out, the rows are only kept up to date while the page is showing.
            if (!(page.isVisible || !page.IsHidden()) && lastLayout.Length > 0) return;

            BuildSpecs();

            // The pool is larger than any page; extra rows are switched off, not destroyed.
            System.Text.StringBuilder shape = new System.Text.StringBuilder();
            for (int i = 0; i < pool.Count; i++)
            {
                CoopRow row = pool[i];
                bool used = i < specs.Count;
                if (row.gameObject.activeSelf != used) row.gameObject.SetActive(used);
                // For example, five specs on the 16-row pool give the shape "1111100000000000".
                shape.Append(used ? '1' : '0');
                if (used)
                {
                    Spec s = specs[i];
                    row.Submit = s.Submit;
                    row.Left = s.Left;
                    row.Right = s.Right;
                    row.TextInput = s.TextInput;
                    if (row.label != null) row.label.text = s.Label;
                }
            }
            // Keeps the status text as the page's last child, after every row.
            status.transform.SetAsLastSibling();
            status.text = StatusText();

            // Navigation is only rebuilt when the set of rows changes.
            if (shape.ToString() != lastLayout)
            {
                lastLayout = shape.ToString();
                // MenuGroup's private methods are invoked by reflection so that navigation links
                // are recomputed among only the active rows.
                AccessTools.Method(typeof(MenuGroup), "UpdateNavigation").Invoke(page, null);
                AccessTools.Method(typeof(MenuGroup), "UpdateMenuItems").Invoke(page, null);
                // Rebuilding may switch off the selected row — leave the cursor on the page instead of on nothing.
                EventSystem es = EventSystem.current;
                GameObject sel = es != null ? es.currentSelectedGameObject : null;
                // BuildSpecs always ends with BACK, so specs.Count is at least 1 and pool[0] is
                // active here.
                if (sel != null && sel.transform.parent == page.transform && !sel.activeInHierarchy && specs.Count > 0)
                {
                    sel = pool[0].gameObject;
                    es.SetSelectedGameObject(sel);
                }
                // Each active row's transitions are told whether it is the selected one.
                foreach (CoopRow r in pool)
                    if (r.gameObject.activeSelf && r.transitions != null)
                    {
                        UIMenuItem.TransitionState st = sel == r.gameObject
                            ? UIMenuItem.TransitionState.Highlighted
                            : UIMenuItem.TransitionState.Normal;
                        foreach (MenuTransition tr in r.transitions)
                            if (tr != null) tr.DoTransition(st, true);
                    }
            }
        }

        /// <summary>
        /// Picks rows for one of three states: no session (host and join options), a session that
        /// is not yet connected (invite and cancel), or a connected session (regroup and leave).
        /// BACK is always added last.
        /// </summary>
        static void BuildSpecs()
        {
            specs.Clear();
            if (Session.Current == Session.Mode.Off)
            {
                ELobbyType t = Overlay.ParseLobbyType(Plugin.CfgLobbyType.Value);
                bool steam = SteamLobby.SteamReady;
                specs.Add(new Spec {
                    Label = steam ? L("СОЗДАТЬ ИГРУ", "HOST A GAME") + "   ‹ " + LobbyTypeName(t) + " ›"
                                  : L("СОЗДАТЬ ИГРУ", "HOST A GAME"),
                    Submit = () => { if (!SteamLobby.SteamReady) Session.HostUdp(Plugin.CfgUdpPort.Value);
                                     else { ELobbyType now = Overlay.ParseLobbyType(Plugin.CfgLobbyType.Value);
                                            // The invite is deferred through inviteWhenReady, and
                                            // only when HostSteam reports success for a
                                            // friends-only or invite-only lobby.
                                            if (Session.HostSteam(now) && now != ELobbyType.k_ELobbyTypePublic) inviteWhenReady = true; } },
                    Left = () => CycleLobbyType(-1), Right = () => CycleLobbyType(1) });
                if (steam)
                {
                    // Steam's own friends window — accepting its invite card is what joins.
                    specs.Add(new Spec {
                        Label = L("ПРИСОЕДИНИТЬСЯ К ДРУГУ", "JOIN A FRIEND"),
                        Submit = () => { try { SteamFriends.ActivateGameOverlay("friends"); } catch { } } });
                    int shown = 0;
                    foreach (LobbyEntry e in LobbyBrowser.Results)
                    {
                        // The count is tested before it is incremented, so with eight results the
                        // seventh pass sees 6 and stops, leaving six games listed.
                        if (shown++ >= MaxListed) break;
                        // For a compatible game this reads as "1/2", with "  FULL" added when
                        // full; for an incompatible game the version is shown instead, as in "1/2
                        // v" plus its version.
                        string line = e.Players + "/" + e.Max + (e.Compatible
                            ? (e.Full ? L("  ЗАНЯТО", "  FULL") : "") : "  v" + e.Version);
                        specs.Add(new Spec {
                            // Indented so the games stand apart from the buttons above.
                            Label = "   " + (e.Friend ? "★ " : "") + e.Name.ToUpperInvariant() + "   " + line,
                            Submit = () => { if (e.CanJoin) Session.JoinSteam(e.Id); } });
                    }
                    // Only a fully idle search is worth starting again.
                    specs.Add(new Spec {
                        Label = LobbyBrowser.Searching ? L("ПОИСК ИГР...", "SEARCHING...")
                                                       : L("ОБНОВИТЬ СПИСОК ИГР", "REFRESH GAMES"),
                        Submit = LobbyBrowser.Refresh });
                    // While Generation is still 0 and no search is running, one search starts
                    // automatically; from this page, only the REFRESH row starts later ones.
                    if (LobbyBrowser.Generation == 0 && !LobbyBrowser.Searching) LobbyBrowser.Refresh();
                }
                specs.Add(new Spec {
                    Label = L("СОЗДАТЬ ПО IP (ПОРТ ", "HOST BY IP (PORT ") + Plugin.CfgUdpPort.Value.ToString() + ")",
                    Submit = () => Session.HostUdp(Plugin.CfgUdpPort.Value) });
                specs.Add(new Spec {
                    Label = L("ПОДКЛЮЧИТЬСЯ ПО IP:  ", "JOIN BY IP:  ") + address + (Time.realtimeSinceStartup % 1f < 0.5f ? "_" : " "),
                    TextInput = true, Submit = JoinTyped });
            }
            else if (!Session.Connected)
            {
                // Only a host that is already in a Steam lobby gets an invite row.
                if (Session.IsHost && Session.Lobby != null && Session.Lobby.InLobby)
                    specs.Add(new Spec { Label = L("ПРИГЛАСИТЬ ДРУГА", "INVITE A FRIEND"), Submit = () => Session.Lobby.Invite() });
                specs.Add(new Spec {
                    Label = Session.IsHost ? L("ОТМЕНИТЬ ИГРУ", "STOP HOSTING") : L("ОТМЕНИТЬ", "CANCEL"),
                    Submit = () => Session.Stop("user") });
            }
            else
            {
                specs.Add(new Spec { Label = L("К НАПАРНИКУ", "GO TO MY PARTNER"), Submit = Regroup.GoToPartner });
                specs.Add(new Spec { Label = Session.IsHost ? L("ЗАВЕРШИТЬ ИГРУ", "END THE SESSION") : L("ПОКИНУТЬ ИГРУ", "LEAVE"),
                                     Submit = () => Session.Stop("user") });
            }
            // The null Submit makes CoopRow.Activate select the cancel menu, which is the Co-op
            // entry.
            specs.Add(new Spec { Label = L("НАЗАД", "BACK"), Submit = null });
        }

        /// <summary>
        /// Builds the status block: a line chosen by session state, any session or browser error in
        /// red rich text, and a grey hint naming the overlay key.
        /// </summary>
        static string StatusText()
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            if (Session.Current == Session.Mode.Off)
            {
                sb.Append(L("Два мальчика, один мир. Игра хоста решает, где вы; если один погибает, оба возвращаются к контрольной точке.\nВаше сохранение не меняется, пока вы в чужой игре.",
                            "Two boys, one world. The host's game decides where you are; when one of you dies, both go back to the checkpoint.\nYour own save is not touched while you play in someone else's game."));
            }
            else if (Session.Connected)
            {
                // Rtt is multiplied by 1000 for milliseconds, so 0.0834 shows as 83 ms.
                sb.Append(L("Играете с ", "Playing with ") + Session.PartnerName + "   " +
                          Mathf.RoundToInt(Session.Rtt * 1000f) + L(" мс", " ms") +
                          (Session.IsHost
                              ? L("\nВы ведёте: ваша игра решает, где вы оба. Нажмите «Назад» и продолжайте игру.", "\nYou lead: your game decides where both of you are. Go back and continue.")
                              : L("\nВедёт хост: вы загружаетесь там, где он.", "\nThe host leads: you load where they are.")));
            }
            else if (Session.IsHost)
                sb.Append(L("Ожидание второго игрока...", "Waiting for a player...") + (Session.Transport is UdpTransport
                    ? L("  UDP-порт ", "  UDP port ") + Plugin.CfgUdpPort.Value
                    : L("  Друзья могут зайти через Steam.", "  Friends can join through Steam.")));
            else
                sb.Append(L("Подключение...", "Connecting..."));
            if (!string.IsNullOrEmpty(Session.LastError)) sb.Append("\n<color=#f88>" + Session.LastError + "</color>");
            // Browser errors are only shown while no session exists, the only state in which the
            // game list is offered.
            if (Session.Current == Session.Mode.Off && !string.IsNullOrEmpty(LobbyBrowser.Error)) sb.Append("\n<color=#f88>" + LobbyBrowser.Error + "</color>");
            sb.Append("\n<color=#777>" + L("Ещё настройки: ", "More settings: ") + Plugin.CfgOverlayKey.Value.ToString() + "</color>");
            return sb.ToString();
        }

        static string LobbyTypeName(ELobbyType t)
        {
            // Any type other than friends-only or private is named PUBLIC.
            return t == ELobbyType.k_ELobbyTypeFriendsOnly ? L("ДЛЯ ДРУЗЕЙ", "FRIENDS")
                 : t == ELobbyType.k_ELobbyTypePrivate ? L("ПО ПРИГЛАШЕНИЮ", "INVITE ONLY") : L("ДЛЯ ВСЕХ", "PUBLIC");
        }

        /// <summary>
        /// Steps through friends-only, public and private with wraparound: private plus 1 gives
        /// (2+1+3)%3 = 0, friends-only; friends-only minus 1 gives 2, private. A stored type
        /// outside the cycle gives index -1, so Right leads to friends-only and Left to public.
        /// </summary>
        static void CycleLobbyType(int dir)
        {
            ELobbyType[] cycle = new[] { ELobbyType.k_ELobbyTypeFriendsOnly, ELobbyType.k_ELobbyTypePublic, ELobbyType.k_ELobbyTypePrivate };
            int i = Array.IndexOf(cycle, Overlay.ParseLobbyType(Plugin.CfgLobbyType.Value));
            Plugin.CfgLobbyType.Value = Overlay.LobbyTypeKey(cycle[(i + dir + cycle.Length) % cycle.Length]);
        }

        /// <summary>Appends what the player typed into the address row (backspace or a character).</summary>
        public static void Type(string typed)
        {
            foreach (char c in typed)
            {
                // Char 8 is backspace; it deletes even when the 64-character cap has been reached.
                if (c == 8) { if (address.Length > 0) address = address.Substring(0, address.Length - 1); continue; }
                if (address.Length >= 64) continue;
                // Anything else, such as spaces or slashes, is dropped. char.IsLetterOrDigit also
                // accepts non-Latin letters.
                if (char.IsLetterOrDigit(c) || c == '.' || c == ':' || c == '-') address += c;
            }
        }

        static void JoinTyped()
        {
            string a = address.Trim();
            if (a.Length == 0) return;
            int port = Plugin.CfgUdpPort.Value;
            int colon = a.LastIndexOf(':');
            int p;
            if (colon > 0 && int.TryParse(a.Substring(colon + 1), out p)) { port = p; a = a.Substring(0, colon); }
            // Saves the trimmed text as typed, port included, so the row shows it again next time.
            Plugin.CfgLastAddress.Value = address.Trim();
            Session.JoinUdp(a, port);
        }

        /// <summary>
        /// True only after Build has run for the current menu.
        /// </summary>
        public static bool Ready { get { return phase == 2; } }

        /// <summary>
        /// Does nothing until the page is built or while there is no EventSystem.
        /// </summary>
        public static void DevOpen()
        {
            if (phase != 2 || EventSystem.current == null) return;
            EventSystem.current.SetSelectedGameObject(page.gameObject);
        }

        /// <summary>
        /// Reports the phase, the entry label, each active row's label, the status with line breaks
        /// shown as " | ", and the selected object's name.
        /// </summary>
        public static string DevDescribe()
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder("coopmenu phase " + phase +
                (entryText != null ? " entry '" + entryText.text + "'" : ""));
            for (int i = 0; i < pool.Count; i++)
                if (pool[i].gameObject.activeSelf)
                    sb.Append("\n  " + i + ": " + (pool[i].label != null ? pool[i].label.text : "?"));
            if (status != null) sb.Append("\n  status: " + status.text.Replace("\n", " | "));
            EventSystem es = EventSystem.current;
            sb.Append("\n  selected: " + (es != null && es.currentSelectedGameObject != null ? es.currentSelectedGameObject.name : "-"));
            return sb.ToString();
        }

        /// <summary>
        /// Ignores indexes outside the pool and inactive rows. It calls Activate directly, so the
        /// base submit handling of OnSubmit does not run.
        /// </summary>
        public static void DevSubmit(int i)
        {
            if (i < 0 || i >= pool.Count || !pool[i].gameObject.activeSelf) return;
            EventSystem.current.SetSelectedGameObject(pool[i].gameObject);
            pool[i].Activate();
        }

        public static void DevType(string s) { Type(s); }
    }

    /// <summary>A row of the co-op page: the game's own menu item, with our own actions
    /// for submit and for left and right.</summary>
    public class CoopRow : UIMenuItem
    {
        /// <summary>
        /// Overwritten by CoopMenu.Refresh on every frame the page is visible.
        /// </summary>
        public Action Submit;
        public Action Left;
        public Action Right;
        public bool TextInput;
        public Text label;

        /// <summary>
        /// Runs the row's action; a row without one selects the cancel menu, as BACK does.
        /// </summary>
        public void Activate()
        {
            if (Submit != null) Submit();
            else Select(navigation.cancelMenu); // "BACK", and the navigation's cancel
        }

        public override void OnSubmit(BaseEventData eventData)
        {
            // The row's own action runs before the game's submit handling.
            Activate();
            base.OnSubmit(eventData);
        }

        /// <summary>
        /// Left and Right are taken over only on rows that have at least one of those actions; up
        /// and down, and every move on other rows, reach the game's navigation.
        /// </summary>
        public override void OnMove(MenuInputModule.NavigationEventData eventData)
        {
            if (!eventData.used && (Left != null || Right != null))
            {
                if (eventData.direction == MoveDirection.Left || eventData.direction == MoveDirection.Right)
                {
                    if (eventData.direction == MoveDirection.Left) { if (Left != null) Left(); }
                    else if (Right != null) Right();
                    if (SoundEngine.IsInitialized) SoundEngine.Events.menuItemChange.PostFast(AudioKeyObject.AkGameObjs.global);
                    // Marks the event used and returns, so base navigation does not also move the
                    // cursor sideways.
                    eventData.Use();
                    return;
                }
            }
            base.OnMove(eventData);
        }

        public override void OnUpdateMenu(BaseEventData eventData)
        {
            // Only text rows read the keyboard. The frame's typed characters, including backspace
            // as char 8, go to CoopMenu.Type.
            if (TextInput) CoopMenu.Type(Input.inputString);
        }
    }
}
