/*
 * Keeps the pushable bodies of the client's game where the host's game has them. The host's game
 * owns every non-kinematic rigidbody near either boy and sends each one's position, rotation and
 * velocity fifteen times a second, found again on the client by PathId, the id of its place in
 * the hierarchy, which is the same on both machines. The client steers each body toward the host's
 * and snaps one that is too far off, counting both. Describe, Nudge and Nearest serve the
 * developer commands.
 */
using System.Collections.Generic;
using System.Text;
using InsideCoop.Net;
using InsideCoop.Util;
using UnityEngine;

namespace InsideCoop.Coop
{
    internal static class BodySync
    {
        public static bool Enabled = true;
        /// <summary>Bodies of the host's last packet that this game has too.</summary>
        public static int Known { get; private set; }
        public static int Corrected { get; private set; }
        public static int Snapped { get; private set; }

        private const float SendInterval = 1f / 15f;
        private const float Radius = 20f;
        private const float SnapDistance = 2f;
        private const float Tolerance = 0.05f;
        private const int MaxPerPacket = 16;
        private static float nextSend;

        public static void Init()
        {
            Session.On(Proto.MsgBodies, OnBodies);
            Plugin.OnUpdate += Update;
        }

        /// <summary>FNV-1a of the names from the root down, so one path gives one id on every machine.</summary>
        public static ulong PathId(Transform t)
        {
            var path = new StringBuilder();
            for (Transform p = t; p != null; p = p.parent) path.Insert(0, "/" + p.name);
            ulong h = 14695981039346656037UL;
            foreach (char c in path.ToString()) { h ^= c; h *= 1099511628211UL; }
            return h;
        }

        /// <summary>World bodies that can be pushed: not kinematic, not part of a boy or of the copy.</summary>
        private static List<Rigidbody> Pushables()
        {
            var list = new List<Rigidbody>();
            foreach (Rigidbody rb in Object.FindObjectsOfType<Rigidbody>())
                if (!rb.isKinematic && !rb.GetComponentInParent<Boy>() && !SecondBoy.IsCopy(rb)) list.Add(rb);
            return list;
        }

        private static void Update()
        {
            if (!Enabled || !Session.IsHost || !Session.Connected || GameManager.IsLoading()) return;
            float now = Time.realtimeSinceStartup;
            if (now < nextSend) return;
            nextSend = now + SendInterval;
            Boy own = ScriptGlobals.boy, other = SecondBoy.Boy;
            var near = new List<Rigidbody>();
            foreach (Rigidbody rb in Pushables())
                if ((own && (rb.position - own.pos3).sqrMagnitude < Radius * Radius)
                    || (other && (rb.position - other.pos3).sqrMagnitude < Radius * Radius)) near.Add(rb);
            for (int i = 0; i < near.Count; i += MaxPerPacket)
            {
                int n = Mathf.Min(MaxPerPacket, near.Count - i);
                ByteWriter w = Session.Begin(Proto.MsgBodies);
                w.I32(WorldSync.LoadGeneration);
                w.U8(n);
                for (int k = 0; k < n; k++)
                {
                    Rigidbody rb = near[i + k];
                    w.U64(PathId(rb.transform));
                    w.Vec3(rb.position);
                    w.Quat(rb.rotation);
                    w.Vec3(rb.velocity);
                }
                Session.Send(w, false);
            }
        }

        private static void OnBodies(PacketReader r, bool reliable)
        {
            if (!Enabled || !Session.IsClient || r.I32() != WorldSync.LoadGeneration || GameManager.IsLoading()) return;
            var mine = new Dictionary<ulong, Rigidbody>();
            foreach (Rigidbody rb in Pushables()) mine[PathId(rb.transform)] = rb;
            int n = r.U8(), known = 0;
            for (int i = 0; i < n; i++)
            {
                ulong id = r.U64();
                Vector3 pos = r.Vec3();
                Quaternion rot = r.Quat();
                Vector3 vel = r.Vec3();
                if (!mine.TryGetValue(id, out Rigidbody rb)) continue;
                known++;
                Vector3 gap = pos - rb.position;
                if (gap.sqrMagnitude > SnapDistance * SnapDistance)
                {
                    rb.position = pos;
                    rb.rotation = rot;
                    rb.velocity = vel;
                    Snapped++;
                }
                else if (gap.sqrMagnitude > Tolerance * Tolerance)
                {
                    // Closes the gap over about a fifth of a second on top of the host's velocity.
                    rb.velocity = vel + gap * 5f;
                    rb.MoveRotation(Quaternion.Slerp(rb.rotation, rot, 0.5f));
                    Corrected++;
                }
                else rb.velocity = vel;
            }
            Known = known;
        }

        private static Rigidbody NearestBody()
        {
            Boy boy = ScriptGlobals.boy;
            if (!boy) return null;
            Rigidbody best = null;
            foreach (Rigidbody rb in Pushables())
                if (!best || (rb.position - boy.pos3).sqrMagnitude < (best.position - boy.pos3).sqrMagnitude) best = rb;
            return best;
        }

        public static string Describe(float radius)
        {
            Boy boy = ScriptGlobals.boy;
            if (!boy) return "pushables: no boy";
            var sb = new StringBuilder("pushables within " + radius + " m of " + boy.pos3.ToString("F1") + ":");
            foreach (Rigidbody rb in Pushables())
                if ((rb.position - boy.pos3).sqrMagnitude <= radius * radius)
                    sb.Append("\n  " + rb.name + " @" + rb.position.ToString("F2") + " v=" + rb.velocity.magnitude.ToString("F2") + " m=" + rb.mass);
            return sb.ToString();
        }

        public static string Nudge(float x, float y)
        {
            Rigidbody rb = NearestBody();
            if (!rb) return "nudge: no pushable";
            rb.velocity = new Vector3(x, y, 0f);
            return "nudged " + rb.name + " @" + rb.position.ToString("F2") + " to v=" + rb.velocity.ToString("F1");
        }

        public static string Nearest()
        {
            Rigidbody rb = NearestBody();
            return rb ? rb.name + " @" + rb.position.ToString("F2") : "none";
        }
    }
}
