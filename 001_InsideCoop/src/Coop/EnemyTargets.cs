/*
 * Makes enemies choose between the two boys. TargetFor picks the boy nearer to each enemy
 * component and holds that choice for 2.5 s unless the held boy dies. Patch hooks the listed
 * methods: live readers run inside SecondBoy's copy context when the second boy is chosen, and
 * cached readers have their boy field rewritten first. Nested patches decide whether a custom
 * animation may start on the second boy, skip dog bites in the copy context off the host, and keep
 * spotlight target lists in step with the second boy.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace InsideCoop.Coop
{
    // Every enemy reads the singleton ScriptGlobals.boy or a boy field of its own. With a second
    // boy on the level, each enemy gets the nearer of the two, held for a while once chosen.
    //
    // Two tiers:
    //   1. LIVE READERS — methods that read the singleton every call. When the second boy is the
    //      chosen one, the copy context is entered around the call and left in the finalizer.
    //   2. CACHED READERS — classes that keep the boy in a field. The field is pointed at the
    //      chosen boy before the listed methods run.
    internal static class EnemyTargets
    {
        // how long a chosen boy stays chosen for one enemy
        private const float Hold = 2.5f;

        // type name, then the methods to wrap
        private static readonly string[][] LiveReaders =
        {
            new[] { "ChaserBase", "UpdateChase" },
            new[] { "ChaserDudeForestGuard", "Update", "GotoStrangling" },
            new[] { "ChaserDudeForestFinalChase", "Update", "GotoStrangling" },
            new[] { "ChaserWaterGuardStorage", "Update", "GotoStrangling" },
            new[] { "ChaserGuardSubmarineRailing", "Update", "GotoStrangling" },
            new[] { "ChaserSubmarineScientist", "Update", "GotoStrangling" },
            new[] { "ChaserGuardCargoHall", "Update", "OnChargeToKill" },
            new[] { "SimpleChaser", "FixedUpdate" },
            new[] { "ChaseDude", "Update", "LateUpdate" },
            new[] { "Hulv", "Update", "FixedUpdate", "LateUpdate" },
            new[] { "HulvFenceChaseManager", "FixedUpdate" },
            new[] { "DogsInForestSpeedHack", "Update" },
            new[] { "ForestRevealDetection", "Update" },
            new[] { "LakeKillShot", "FixedUpdate" },
            new[] { "ForestSwingTrap", "FixedUpdate", "OnTriggerEnter" },
            new[] { "FarmPigFight", "Update", "FixedUpdate" },
            new[] { "Pig", "Update", "FixedUpdate" },
            new[] { "WaterLeech", "FixedUpdate" },
            new[] { "sentryLaserSphereCast", "Update" },
            new[] { "SentryGunAimAndShoot", "LateUpdate" },
            new[] { "SlinkyGunSpiral", "Update", "FixedUpdate" },
            new[] { "WaterGuardAlerter", "FixedUpdate" },
            new[] { "GuardUnderWater", "Update" },
            new[] { "OldSentryLightDirectionCheck", "Update" }};

        // type name, its boy field, then the methods before which the field is set
        private static readonly string[][] CachedReaders =
        {
            new[] { "Dart", "boy", "FixedUpdate" },
            new[] { "DartWater", "boy", "FixedUpdate" },
            new[] { "ForestTruckChase", "boy", "FixedUpdate" },
            new[] { "TruckControl", "boy", "FixedUpdate" },
            new[] { "guardSpotting", "boy", "FixedUpdate" },
            new[] { "LineupEndChase", "boy", "FixedUpdate" },
            new[] { "WaterGirl", "boy", "FixedUpdate" },
            new[] { "PigJumpWagon", "boy", "FixedUpdate" },
            new[] { "PigFightCrash", "boy", "FixedUpdate" }};

        /// <summary>
        /// Keyed by the enemy component's instance id; entries stay after the enemy is gone and are
        /// overwritten once the hold runs out.
        /// </summary>
        private static readonly Dictionary<int, Lock> locks = new Dictionary<int, Lock>();

        // the boy field of each hooked cached reader
        private static readonly Dictionary<Type, FieldInfo> cachedField = new Dictionary<Type, FieldInfo>();

        private struct Lock { public Boy target; public float until; }

        /// <summary>
        /// Counts live-reader calls that ran in the copy context.
        /// </summary>
        public static int Swaps { get; private set; }

        public static void Patch(Harmony h)
        {
            var live = new HarmonyMethod(typeof(EnemyTargets), nameof(LivePrefix));
            var finalizer = new HarmonyMethod(typeof(EnemyTargets), nameof(LiveFinalizer));
            var cached = new HarmonyMethod(typeof(EnemyTargets), nameof(CachedPrefix));

            int count = 0;
            var missing = new List<string>();

            foreach (string[] r in LiveReaders)
            {
                Type t = AccessTools.TypeByName(r[0]);
                if (t == null) { missing.Add(r[0]); continue; }
                for (int i = 1; i < r.Length; i++)
                {
                    // DeclaredMethod finds only methods declared on the type itself; one that is
                    // absent is logged instead of patched.
                    MethodInfo m = AccessTools.DeclaredMethod(t, r[i]);
                    if (m == null || m.IsAbstract || m.IsStatic) { missing.Add(r[0] + "." + r[i]); continue; }
                    // The finalizer runs even when the method throws, so Exit always balances
                    // Enter.
                    h.Patch(m, live, null, null, finalizer);
                    count++;
                }
            }

            foreach (string[] r in CachedReaders)
            {
                Type t = AccessTools.TypeByName(r[0]);
                // A missing type or field skips the whole row.
                FieldInfo f = t == null ? null : AccessTools.Field(t, r[1]);
                if (f == null) { missing.Add(r[0] + "." + r[1]); continue; }
                // Keyed by the exact type, so CachedPrefix does nothing for an instance of a
                // subclass.
                cachedField[t] = f;
                for (int i = 2; i < r.Length; i++)
                {
                    MethodInfo m = AccessTools.DeclaredMethod(t, r[i]);
                    if (m == null) { missing.Add(r[0] + "." + r[i]); continue; }
                    h.Patch(m, cached);
                    count++;
                }
            }

            Plugin.Log.LogInfo("[Enemies] " + count + " enemy methods see both boys"
                + (missing.Count > 0 ? "; not found: " + string.Join(", ", missing.ToArray()) : ""));
        }

        /// <summary>
        /// Arbitration only while connected and the second boy exists and is active.
        /// </summary>
        private static bool Active { get { return Session.Connected && SecondBoy.Boy && SecondBoy.Boy.isCharacterActive; } }

        /// <summary>Who this enemy goes after now: the boy it is already locked on while that boy
        /// is alive, otherwise the nearer of the two.</summary>
        public static Boy TargetFor(Component enemy, Boy own)
        {
            Boy other = SecondBoy.Boy;

            // No copy to offer, or the copy gone, or no own boy to measure against: nothing to arbitrate.
            if (!own) return other;
            // An inactive or dead second boy is never offered.
            if (!other || !other.isCharacterActive || other.isDead) return own;
            // Own boy down: everyone goes for the other.
            if (own.isDead) return other;

            // Locks are per component, so two scripts on one enemy can each hold a different boy.
            int key = enemy.GetInstanceID();
            float now = Time.time;

            Lock l;
            // A held lock lasts until it expires or its boy dies; distance is not rechecked
            // meanwhile.
            if (locks.TryGetValue(key, out l) && now < l.until
                && l.target && !l.target.isDead) return l.target;

            Vector3 at = enemy.transform.position;
            // Ties go to the own boy.
            Boy chosen = (own.pos3 - at).sqrMagnitude <= (other.pos3 - at).sqrMagnitude ? own : other;
            // Example: chosen at time 10, held until 12.5.
            locks[key] = new Lock { target = chosen, until = now + Hold };
            return chosen;
        }

        private static void LivePrefix(Component __instance, out bool __state)
        {
            __state = false;
            // Already inside the copy context, the prefix does nothing and the finalizer skips
            // Exit.
            if (!Active || SecondBoy.InCopyContext) return;
            Boy own = ScriptGlobals.boy;
            // The context is switched only when the second boy is chosen.
            if (TargetFor(__instance, own) != SecondBoy.Boy) return;
            SecondBoy.Enter();
            __state = true;
            Swaps++;
        }

        /// <summary>
        /// Returning the exception rethrows it unchanged.
        /// </summary>
        private static Exception LiveFinalizer(Exception __exception, bool __state)
        {
            if (__state) SecondBoy.Exit();
            return __exception;
        }

        private static void CachedPrefix(Component __instance)
        {
            FieldInfo f;
            if (!cachedField.TryGetValue(__instance.GetType(), out f)) return;
            // In the copy context, the own boy is taken from SecondBoy.RealBoy instead of
            // ScriptGlobals.boy.
            Boy own = SecondBoy.InCopyContext ? SecondBoy.RealBoy : ScriptGlobals.boy;
            // When not Active, the field is set back to the own boy, undoing an earlier swap.
            Boy target = Active ? TargetFor(__instance, own) : own;
            // Written only when it differs; a null target leaves the field as it is.
            if (target && f.GetValue(__instance) != (object)target) f.SetValue(__instance, target);
        }

        [HarmonyPatch(typeof(BoyUtils), "StartCustomAnim")]
        private static class NoDeathAnimOnCopy
        {
            /// <summary>
            /// Returning false skips StartCustomAnim.
            /// </summary>
            private static bool Prefix(Boy boy, AnimNode anim, float ragdollFraction, Boy.AffectMode affectMode)
            {
                if (EnemyDeaths.RefuseCatch(boy, affectMode)) return false;

                // Blocked only for an Affect-mode animation on the second boy while connected,
                // when AllowKill is off and, on the host, no enemy caller is found.
                bool allowed = affectMode != Boy.AffectMode.Affect || !SecondBoy.IsSecond(boy)
                         || !Session.Connected || SecondBoy.AllowKill
                         || (Session.IsHost && EnemyDeaths.EnemyCaller() != null);

                // When allowed and not taken by EnemyDeaths.Caught, BoyAnims.Own also receives the
                // animation before the original runs.
                if (allowed && !EnemyDeaths.Caught(boy, anim, ragdollFraction, affectMode))
                {
                    BoyAnims.Own(boy, anim, ragdollFraction, affectMode);
                }
                return allowed;
            }
        }

        [HarmonyPatch(typeof(Hulv), "HandleBoyBiting")]
        private static class DogsDoNotBiteTheCopy
        {
            /// <summary>
            /// The host always bites; a client skips the bite inside the copy context.
            /// </summary>
            private static bool Prefix() { return !SecondBoy.InCopyContext || Session.IsHost; }
        }

        // A spotlight only reacts to the boys in its targetBoys list: the second boy is added while
        // it is active, and dropped again (with any destroyed entries) when it is not.
        [HarmonyPatch(typeof(SpotLightDetector), "FixedUpdate")]
        private static class SpotlightsSeeBoth
        {
            private static void Prefix(SpotLightDetector __instance)
            {
                Boy second = SecondBoy.Boy;
                var boys = __instance.targetBoys;
                if (boys == null) return;
                // Added only for spotlights that use the player boy.
                if (Active && __instance.usePlayerBoy)
                {
                    if (!boys.Contains(second)) boys.Add(second);
                }
                else
                {
                    // Destroyed entries are always removed, copies only when inactive, so an
                    // active second boy stays listed on a spotlight without usePlayerBoy.
                    boys.RemoveAll(b => !b || SecondBoy.IsCopy(b) && !Active);
                }
            }
        }
    }
}
