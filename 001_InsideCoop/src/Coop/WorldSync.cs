using System.Diagnostics;
using System.Reflection;
using System.Text;
using HarmonyLib;
using InsideCoop.Net;
using InsideCoop.Util;
using UnityEngine;

namespace InsideCoop.Coop
{
    /// <summary>
    /// World data in a shared game: which scene, which savepoint, who died.
    /// A client's scene loads and savepoint state follow the host, and the
    /// client does not write its save file meanwhile.
    /// </summary>
    internal static class WorldSync
    {
        /// <summary>
        /// Counts the scene loads of the session. A death report sent during
        /// another load than the current one is ignored.
        /// </summary>
        public static int LoadGeneration { get; private set; }

        // Set while the client starts the load the host asked for; any other
        // load on the client is blocked.
        private static bool netLoad;
        private static int pendingGen = -1;
        private static GameManager.Load pendingLoad;
        private static SavepointManager.SavepointIndex pendingIndex;
        private static byte[] pendingData;
        private static bool deathSent;
        private static float respawnAt = -1f;

        // Once a client joins, the host reloads its current savepoint so the
        // client receives the scene and the save data.
        private static bool hostSyncPending;

        public static void Init()
        {
            Session.On(Proto.MsgLoad, OnLoad);
            Session.On(Proto.MsgDeath, OnPartnerDeath);
            Session.OnConnected += OnConnected;
            Session.OnDisconnected += OnDisconnected;
            GameManager.loadStarted += (_, __) => { Session.SetBusy(true); SecondBoy.Despawn(); BoySync.Reset(); respawnAt = -1f; };
            GameManager.loadFinished += (_, type) =>
            {
                Session.SetBusy(false);
                deathSent = false;
                if (Session.Connected && type == Savepoint.CharacterType.Boy)
                    SecondBoy.Spawn();
            };
            DeathManager.died += OnOwnDeath;
            Plugin.OnUpdate += Update;
        }

        /// <summary>Where this computer's game sits, for the request to host.</summary>
        public static string Describe()
        {
            try
            {
                SavepointManager.SavepointIndex idx = Savegame.GetCurrentSavepoint();
                SavepointData data = SingletonBehaviour<SavepointData>.instance;
                int chapter = 0;
                if (data != null)
                    for (int i = 0; i < data.scenes.Count; i++)
                        if (data.scenes[i].GetSavepointIndex() <= idx) chapter = i + 1;
                return chapter > 0 ? "chapter " + chapter : "start";
            }
            catch { return ""; }
        }

        private static GameManager GM => PersistentBehaviour<GameManager>.instance;

        private static void OnConnected()
        {
            restorePending = false;
            LoadGeneration = 0;
            if (Session.IsClient) GuestSave.Snapshot();
            // The host sends its current place once the game is playing.
            hostSyncPending = Session.IsHost;
        }

        /// <summary>
        /// No load is sent from the title screen. If the check fails, the
        /// title is taken to be up.
        /// </summary>
        private static bool TitleUp()
        {
            try { return GameEventManager.IsTitleMenu(); }
            catch { return true; }
        }

        private static void OnDisconnected()
        {
            SecondBoy.Despawn();
            pendingGen = -1;
            respawnAt = -1f;
            if (wasClient && GM)
            {
                restorePending = true;
            }
            wasClient = false;
            GoBackIfPending();
        }

        /// <summary>
        /// Set when a client's session ends: its own save is restored and the
        /// game respawns as soon as no load is running.
        /// </summary>
        private static bool restorePending;

        private static void GoBackIfPending()
        {
            GameManager gm = GM;
            if (!restorePending || !gm || gm.loadRoutine != null || GameManager.IsLoading()) return;
            restorePending = false;
            Plugin.Log.LogInfo("[World] the session is over: back to my own checkpoint");
            GuestSave.Restore();
            GameManager.Respawn();
        }

        // Keeps the scenes around the second boy loaded.
        static SubsceneCullingManager.OverLapCallback overlap;

