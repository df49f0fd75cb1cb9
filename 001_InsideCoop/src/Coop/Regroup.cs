/*
 * Pulls a far-behind guest to the host. When the host's Savegame.OnSavepointTrigger runs, a
 * postfix sends a reliable message with the load generation, the host boy's position and plane
 * depth. The guest's handler, registered by Init, ignores other generations. It teleports its own
 * boy there only if auto regroup is on and the boy is farther than the set distance. GoToPartner
 * reuses the same move toward the partner's current position.
 */
using HarmonyLib;
using InsideCoop.Net;
using InsideCoop.Util;
using UnityEngine;

namespace InsideCoop.Coop
{
    internal static class Regroup
    {
        public static void Init()
        {
            Session.On(Proto.MsgRegroup, OnRegroup);
        }

        // Moves the own boy next to the partner's boy.
        public static void GoToPartner()
        {
            Boy partner = SecondBoy.Boy; if (!Session.Connected || !partner || !partner.isCharacterActive) return;
            MoveOwnBoy(partner.pos3, partner.plane.posz, "went to the partner");
        }

        private static void MoveOwnBoy(Vector3 to, float z, string why)
        {
            Boy boy = ScriptGlobals.boy;
            if (!boy || !boy.isCharacterActive || boy.isDead || GameManager.IsLoading()) return;
            // The boy lands 0.6 behind the target along his own facing and 0.1 higher; facing 1 at
            // target x=10 gives x=9.4, and facing 0 counts as 1.
            Vector3 p = new Vector3(to.x - 0.6f * Mathf.Sign(boy.facing == 0 ? 1 : boy.facing), to.y + 0.1f, z);
            boy.Teleport(p, Vector3.zero);
            Plugin.Log.LogInfo("[Regroup] " + why + ": " + p.ToString("F1"));
        }

        private static void OnRegroup(PacketReader r, bool reliable)
        {
            if (r.I32() != WorldSync.LoadGeneration) return;
            if (!Plugin.CfgAutoRegroup.Value) return;
            Vector3 p = r.Vec3(); float z = r.F32();
            Boy boy = ScriptGlobals.boy; if (!boy) return;
            // Only x and y count; a difference in depth alone never triggers a move.
            float dist = Vector2.Distance(new Vector2(boy.pos3.x, boy.pos3.y), new Vector2(p.x, p.y));
            if (dist > Plugin.CfgRegroupDistance.Value)
                MoveOwnBoy(p, z, "caught up with the host's checkpoint (" + dist.ToString("F0") + " m behind)");
        }

        [HarmonyPatch(typeof(Savegame), "OnSavepointTrigger")]
        private static class HostCheckpoint
        {
            private static void Postfix()
            {
                if (!Session.IsHost || !Session.Connected) return;
                Boy boy = ScriptGlobals.boy; if (!boy) return;
                ByteWriter w = Session.Begin(Proto.MsgRegroup);
                w.I32(WorldSync.LoadGeneration);
                w.Vec3(boy.pos3);
                w.F32(boy.plane.posz);
                Session.Send(w, true);
            }
        }
    }
}
