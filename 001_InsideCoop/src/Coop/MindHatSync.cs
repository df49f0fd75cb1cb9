/*
 * Runs mind hat code in SecondBoy's copy context whenever it concerns the copied boy. Each patch's
 * Prefix decides that, calls Enter and sets __state. Its Finalizer calls Exit only when __state is
 * true, also when the original throws. Entering is refused when not connected or already inside a
 * copy context, so contexts never nest. CopyInput and HatTriggers pick their targets in
 * TargetMethods because each covers several methods.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace InsideCoop.Coop
{
    // The mind hat acts for the copied boy's player when the copied boy uses it:
    //
    // DefaultBoyInput getters – the copied boy's input is read in his own context.
    // MindHat.FixedUpdate     – while the copied boy holds the hat.
    // MindHat.HangOnTriggerEnter / OnTriggerEnter / OnTriggerExit
    //                         – when the collider belongs to the copied boy.
    internal static class MindHatSync
    {
        [HarmonyPatch]
        private static class CopyInput
        {
            // Entered only for the copied boy's input, and not when already inside a copy.
            private static void Prefix(DefaultBoyInput __instance, out bool __state)
            {
                // Only the DefaultBoyInput instance equal to SecondBoy.CopyInput is affected;
                // reads of the own boy's input run unchanged.
                __state = __instance == SecondBoy.CopyInput && __instance != null && !SecondBoy.InCopyContext && Session.Connected;
                if (__state) SecondBoy.Enter();
            }
            private static Exception Finalizer(Exception __exception, bool __state)
            {
                if (__state) SecondBoy.Exit();
                return __exception;
            }
            private static IEnumerable<MethodBase> TargetMethods()
            {
                // Only these six getters are wrapped; other DefaultBoyInput members are read in
                // whatever context is current.
                yield return AccessTools.PropertyGetter(typeof(DefaultBoyInput), "jump");
                yield return AccessTools.PropertyGetter(typeof(DefaultBoyInput), "rawJump");
                yield return AccessTools.PropertyGetter(typeof(DefaultBoyInput), "action");
                yield return AccessTools.PropertyGetter(typeof(DefaultBoyInput), "rawAction");
                yield return AccessTools.PropertyGetter(typeof(DefaultBoyInput), "grab");
                yield return AccessTools.PropertyGetter(typeof(DefaultBoyInput), "stick");
            }
        }

        [HarmonyPatch(typeof(MindHat), "FixedUpdate")]
        private static class HatUpdate
        {
            private static void Prefix(MindHat __instance, out bool __state)
            {
                // The hat's holder decides; while any other boy holds it, the update runs
                // unchanged.
                __state = EnterIf(SecondBoy.IsSecond(__instance.boyUsingHat_internal));
            }
            private static Exception Finalizer(Exception __exception, bool __state)
            {
                if (__state) SecondBoy.Exit();
                return __exception;
            }
        }
        [HarmonyPatch]
        private static class HatTriggers
        {
            /// <summary>
            /// Harmony binds coll by name to the original's parameter, so each of the three targets
            /// must take a parameter called coll.
            /// </summary>
            private static void Prefix(Collider coll, out bool __state)
            {
                __state = EnterIf(IsCopyCollider(coll));
            }
            private static Exception Finalizer(Exception __exception, bool __state)
            {
                if (__state) SecondBoy.Exit();
                return __exception;
            }
            private static IEnumerable<MethodBase> TargetMethods()
            {
                yield return AccessTools.Method(typeof(MindHat), "HangOnTriggerEnter");
                yield return AccessTools.Method(typeof(MindHat), "OnTriggerEnter");
                yield return AccessTools.Method(typeof(MindHat), "OnTriggerExit");
            }
        }

        // Enters the copy context for the copied boy, unless already inside one.
        private static bool EnterIf(bool copy)
        {
            if (!copy || !Session.Connected || SecondBoy.InCopyContext) return false;
            SecondBoy.Enter();
            return true;
        }
        private static bool IsCopyCollider(Collider c)
        {
            // The boy is looked up through the collider's attached rigidbody; a missing or
            // destroyed collider or rigidbody yields false.
            return c && c.attachedRigidbody && SecondBoy.IsSecond(c.attachedRigidbody.GetComponent<Boy>());
        }
    }
}