        private static bool KeepPartnerLoaded(ref Bounds bounds)
        {
            Boy partner = SecondBoy.Boy;
            if (!Session.Connected || !partner || !partner.isCharacterActive) return false;
            bounds = new Bounds(partner.pos3, new Vector3(30f, 20f, 40f));
            return true;
        }

        private static void Update()
        {
            SecondBoy.KeepBoyAudio();
            if (Session.Connected && !GameManager.IsLoading() && SecondBoy.Enabled)
            {
                // No second boy during the huddle, while the own boy is
                // inactive and not hidden, or in the copy's context.
                bool want = !ScriptGlobals.huddleActive && ScriptGlobals.boy
                            && (ScriptGlobals.boy.isCharacterActive
                                || SubmarineSync.OwnHidden)
                            && !SecondBoy.InCopyContext;
                if (!want && SecondBoy.Boy)
                {
                    SecondBoy.Despawn();
                    Plugin.Log.LogInfo("[World] huddle: no second boy");
                }
                else if (want && !SecondBoy.Boy && GameManager.IsPlaying())
                {
                    SecondBoy.Spawn();
                }
            }
            if (overlap == null) overlap = KeepPartnerLoaded;
            if (Session.Connected && SubsceneCullingManager.instance != null)
                SubsceneCullingManager.instance.AddLoadOverlapping(overlap);
            if (Session.Current != Session.Mode.Off) wasClient = Session.IsClient;
            GoBackIfPending();
            GameManager gm = GM;
            if (!gm) return;
            // The host reloads its current savepoint, which sends it to the client.
            if (hostSyncPending && Session.Connected && gm.loadRoutine == null
                && GameManager.IsPlaying() && !TitleUp())
            {
                hostSyncPending = false;
                gm.StartSceneLoad(GameManager.Load.Reload, Savegame.GetCurrentSavepoint());
            }
            // The client starts the load the host sent once no load is running.
            if (pendingGen >= 0 && gm.loadRoutine == null && GameManager.IsPlaying())
            {
                LoadGeneration = pendingGen;
                pendingGen = -1;
                netLoad = true;
                GuestSave.ApplyHost(pendingIndex, pendingData);
                try { gm.StartSceneLoad(pendingLoad, pendingIndex); }
                finally { netLoad = false; }
            }
            if (respawnAt > 0f && Time.realtimeSinceStartup >= respawnAt)
            {
                respawnAt = -1f;
                if (Session.IsHost && gm.loadRoutine == null)
                {
                    GameManager.Respawn();
                }
            }
        }

        private static void OnLoad(PacketReader r, bool reliable)
        {
            if (!Session.IsClient) return;
            int gen = r.I32();
            GameManager.Load load = (GameManager.Load)r.U8();
            int sub = r.I32();
            int sp = r.I32();
            int n = r.I32();
            if (n < 0)
            {
                Plugin.Log.LogWarning($"[World] load message with save data length {n} ignored");
                return;
            }
            byte[] data = new byte[n];
            if (n > 0) r.Bytes(data, 0, n);
            // A same-chapter load is decided on the host's side; the client
            // reloads instead.
            pendingLoad = load == GameManager.Load.SameChapter ? GameManager.Load.Reload : load;
            pendingIndex = new SavepointManager.SavepointIndex(sub, sp);
            pendingData = data;
            pendingGen = gen;
            Plugin.Log.LogInfo($"[World] host loads {load} {pendingIndex} gen {pendingGen}");
        }

        private static void OnOwnDeath()
        {
            Plugin.Log.LogInfo("[World] my " + (ScriptGlobals.mainCharacter ? ScriptGlobals.mainCharacter.GetType().Name : "?") + " died" + (deathSent ? " (already reported)" : ""));
            if (!Session.Connected || deathSent || GameManager.IsLoading()) return;
            deathSent = true;
            ByteWriter w = Session.Begin(Proto.MsgDeath);
            w.I32(LoadGeneration);
            Session.Send(w, true);
        }

        /// <summary>On the host, schedules the respawn after the partner's boy went down.</summary>
        public static void PartnerDied()
        {
            if (Session.IsHost && respawnAt < 0f)
                respawnAt = Time.realtimeSinceStartup + 2.5f;
        }

