/*
 * Custom boy animations across the two games. Write and Read carry one animation: which node (by
 * PathId, the same on both machines), its ragdoll fraction and its mode. Play starts it on the
 * matching boy of this game and returns the node when it started. Own sends an animation that
 * starts on this player's own boy to the partner, whose copy of him plays it.
 */
using InsideCoop.Net;
using InsideCoop.Util;
using UnityEngine;

namespace InsideCoop.Coop
{
    internal static class BoyAnims
    {
        public struct Anim
        {
            public ulong id;
            public string name;
            public float ragdollFraction;
            public Boy.AffectMode mode;
        }

        /// <summary>Set while Play starts a received animation, so that it is not sent back.</summary>
        private static bool playing;

        public static void Init()
        {
            Session.On(Proto.MsgBoyAnim, OnBoyAnim);
        }

        public static void Write(ByteWriter w, AnimNode anim, float ragdollFraction, Boy.AffectMode mode)
        {
            w.U64(BodySync.PathId(anim.transform));
            w.Str(anim.name);
            w.F32(ragdollFraction);
            w.U8((int)mode);
        }

        public static Anim Read(PacketReader r) =>
            new Anim { id = r.U64(), name = r.Str(), ragdollFraction = r.F32(), mode = (Boy.AffectMode)r.U8() };

        public static AnimNode Play(Anim a, Boy boy)
        {
            if (!boy) return null;
            AnimNode node = null;
            foreach (AnimNode n in Resources.FindObjectsOfTypeAll<AnimNode>())
                if (n.gameObject.hideFlags == HideFlags.None && BodySync.PathId(n.transform) == a.id) { node = n; break; }
            if (!node) { Plugin.Log.LogWarning("[BoyAnims] no animation " + a.name + " in this game"); return null; }
            BoyState before = boy.state;
            bool allowed = SecondBoy.AllowKill;
            playing = true;
            // The partner's game decided this animation, so the checks on the copy let it through.
            SecondBoy.AllowKill = true;
            try { BoyUtils.StartCustomAnim(boy, node, a.ragdollFraction, a.mode); }
            finally { playing = false; SecondBoy.AllowKill = allowed; }
            return boy.state != before && boy.state is BoyCustomAnimState ? node : null;
        }

        public static void Own(Boy boy, AnimNode anim, float ragdollFraction, Boy.AffectMode mode)
        {
            if (playing || !Session.Connected || !anim || !boy || SecondBoy.IsSecond(boy) || boy != SecondBoy.RealBoy) return;
            ByteWriter w = Session.Begin(Proto.MsgBoyAnim);
            w.I32(WorldSync.LoadGeneration);
            Write(w, anim, ragdollFraction, mode);
            Session.Send(w, true);
        }

        private static void OnBoyAnim(PacketReader r, bool reliable)
        {
            if (r.I32() != WorldSync.LoadGeneration) return;
            Anim a = Read(r);
            if (Play(a, SecondBoy.Boy)) Plugin.Log.LogInfo("[BoyAnims] the partner's boy plays " + a.name);
        }
    }
}
