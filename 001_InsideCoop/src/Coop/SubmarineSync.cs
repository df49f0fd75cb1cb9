/*
 * The submarine with a boy inside. While this player's boy is hidden in a submarine, fifteen times
 * a second the submarine's place goes to the partner, and once more when he leaves it. The
 * partner's game puts its copy of him into its own copy of that submarine, found by PathId, moves
 * it where the sender's is, and lets the copy out when he gets out.
 */
using InsideCoop.Net;
using InsideCoop.Util;
using UnityEngine;

namespace InsideCoop.Coop
{
    internal static class SubmarineSync
    {
        private const float SendInterval = 1f / 15f;
        private const float SnapDistance = 2f;
        private static float nextSend;
        private static bool wasInside;
        private static ulong lastSub;

        /// <summary>True while this player's boy is hidden inside a submarine.</summary>
        public static bool OwnHidden { get { Boy b = SecondBoy.RealBoy; return b && !b.isCharacterActive && SubOf(b); } }

        private static SubmarineBoyInteraction SubOf(Boy b)
        {
            foreach (SubmarineBoyInteraction s in Object.FindObjectsOfType<SubmarineBoyInteraction>())
                if (b && s.boyInside == b) return s;
            return null;
        }

        public static void Init()
        {
            Session.On(Proto.MsgSub, OnSub);
            Plugin.OnUpdate += Update;
        }

        private static void Update()
        {
            if (!Session.Connected || GameManager.IsLoading()) { wasInside = false; return; }
            SubmarineBoyInteraction sub = OwnHidden ? SubOf(SecondBoy.RealBoy) : null;
            if (!sub && !wasInside) return;
            float now = Time.realtimeSinceStartup;
            if (sub && now < nextSend) return;
            nextSend = now + SendInterval;
            if (sub) lastSub = BodySync.PathId(sub.transform);
            ByteWriter w = Session.Begin(Proto.MsgSub);
            w.I32(WorldSync.LoadGeneration);
            w.Bool(sub);
            w.U64(lastSub);
            w.Vec3(sub ? sub.transform.position : SecondBoy.RealBoy ? SecondBoy.RealBoy.pos3 : Vector3.zero);
            // The way out must arrive; the places while inside are renewed anyway.
            Session.Send(w, !sub);
            wasInside = sub;
        }

        private static void OnSub(PacketReader r, bool reliable)
        {
            if (r.I32() != WorldSync.LoadGeneration) return;
            bool inside = r.Bool();
            ulong id = r.U64();
            Vector3 pos = r.Vec3();
            SubmarineBoyInteraction sub = null;
            // Also in a part of the level that this game has switched off: far from this player's
            // boy, the copy hidden inside no longer keeps it loaded.
            foreach (SubmarineBoyInteraction s in Resources.FindObjectsOfTypeAll<SubmarineBoyInteraction>())
                if (BodySync.PathId(s.transform) == id) sub = s;
            Boy copy = SecondBoy.Boy;
            if (!sub || !copy) return;
            if (!inside)
            {
                if (sub.boyInside != copy) return;
                sub.transform.position = pos;
                sub.LetOut();
                Plugin.Log.LogInfo("[Sub] the partner left " + sub.name);
                return;
            }
            if (!sub.boyInside && copy.isCharacterActive)
            {
                sub.TeleportBoyInside(copy);
                Plugin.Log.LogInfo("[Sub] the partner is inside " + sub.name);
            }
            Vector3 at = sub.transform.position;
            sub.transform.position = (pos - at).sqrMagnitude > SnapDistance * SnapDistance ? pos : Vector3.Lerp(at, pos, 0.5f);
            if (sub.boyInside == copy) copy.Teleport(sub.transform.position, Vector3.zero);
        }
    }
}
