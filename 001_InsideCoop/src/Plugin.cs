/*
 * Loads the mod and ties its parts together. Awake binds the config entries, applies the Harmony
 * patches and creates a GameObject that survives scene loads. That object's Runner forwards
 * Unity's Update and LateUpdate to two static events, and each subsystem's Init subscribes to
 * them. Run calls each subscriber on its own, so one failing handler cannot stop the rest in that
 * frame. When the application quits, Session is told to stop its keep-alive thread.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using InsideCoop.Coop;
using InsideCoop.Dev;
using InsideCoop.UI;

namespace InsideCoop
{
    [BepInPlugin(Guid, "INSIDE Coop", Version)]
    public class Plugin : BaseUnityPlugin
    {
        public const string Guid = "welteren.inside.coop";
        public const string Version = "0.2.3";
        /// <summary>
        /// Static copy of the plugin logger so static classes can log. It is set first in Awake, so
        /// nothing may log before Awake has run.
        /// </summary>
        public static new ManualLogSource Log;

        public static ConfigEntry<bool> CfgDevCommands;
        public static ConfigEntry<bool> CfgNameTags;
        public static ConfigEntry<bool> CfgShowStatus;
        public static ConfigEntry<bool> CfgAutoRegroup;
        public static ConfigEntry<float> CfgRegroupDistance;
        public static ConfigEntry<int> CfgUdpPort;
        public static ConfigEntry<string> CfgLastAddress;
        public static ConfigEntry<string> CfgLobbyType;

        public static ConfigEntry<KeyCode> CfgOverlayKey;

        /// <summary>
        /// Per-frame hooks for subsystems to join from their Init. They are raised only by Runner,
        /// through Run.
        /// </summary>
        public static event Action OnUpdate;
        public static event Action OnLateUpdate;

        void Awake()
        {
            Log = Logger;
            CfgDevCommands = Config.Bind("Dev", "DevCommands", false, "Run test commands from BepInEx/insidecoop_cmd[_<pid>].txt (test runs also never write the save)");
            CfgOverlayKey = Config.Bind("General", "MenuKey", KeyCode.F1, "Opens the co-op panel");
            CfgNameTags = Config.Bind("General", "NameTags", true, "Show the partner's name over their boy");
            CfgShowStatus = Config.Bind("General", "ShowStatus", true, "One status line at the top while in a session");
            CfgAutoRegroup = Config.Bind("General", "CatchUpAtCheckpoints", true, "When the host takes a checkpoint and you are far behind, your boy is brought to the host");
            CfgRegroupDistance = Config.Bind("General", "CatchUpDistance", 30f, "How far behind (metres) counts as far");
            CfgUdpPort = Config.Bind("Network", "UdpPort", 27020, "UDP port for direct connections");
            CfgLastAddress = Config.Bind("Network", "LastAddress", "", "Last address joined");
            CfgLobbyType = Config.Bind("Network", "LobbyType", "friends", "Steam lobby: public, friends or invite");

            Log.LogInfo("INSIDE Coop " + Version + " loaded; Unity " + Application.unityVersion);

            // The Harmony id is the plugin Guid. PatchAll applies the attribute patches in this
            // assembly, and the three classes after it add their patches by hand on the same
            // instance.
            var harmony = new Harmony(Guid);
            harmony.PatchAll(typeof(Plugin).Assembly);
            EnemyTargets.Patch(harmony);
            HostLed.Patch(harmony);
            EnemySync.Patch(harmony);

            // Without DontDestroyOnLoad the Runner would be destroyed on the next scene load, and
            // OnUpdate and OnLateUpdate would stop firing.
            var go = new GameObject("InsideCoop");
            DontDestroyOnLoad(go);
            go.AddComponent<Runner>();

            // Handlers added in these Init calls are invoked each frame in the order they were
            // added, so this sequence is also the per-frame order of their updates.
            Ui.Init();
            Splash.Init();
            Overlay.Init();
            CoopMenu.Init();
            Session.Init();
            BoySync.Init();
            WorldSync.Init();
            Regroup.Init();
            BodySync.Init();
            SubmarineSync.Init();
            Digest.Init();
            EnemyDeaths.Init();
            EnemySync.Init();
            BoyAnims.Init();
            DevCommands.Init();
        }

        /// <summary>
        /// Realtime after which the next handler error may be logged. It is shared by both events,
        /// so at most one error in two seconds is logged across all handlers.
        /// </summary>
        static float nextErrorLog;

        static void Run(Action a)
        {
            if (a == null) return;
            // Walks the invocation list instead of calling a directly, because a multicast call
            // would abandon the remaining handlers at the first exception.
            foreach (Action d in a.GetInvocationList())
            {
                try { d(); }
                catch (Exception e)
                {
                    // Throttled: one report every two seconds is enough to
                    // see a failing handler without drowning the log.
                    float t = Time.realtimeSinceStartup;
                    if (t >= nextErrorLog)
                    {
                        nextErrorLog = t + 2f;
                        Log.LogError(d.Method.DeclaringType?.Name + "." + d.Method.Name + ": " + e);
                    }
                }
            }
        }

        public class Runner : MonoBehaviour
        {
            void Update() { Plugin.Run(Plugin.OnUpdate); }
            void LateUpdate() { Plugin.Run(Plugin.OnLateUpdate); }
            /// <summary>
            /// Only clears the keep-alive flags so the background thread ends. No goodbye is sent
            /// from here.
            /// </summary>
            void OnApplicationQuit() { Session.OnQuit(); }
        }
    }
}
