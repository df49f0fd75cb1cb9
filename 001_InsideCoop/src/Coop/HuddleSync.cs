using HarmonyLib;
using UnityEngine;

namespace InsideCoop.Coop
{
    /// <summary>
    /// During the huddle both players steer one character. Per tick:
    ///   host computer:   BoySync.NewestRemote (the client's newest input)
    ///                    is added on top of the host's own input.
    ///   client computer: record the local input (BoySync.NoteLocal) and
    ///                    apply the host's input (BoySync.HostCommandInto).
    /// </summary>
    internal static class HuddleSync
    {
        /// <summary>Every computer merges the other player's input into its own core.</summary>
        [HarmonyPatch(typeof(GameInput.Core), nameof(GameInput.Core.UpdateCommand))]
        private static class HuddleInput
        {
            [HarmonyPriority(Priority.Low)]
            static void Postfix(GameInput.Core __instance, GameInput.Cmd cmd)
            {
                if (!Session.Connected || SecondBoy.IsCore(__instance)
                    || !ScriptGlobals.huddleActive || GameManager.IsLoading()) return;

                if (Session.IsHost)
                {
                    if (!BoySync.NewestRemote(out vector2f rstick, out bool rjump, out bool ract))
                        return;
                    cmd.mStick = new vector2f(Mathf.Clamp(cmd.mStick.x + rstick.x, -1f, 1f),
                                              Mathf.Clamp(cmd.mStick.y + rstick.y, -1f, 1f));
                    cmd.mRawJump |= rjump;
                    cmd.mRawAction |= ract;
                    return;
                }

                // Client: record the own input, then apply the host's.
                BoySync.NoteLocal(cmd);
                BoySync.HostCommandInto(cmd);
            }
        }
    }
}