        private static void OnPartnerDeath(PacketReader r, bool reliable)
        {
            if (r.I32() != LoadGeneration) return;
            Plugin.Log.LogInfo("[World] the partner died");
            Boy boy = SecondBoy.Boy;
            if (boy && !boy.isDead)
            {
                SecondBoy.AllowKill = true;
                try { boy.Kill(!EnemyDeaths.CopyJustCaught); }
                finally { SecondBoy.AllowKill = false; }
            }
            if (Session.IsHost && respawnAt < 0f)
                respawnAt = Time.realtimeSinceStartup + 2.5f;
        }

        /// <summary>
        /// Every load goes through instance StartSceneLoad. A client runs only
        /// the load the host sent; the host sends every load it starts, with
        /// its save data.
        /// </summary>
        [HarmonyPatch(typeof(GameManager), nameof(GameManager.StartSceneLoad))]
        private static class Loads
        {
            static bool Prefix(GameManager __instance, GameManager.Load load, SavepointManager.SavepointIndex index)
            {
                if (!Session.Connected) return true;
                if (Session.IsClient)
                {
                    return netLoad;
                }
                if (__instance.loadRoutine != null) return true;
                LoadGeneration++;
                ByteWriter w = Session.Begin(Proto.MsgLoad);
                w.I32(LoadGeneration);
                w.U8((byte)load);
                w.I32(index.subscene);
                w.I32(index.savepoint);
                byte[] snap = GuestSave.Serialize();
                w.I32(snap.Length);
                w.Bytes(snap, 0, snap.Length);
                Session.Send(w, true);
                Plugin.Log.LogInfo($"[World] load {load} {index} gen {LoadGeneration}");
                return true;
            }
        }

        /// <summary>Logs where a kill of this computer's own boy came from.</summary>
        [HarmonyPatch(typeof(Boy), nameof(Boy.Kill), new[] { typeof(bool) })]
        private static class LogKills
        {
            static void Prefix(Boy __instance, bool __runOriginal)
            {
                // A kill that an earlier prefix refused is no kill.
                if (!__runOriginal || !Session.Connected || __instance.isDead || SecondBoy.IsSecond(__instance)
                    || __instance != SecondBoy.RealBoy) return;
                StackTrace trace = new StackTrace(2, false);
                StringBuilder callers = new StringBuilder();
                for (int i = 0; i < Mathf.Min(6, trace.FrameCount); i++)
                {
                    MethodBase method = trace.GetFrame(i).GetMethod();
                    if (method != null)
                        callers.Append(" < " + method.DeclaringType?.Name + "." + method.Name);
                }
                Plugin.Log.LogInfo("[World] my boy is killed" + callers);
            }
        }

        /// <summary>
        /// While two computers share the game, a pause does not stop time:
        /// the other computer's game keeps running.
        /// </summary>
        [HarmonyPatch(typeof(GameManager), nameof(GameManager.UpdateTimeScale))]
        private static class NoTimeStopOnline
        {
            static void Prefix(GameManager __instance, out bool __state)
            {
                __state = Session.Connected && __instance.isPaused;
                if (__state) __instance.isPaused = false;
            }
            static void Postfix(GameManager __instance, bool __state)
            {
                if (__state) __instance.isPaused = true;
            }
        }

        /// <summary>A client takes no savepoints; the host does.</summary>
        [HarmonyPatch(typeof(Savegame), nameof(Savegame.OnSavepointTrigger))]
        private static class ClientTakesNoSavepoints
        {
            static bool Prefix() => !Session.IsClient;
        }

        /// <summary>
        /// Nobody saves in someone else's game, and a dev test run does not
        /// save either.
        /// </summary>
        [HarmonyPatch(typeof(StorageBase), nameof(StorageBase.Save))]
        private static class ClientSaveUntouched
        {
            static bool Prefix()
            {
                if (!Session.IsClient && !Plugin.CfgDevCommands.Value) return true;
                if (!saveNoted) { saveNoted = true; Plugin.Log.LogInfo("[World] not saving: " + (Session.IsClient ? "in someone else's game" : "dev test run")); }
                return false;
            }
        }

        private static bool wasClient;
        private static bool saveNoted;
    }
}
