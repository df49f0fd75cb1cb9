using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace InsideCoop.Coop
{
    /// <summary>
    /// Shockwave cover reacts only to this computer's own boy: the second boy
    /// entering or leaving a cover is ignored.
    /// </summary>
    internal static class ShockwaveSync
    {
        /// <summary>Cover triggers ignore the second boy.</summary>
        [HarmonyPatch]
        private static class CoverIgnoresTheCopy
        {
            static bool Prefix(Collider __0) => !Session.Connected || !__0 || !SecondBoy.IsCopy(__0);

            static IEnumerable<MethodBase> TargetMethods()
            {
                foreach (Type type in new[] { typeof(ForcePushCover), typeof(CoverTrigger) })
                {
                    yield return AccessTools.Method(type, "OnTriggerEnter");
                    yield return AccessTools.Method(type, "OnTriggerExit");
                }
            }
        }
    }
}
