/*
 * Makes followers on a guest act for the partner's boy. A Harmony attribute patch retargets
 * chicks. Patch must be called with the Harmony instance; it resolves the names in Cached and Live
 * by reflection and attaches the shared Prefix and Finalizer. Prefix points any cached boy field
 * at the second boy while Active, or back at the real boy otherwise, then enters the second boy's
 * context. Finalizer exits that context whenever Prefix entered it. Names that don't resolve are
 * collected and logged instead of failing.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace InsideCoop.Coop
{
    // The persistent-data half is GuestSave.
    internal static class HostLed
    {
        // On a guest, a chick that targets the guest's own boy follows the partner's boy instead.
        [HarmonyPatch(typeof(Chicken), "FixedUpdate")]
        private static class ChicksFollowTheHost
        {
            private static void Prefix(Chicken __instance)
            {
                if (!Session.IsClient || !Session.Connected || !__instance.useBoyAsTarget) return;
                Boy second = SecondBoy.Boy;
                Boy real = SecondBoy.RealBoy;
                if (!second || !second.isCharacterActive || !real) return;
                // Only a target equal to the real boy is swapped; chicks chasing anything else
                // keep their target.
                if (__instance.Target == real.gameObject) __instance.Target = second.gameObject;
            }
        }

        // Components that act on the player's character in their own updates. On a guest, the
        // methods listed in Live run in the second boy's context, and the fields listed in
        // Cached are pointed at the boy that is current for that call.

        // Fields holding the player's character, per type.
        private static readonly Dictionary<Type, FieldInfo> cachedField = new Dictionary<Type, FieldInfo>();

        /// <summary>
        /// Each entry starts with a type name and the name of its field that holds the boy; Patch
        /// stores the resolved field in cachedField.
        /// </summary>
        private static readonly string[][] Cached = new string[][]
        {
            new string[] { "ChickenManager", "boy", "FixedUpdate" },
        };
        /// <summary>
        /// Each entry is a type name followed by one or more method names declared on that type.
        /// </summary>
        private static readonly string[][] Live = new string[][]
        {
            new string[] { "AlbinoAI", "UpdateInput", "Update" },
            new string[] { "AlbinoGroupManager", "FixedUpdate", "Update" },
            new string[] { "Chicken", "FixedUpdate" },
            new string[] { "ChickenManager", "FixedUpdate" },
        };

        public static void Patch(Harmony h)
        {
            HarmonyMethod pre = new HarmonyMethod(typeof(HostLed), "Prefix");
            HarmonyMethod fin = new HarmonyMethod(typeof(HostLed), "Finalizer");
            List<string> missed = new List<string>();
            int patched = 0;
            foreach (string[] spec in Cached)
            {
                Type t = AccessTools.TypeByName(spec[0]);
                FieldInfo f = t == null ? null : AccessTools.Field(t, spec[1]);
                if (f != null) cachedField[t] = f; else missed.Add(spec[0] + "." + spec[1]);
            }
            foreach (string[] spec in Live)
            {
                Type t = AccessTools.TypeByName(spec[0]);
                if (t == null) { missed.Add(spec[0]); continue; }
                for (int i = 1; i < spec.Length; i++)
                {
                    MethodInfo m = AccessTools.DeclaredMethod(t, spec[i]);
                    // DeclaredMethod ignores inherited methods, and abstract ones have no body to
                    // patch, so both are recorded as missed.
                    if (m == null || m.IsAbstract) { missed.Add(spec[0] + "." + spec[i]); continue; }
                    h.Patch(m, prefix: pre, finalizer: fin);
                    patched++;
                }
            }
            Plugin.Log.LogInfo("[Followers] " + patched + " methods follow the host" + (missed.Count > 0 ? "; not found: " + string.Join(", ", missed.ToArray()) : ""));
        }

        // A connected guest with an active second boy, and not already inside a copy.
        private static bool Active
        {
            // The InCopyContext check keeps a patched method called from inside another from
            // entering the context a second time.
            get { return Session.IsClient && Session.Connected && SecondBoy.Boy && SecondBoy.Boy.isCharacterActive && !SecondBoy.InCopyContext; }
        }

        private static void Prefix(Component __instance, out bool __state)
        {
            __state = false;
            FieldInfo f;
            if (__instance && cachedField.TryGetValue(__instance.GetType(), out f))
            {
                // The field is rewritten even when not Active, so after the second boy goes or the
                // session ends it points at RealBoy again.
                Boy target = Active ? SecondBoy.Boy : SecondBoy.RealBoy;
                if (target && f.GetValue(__instance) != target) f.SetValue(__instance, target);
            }
            if (!Active) return;
            SecondBoy.Enter();
            __state = true;
        }
        private static Exception Finalizer(Exception __exception, bool __state)
        {
            if (__state) SecondBoy.Exit();
            // Returning the exception unchanged lets it propagate; the Finalizer only pairs Exit
            // with Enter.
            return __exception;
        }
    }
}
