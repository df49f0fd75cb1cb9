/*
 * Makes the host the only side that decides enemy kills and catches. The Boy.Kill and
 * Character.Kill prefixes run KillPrefix: on the client an enemy kill of the player's own boy is
 * skipped, and on the host an enemy kill of the copy sends a Proto.MsgEnemyKill packet, which
 * OnEnemyKill turns into a real kill of the partner's boy. Caught forwards catch animations the
 * same way through Proto.MsgEnemyCatch. Whether a kill came from an enemy is decided by walking
 * the call stack for a type named in Enemies, and SecondBoy.AllowKill lets kills ordered by the
 * host pass the checks.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using InsideCoop.Net;
using InsideCoop.Util;
using UnityEngine;

namespace InsideCoop.Coop
{
    // Deaths by enemies.
    //
    // The host's game decides who an enemy catches. On the client, an enemy's kill of the player's
    // own boy is refused. On the host, an enemy that kills the partner's copy tells the partner,
    // whose game then kills his own boy. Catch animations the host plays on either boy are sent
    // across as well.
    //
    // Character.Kill(bool) is patched as well as Boy.Kill(bool), so every boy goes through the same
    // check.
    internal static class EnemyDeaths
    {
        // The enemy types whose calls to Kill count as an enemy's kill.
        static readonly HashSet<string> Enemies = new HashSet<string> {
            "ChaserBase", "ChaserDudeForestGuard", "ChaserDudeForestFinalChase", "ChaserGuardCargoHall",
            "ChaserGuardSubmarineRailing", "ChaserSubmarineScientist", "ChaserWaterGuardStorage",
            "ChaseDude", "SimpleChaser", "Hulv", "HulvFenceChaseManager", "Dart", "DartWater",
            "guardSpotting", "SentryGun", "SentryGunAimAndShoot", "sentryLaserSphereCast",
            "SlinkyGunSpiral", "ChickenGun", "ChickenGunLogic", "WaterGirl", "VisualWaterGirl",
            "WaterLeech", "WaterLeechFarm", "FarmPigFight", "Pig", "PigJumpWagon", "PigFightCrash",
            "LakeKillShot", "ForestRevealDetection", "ForestTruckChase", "TruckControl", "GuardUnderWater",
            "WaterGuardAlerter", "OldSentryLightDirectionCheck", "SpotLightDetector", "LineupEndChase",
        };

        /// <summary>
        /// Last refused enemy and the real time after which it may be logged again, so a kill
        /// attempted every frame is not logged every frame.
        /// </summary>
        static string lastRefused;
        static float nextRefusedLog;
        public static float CopyCaughtAt = -10; // Time.realtimeSinceStartup when the host caught the partner's boy
        public static int Refused { get; private set; }
        /// <summary>
        /// True for four seconds of real time after OnEnemyCatch played a catch on the host's boy.
        /// </summary>
        public static bool CopyJustCaught => Time.realtimeSinceStartup - CopyCaughtAt < 4f;
        public static int CopyKills { get; private set; }

        public static void Init()
        {
            Session.On(Proto.MsgEnemyKill, OnEnemyKill);
            Session.On(Proto.MsgEnemyCatch, OnEnemyCatch);
        }

        // The enemy behind the Kill call being patched (the first type in the chain whose name is
        // in Enemies), or null when the boy died some other way.
        public static string EnemyCaller()
        {
            // Skips two frames (this method and its caller), then checks at most 24. Each frame's
            // declaring type and its base classes are tested, so a subclass of ChaserBase whose
            // own name is not listed returns "ChaserBase"; frames without a method or type are
            // passed over.
            var st = new System.Diagnostics.StackTrace(2, false);
            for (int i = 0; i < st.FrameCount && i < 24; i++)
            {
                var t = st.GetFrame(i).GetMethod()?.DeclaringType;
                for (var c = t; c != null && c != typeof(object); c = c.BaseType)
                    if (Enemies.Contains(c.Name)) return c.Name;
            }
            return null;
        }

        /// <summary>
        /// True only for this machine's real boy, never the copy.
        /// </summary>
        static bool OwnBoy(Boy b) => b && !SecondBoy.IsSecond(b) && b == SecondBoy.RealBoy;

        // On the client, an enemy's catch of the player's own boy is refused: the host's game
        // decides it.
        public static bool RefuseCatch(Boy boy, Boy.AffectMode mode)
        {
            // Returns true to refuse. Nothing is refused while disconnected, on the host, for the
            // copy, while AllowKill is set, or when no enemy is on the stack; each refusal is
            // counted in Refused.
            if (!Session.Connected || SecondBoy.AllowKill || !Session.IsClient || !OwnBoy(boy)) return false;
            if (EnemyCaller() == null) return false;
            Refused++;
            return true;
        }

        // One of the host's enemies killed the partner's copy: my own boy dies the same way.
        private static void OnEnemyKill(PacketReader r, bool reliable)
        {
            if (!Session.IsClient) return;
            // Kills sent from a level this machine has already left are ignored.
            if (r.I32() != WorldSync.LoadGeneration) return;
            string who = r.Str();
            bool spawnState = r.Bool();
            Boy b = SecondBoy.RealBoy;
            Plugin.Log.LogInfo("[Enemies] the host's " + who + " caught my boy");
            if (!b || b.isDead) return;
            // AllowKill lets this kill through KillPrefix, and finally clears it even when Kill
            // throws.
            SecondBoy.AllowKill = true;
            try { b.Kill(spawnState); } finally { SecondBoy.AllowKill = false; }
        }

        // On the host, an enemy's catch animation on either boy is sent to the partner, who plays it
        // on the same boy.
        public static bool Caught(Boy boy, AnimNode anim, float ragdollFraction, Boy.AffectMode mode)
        {
            // Returns true once the catch has been sent, false when the local game handles it
            // alone; only the host's own boy and the copy are forwarded.
            if (!Session.IsHost || !Session.Connected || !anim || !boy || SecondBoy.AllowKill) return false;
            bool copy = SecondBoy.IsSecond(boy);
            if (!copy && boy != SecondBoy.RealBoy) return false;
            string who = EnemyCaller();
            if (who == null) return false;
            var w = Session.Begin(Proto.MsgEnemyCatch);
            w.I32(WorldSync.LoadGeneration);
            // copy true means the host's copy of the client's boy, which on the client is its real
            // boy.
            w.Bool(copy);
            BoyAnims.Write(w, anim, ragdollFraction, mode);
            // Sent with reliable true, unlike the per-step Boy packets.
            Session.Send(w, true);
            Plugin.Log.LogInfo("[Enemies] " + who + " plays " + anim.name + " on " + (copy ? "the partner's" : "my") + " boy: telling them");
            return true;
        }

        private static void OnEnemyCatch(PacketReader r, bool reliable)
        {
            if (!Session.IsClient || r.I32() != WorldSync.LoadGeneration) return;
            bool copy = r.Bool();
            // The host's view is mirrored here: its copy is this machine's real boy, and its own
            // boy is this machine's copy.
            Boy b = copy ? SecondBoy.RealBoy : SecondBoy.Boy;
            if (!copy) CopyCaughtAt = Time.realtimeSinceStartup; // the host's own boy was caught
            AnimNode played = BoyAnims.Play(BoyAnims.Read(r), b);
            if (played)
                Plugin.Log.LogInfo("[Enemies] " + (copy ? "my" : "the host's") + " boy plays the host's catch " + played.name);
        }

        // Where a boy's enemies end him.
        [HarmonyPatch(typeof(Boy), nameof(Boy.Kill), new[] { typeof(bool) })]
        [HarmonyPriority(Priority.VeryHigh)]
        private static class Kills
        {
            // Refused for the client's own boy when an enemy does it; on the host, an enemy's kill of
            // the partner's copy is told to the partner.
            public static bool Prefix(Boy __instance, bool spawnState, out bool __state)
            { return KillPrefix(__instance, spawnState, out __state); }

            // Runs after Kill whether it returned or threw; it clears AllowKill only when this
            // call's prefix set it, and passes any exception on unchanged.
            public static Exception Finalizer(Exception __exception, bool __state)
            {
                if (__state) SecondBoy.AllowKill = false;
                return __exception;
            }
        }

        // The same check for a kill that goes through the base class.
        [HarmonyPatch(typeof(Character), nameof(Character.Kill), new[] { typeof(bool) })]
        [HarmonyPriority(Priority.VeryHigh)]
        private static class CharacterKills
        {
            // Characters that are not boys always run the original Kill; boys share the Boy.Kill
            // prefix and its state flag.
            private static bool Prefix(Character __instance, bool spawnState, out bool __state)
            { __state = false; var b = __instance as Boy; return !b || Kills.Prefix(b, spawnState, out __state); }
            private static Exception Finalizer(Exception __exception, bool __state) => Kills.Finalizer(__exception, __state);
        }

        private static bool KillPrefix(Boy __instance, bool spawnState, out bool __state)
        {
            __state = false;
            // Dead boys and kills made under AllowKill run normally, so a Kill nested inside a
            // kill the host has just reported is not checked or reported twice.
            if (!Session.Connected || __instance.isDead || SecondBoy.AllowKill) return true;
            if (Session.IsClient)
            {
                if (!OwnBoy(__instance)) return true;
                string culprit = EnemyCaller();
                if (culprit == null) return true;
                Refused++;
                // Said again for a new enemy, or after three seconds.
                if (culprit != lastRefused || Time.realtimeSinceStartup > nextRefusedLog)
                {
                    lastRefused = culprit;
                    nextRefusedLog = Time.realtimeSinceStartup + 3f;
                    Plugin.Log.LogInfo("[Enemies] " + culprit + " would kill my boy here; the host's game decides");
                }
                // Returning false skips the original Kill, so the boy lives on unless the host's
                // Proto.MsgEnemyKill packet arrives.
                return false;
            }
            // On the host only the copy's enemy kills are reported; the host's own boy dies
            // normally.
            if (!Session.IsHost || !SecondBoy.IsSecond(__instance)) return true;
            string who = EnemyCaller();
            if (who == null) return true;
            CopyKills++;
            Plugin.Log.LogInfo("[Enemies] " + who + " caught the partner's boy: telling them");
            var w = Session.Begin(Proto.MsgEnemyKill);
            w.I32(WorldSync.LoadGeneration);
            w.Str(who);
            w.Bool(spawnState);
            Session.Send(w, true);
            // The copy is still killed here; AllowKill stays set until the finalizer, and __state
            // tells it that this call set it.
            SecondBoy.AllowKill = true;
            __state = true;
            WorldSync.PartnerDied();
            return true;
        }
    }
}
