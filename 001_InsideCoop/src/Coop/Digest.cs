/*
 * Detects lasting disagreement between the partner's real boy and the local copy of him. Every
 * half second Update sends a one-line summary of this player's own boy, and OnDigest builds the
 * same summary for the copy and compares the strings. The same mismatch text must persist for at
 * least a second before it is counted and logged, and a text is not logged twice in a row.
 */
using HarmonyLib;
using InsideCoop.Net;
using InsideCoop.Util;
using UnityEngine;

namespace InsideCoop.Coop
{
    // The check that the two games agree on the partner's boy.
    //
    // Twice a second each game sends what its own boy is doing: his state, his visual state, his
    // theme and his facing. The receiver compares that with its copy of the boy. A difference that
    // lasts a second is logged once, with where it happened. None of it is repaired here.
    internal static class Digest
    {
        /// <summary>
        /// mismatchSince of 0 means no mismatch is being timed.
        /// </summary>
        private static float nextSend, mismatchSince;
        private static string lastMismatch = "";
        // The mismatch already written, so that it is one line however many seconds it lasts.
        private static string logged = "";
        public static int Mismatches { get; private set; }

        public static void Init()
        {
            Session.On(Proto.MsgDigest, OnDigest);
            Plugin.OnUpdate += Update;
        }

        /// <summary>
        /// Joins state type, visual state type, theme name and facing with '|'; a missing state is
        /// '-', a missing theme is empty, facing 0 counts as 'L', and a null boy gives an empty
        /// string.
        /// </summary>
        private static string Of(Boy b) => !b
            ? ""
            : (b.state ? b.state.GetType().Name : "-") + "|"
            + (b.visualBoy && b.visualBoy.state ? b.visualBoy.state.GetType().Name : "-") + "|"
            + (b.visualBoy && b.visualBoy.theme ? b.visualBoy.theme.name : "") + "|"
            + (b.facing > 0 ? "R" : "L");

        private static void Update()
        {
            if (!Session.Connected) return;
            float t = Time.realtimeSinceStartup;
            if (t < nextSend) return;
            // Paced by real time, so a paused or slowed game does not change the rate.
            nextSend = t + 0.5f;
            Boy own = SecondBoy.RealBoy;
            if (!own || GameManager.IsLoading()) return;
            var w = Session.Begin(Proto.MsgDigest);
            w.Str(Of(own));
            Session.Send(w, false);
        }

        private static void OnDigest(PacketReader r, bool reliable)
        {
            string theirs = r.Str();
            Boy b = SecondBoy.Boy;
            if (b == null || !b.isCharacterActive || b.isDead) return;
            // A copy in the Huddle, or a partner in the submarine, is not compared.
            if (b.specialBoyMode == Boy.SpecialBoyMode.Huddle || BoySync.PartnerInSub) return;
            string mine = Of(b);
            float now = Time.realtimeSinceStartup;
            // Any match clears the timer, so only an unbroken mismatch is logged.
            if (mine == theirs) { mismatchSince = 0; lastMismatch = ""; return; }
            string what = "partner " + theirs + " / copy " + mine;
            if (mismatchSince == 0 || !SameKind(what, lastMismatch))
            {
                mismatchSince = now;
                lastMismatch = what;
                return;
            }
            // Example: first seen at t=10, the same text again at 10.5 and 11.0; at 11.0 a second
            // has passed and it is logged. logged is never cleared, so that text recurring later
            // is logged again only after a different one has been.
            if (now - mismatchSince >= 1f && what != logged)
            {
                logged = what;
                Mismatches++;
                Plugin.Log.LogWarning("[Desync] " + what + " at " + b.pos3.ToString("F1") + " level " + Application.loadedLevelName
                    + " savepoint " + Savegame.GetCurrentSavepoint());
            }
        }

        // Whether two mismatches are the same one.
        private static bool SameKind(string a, string b)
        {
            return a == b;
        }

        // The copy is never an idle mind-controlled boy.
        [HarmonyPatch(typeof(Boy), "get_isMindControlledIdle")]
        private static class NotAnIdleDude
        {
            /// <summary>
            /// Only turns a true result false for the copy; every other boy keeps the game's
            /// answer.
            /// </summary>
            private static void Postfix(Boy __instance, ref bool __result)
            {
                if (__result && SecondBoy.IsSecond(__instance)) __result = false;
            }
        }
    }
}
