/*
 * Keeps the client's enemies in step with the host's. Both sides rescan every 1.5 s to build a
 * table of units keyed by BodySync.PathId. There is one unit for each owner script, each animated
 * child, and each animated body the owner holds in a "dude" field. Fifteen times a second the host
 * sends the units within 40 m of either boy, eight per packet. The client stores each one as a
 * target and marks its owner so Block skips that owner's per-frame methods; it then moves the body
 * in LateUpdate and blends animation weights in Update. A unit unheard for a second goes back to
 * the client's AI, and so does every unit on a level load or disconnect.
 */
using HarmonyLib;
using InsideCoop.Net;
using InsideCoop.Util;
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace InsideCoop.Coop
{
    // The host owns the enemies. It sends each nearby enemy's position, rotation, visibility,
    // velocity and playing animation states. On the client the enemy's own AI methods are skipped
    // while the host is sending for it, and the received state is blended in instead.
    internal static class EnemySync
    {
        /// <summary>
        /// Type names resolved at patch time; a name that does not resolve is dropped, so its
        /// enemies are neither scanned nor blocked.
        /// </summary>
        private static readonly string[] Owners =
        {
            "ChaserBase", "ChaseDude", "SimpleChaser",
            "Hulv",
            "SentryGun", "SentryGunAimAndShoot", "SlinkyGunSpiral",
            "GuardUnderWater", "LineupEndChase", "WaterGirl",
        };

        // The per-frame methods of the owners and of every type derived from them. Only these are
        // replaced, and only off the host while the state arrives instead.
        private static readonly string[] AiMethods = { "Update", "FixedUpdate", "LateUpdate" };

        /// <summary>
        /// One synced transform. The client finds a unit by the id the host wrote, so the id has to
        /// match on both machines; the fields from pos onward carry the latest received target
        /// between packets.
        /// </summary>
        private class Unit
        {
            public ulong id;
            public Transform t;
            public Animation anim;
            public Component owner;                       // which script runs Block for it
            public Dictionary<int, AnimationState> states; // by name hash
            public Rigidbody body;                        // set only where it is a non-kinematic rigidbody
            public float heard;                           // time of the last packet for it
            // the packet being applied
            public Vector3 pos, vel;
            public Quaternion rot;
            /// <summary>
            /// True from the first packet until Let; LateUpdate and BlendWeights skip a unit
            /// without it.
            /// </summary>
            public bool hasTarget;
            /// <summary>
            /// Target weight per state, filled by ApplyStates (zero for states the host did not
            /// list), approached by BlendWeights and cleared by Let.
            /// </summary>
            public readonly Dictionary<AnimationState, float> weights = new Dictionary<AnimationState, float>();
        }

        /// <summary>
        /// Filled once by Patch and read by every Scan.
        /// </summary>
        private static readonly List<Type> ownerTypes = new List<Type>();
        /// <summary>
        /// Rebuilt from scratch by each Scan, so units of destroyed objects drop out within
        /// ScanInterval.
        /// </summary>
        private static readonly Dictionary<ulong, Unit> units = new Dictionary<ulong, Unit>();
        private static readonly Dictionary<Component, float> ownerHeard = new Dictionary<Component, float>(); // which owners are driven by the host
        /// <summary>
        /// Scratch list reused by Send so each send does not allocate.
        /// </summary>
        private static readonly List<Unit> near = new List<Unit>();
        public static bool Enabled = true;
        public static int Known { get { return units.Count; } }
        public static int Following { get; private set; } // units followed during the last blend pass

        private const float SendInterval = 1f / 15f;
        private const float ScanInterval = 1.5f;
        private const float Radius = 40f;
        /// <summary>
        /// Example: last packet at 10.0 s keeps the unit followed until 11.0 s.
        /// </summary>
        private const float FollowFor = 1f;           // silence after which the enemy is the client's again
        /// <summary>
        /// Twenty nearby units go out as packets of 8, 8 and 4.
        /// </summary>
        private const int MaxPerPacket = 8;
        /// <summary>
        /// Caps the states per unit on write, and also sizes the client's incoming buffer.
        /// </summary>
        private const int MaxStates = 6;
        /// <summary>
        /// Beyond 3 m from the goal the client jumps instead of easing.
        /// </summary>
        private const float SnapDistance = 3f;

        /// <summary>
        /// Both start at zero, so the first Update scans (and on the host sends) at once.
        /// </summary>
        private static float nextSend, nextScan;

        // ------------------------------------------------------------------------- startup

        public static void Init()
        {
            Session.On(Proto.MsgEnemies, OnEnemies);
            Plugin.OnUpdate += Update;
            Plugin.OnLateUpdate += LateUpdate;
            // After a load nextScan is zeroed so the next Update rescans the new level, and every
            // unit is handed back to the client's AI.
            GameManager.loadFinished += delegate { nextScan = 0; Release(); };
            Session.OnDisconnected += Release;
        }

        public static void Patch(Harmony h)
        {
            foreach (string n in Owners)
            {
                Type t = AccessTools.TypeByName(n);
                if (t != null) ownerTypes.Add(t);
            }

            // A prefix returning false skips the original method; Priority.First puts Block ahead
            // of other prefixes on the same method.
            var block = new HarmonyMethod(typeof(EnemySync), nameof(Block)) { priority = Priority.First };

            int patched = 0;
            // Walk all types once, not once per owner: the owners share one assembly.
            var done = new HashSet<MethodInfo>();
            var asms = new HashSet<Assembly>();
            foreach (Type o in ownerTypes) asms.Add(o.Assembly);
            foreach (Assembly a in asms)
            {
                foreach (Type t in a.GetTypes())
                {
                    // Keeps the owners and every type derived from them in the owners' assemblies.
                    if (!ownerTypes.Exists(o => o.IsAssignableFrom(t))) continue;
                    foreach (string name in AiMethods)
                    {
                        // DeclaredOnly with no parameters: each override is patched on its own
                        // type, and an inherited method only once, on the type that declares it.
                        MethodInfo m = t.GetMethod(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly,
                                                   null, Type.EmptyTypes, null);
                        // done stops a method from being patched twice.
                        if (m == null || m.IsAbstract || m.IsStatic || !done.Add(m)) continue;
                        h.Patch(m, block);
                        patched++;
                    }
                }
            }
            Plugin.Log.LogInfo("[EnemySync] " + patched + " enemy AI methods follow the host in the client's game");
        }

        // Skip the owner's AI off the host while the host is driving it.
        private static bool Block(Component __instance)
        {
            // A false result skips the AI method for as long as the host keeps sending for this
            // owner.
            return !FollowsHost(__instance);
        }

        // True while this owner is running off the host's state instead of its own AI.
        public static bool FollowsHost(Component c)
        {
            // Never on the host or while disconnected, and false for a destroyed component.
            if (!Enabled || !Session.IsClient || !Session.Connected || !c) return false;
            // Per owner: one the host stops sending goes free as soon as its last packet is old.
            float heard;
            // Example: last packet at 10.0 s and now 10.8 s gives 0.8 < 1, so the AI stays off; at
            // 11.1 s it runs again.
            return ownerHeard.TryGetValue(c, out heard)
                && Time.realtimeSinceStartup - heard < FollowFor;
        }

        // ------------------------------------------------------------------------- host

        private static void Update()
        {
            if (!Enabled) return;
            // Nothing is scanned, sent or blended during a load.
            if (!Session.Connected || GameManager.IsLoading()) return;

            float now = Time.realtimeSinceStartup;
            // Both sides scan, because the client needs the same table to look up incoming ids.
            if (now >= nextScan) { nextScan = now + ScanInterval; Scan(); }

            if (Session.IsHost && now >= nextSend) { nextSend = now + SendInterval; Send(); }
            // Weights are blended here each frame, while positions are moved in LateUpdate.
            if (Session.IsClient) BlendWeights();
        }

        private static void Scan()
        {
            // Old units are kept aside so that a unit whose id and transform survive keeps its
            // received target, heard time and weights.
            var old = new Dictionary<ulong, Unit>(units);
            units.Clear();

            foreach (Type t in ownerTypes)
                foreach (UnityEngine.Object o in Resources.FindObjectsOfTypeAll(t))
                {
                    Component c = o as Component;
                    if (!c || c.gameObject.hideFlags != HideFlags.None) continue;
                    bool live = c.gameObject.activeInHierarchy;
                    // Inactive objects are kept only when their root's name starts with "#"; a
                    // kept one can be switched on by OnEnemies from the host's visible flag.
                    if (!live && !c.transform.root.name.StartsWith("#")) continue;
                    // The second boy's copies are not enemies.
                    if (SecondBoy.IsCopy(c)) continue;

                    // The owner's own transform is a unit even without an Animation, so its
                    // position still syncs.
                    AddUnit(c, c.transform, null, old);

                    // Includes inactive children; AddUnit ignores an id already in the table, so a
                    // transform reached twice is added once.
                    foreach (Animation a in c.GetComponentsInChildren<Animation>(true))
                        AddUnit(c, a.transform, a, old);

                    // Bodies the owner holds in a "dude" field outside its own hierarchy.
                    foreach (FieldInfo f in c.GetType().GetFields(BindingFlags.Public | BindingFlags.NonPublic |
                                                                  BindingFlags.Instance))
                    {
                        // Any instance field whose name contains "dude" in any case, holding a
                        // GameObject or a Transform.
                        if (f.Name.IndexOf("dude", StringComparison.OrdinalIgnoreCase) < 0) continue;
                        Transform d = null;
                        object v = f.GetValue(c);
                        GameObject dgo = v as GameObject;
                        if (dgo) d = dgo.transform; else d = v as Transform;
                        // Bodies inside the owner's hierarchy were already covered by the loop
                        // above.
                        if (!d || d.IsChildOf(c.transform)) continue;
                        foreach (Animation a in d.GetComponentsInChildren<Animation>(true))
                            AddUnit(c, a.transform, a, old);
                    }
                }
        }

        private static void AddUnit(Component owner, Transform t, Animation anim, Dictionary<ulong, Unit> old)
        {
            // Of two transforms that give the same id, only the first added is kept.
            ulong id = BodySync.PathId(t);
            if (units.ContainsKey(id)) return;

            Unit u;
            // A previous unit is reused only when it still points at the same transform; otherwise
            // its received state is dropped.
            if (!old.TryGetValue(id, out u) || u.t != t) u = new Unit { id = id, t = t };
            u.owner = owner;
            u.anim = anim ? anim : t.GetComponent<Animation>();

            // States are listed again on every scan, keyed by name hash; the same hashes go on the
            // wire and are matched on the client.
            u.states = new Dictionary<int, AnimationState>();
            if (u.anim)
                foreach (AnimationState s in u.anim)
                    if (s != null) u.states[s.name.GetHashCode()] = s;

            // The body is looked up once per unit and then kept; Write and LateUpdate check
            // isKinematic again.
            if (u.body == null)
            {
                Rigidbody rb = t.GetComponent<Rigidbody>();
                if (rb && !rb.isKinematic) u.body = rb;
            }
            units[id] = u;
        }

        // ------------------------------------------------------------------------- host: state out

        private static void Send()
        {
            // Without the first boy, distances are measured from the origin; without the second,
            // both distances use the first boy.
            Vector3 p1 = ScriptGlobals.boy ? ScriptGlobals.boy.pos3 : Vector3.zero;
            Vector3 p2 = SecondBoy.Boy ? SecondBoy.Boy.pos3 : p1;

            near.Clear();
            foreach (Unit u in units.Values)
            {
                if (!u.t || !u.owner) continue;
                Vector3 p = u.t.position;
                // Kept within 40 m of either boy, compared squared against 1600.
                if (Mathf.Min((p - p1).sqrMagnitude, (p - p2).sqrMagnitude) > Radius * Radius) continue;
                near.Add(u);
            }

            for (int i = 0; i < near.Count; i += MaxPerPacket)
            {
                int n = Mathf.Min(MaxPerPacket, near.Count - i);
                ByteWriter w = Session.Begin(Proto.MsgEnemies);
                // The load generation lets the client drop packets sent for another load.
                w.I32(WorldSync.LoadGeneration);
                w.U8(n);
                for (int k = 0; k < n; k++) Write(w, near[i + k]);
                Session.Send(w, false);
            }
        }

        /// <summary>
        /// Scratch list reused by Write for each unit.
        /// </summary>
        private static readonly List<AnimationState> playing = new List<AnimationState>();

        private static void Write(ByteWriter w, Unit u)
        {
            w.U64(u.id);
            w.Vec3(u.t.position);
            w.Quat(u.t.rotation);

            // Only a non-kinematic body's velocity is sent; otherwise the client estimates
            // velocity from position changes.
            bool mounted = u.body && !u.body.isKinematic;
            // low bit: the object is active; second bit: a velocity follows
            w.U8((u.t.gameObject.activeSelf ? 1 : 0) | (mounted ? 2 : 0));
            if (mounted) w.Vec3(u.body.velocity);

            playing.Clear();
            // A disabled Animation sends no states, which the client applies as every state fading
            // to zero.
            if (u.anim && u.anim.enabled)
                foreach (AnimationState s in u.states.Values)
                    if (s && s.enabled && s.weight > 0.002f) playing.Add(s);

            // heaviest states first, so the cap drops the lightest
            playing.Sort((a, b) => b.weight.CompareTo(a.weight));

            // With nine states playing, the three lightest are left out and the client fades them
            // toward zero.
            int n = Mathf.Min(MaxStates, playing.Count);
            w.U8(n);
            for (int i = 0; i < n; i++)
            {
                AnimationState s = playing[i];
                w.I32(s.name.GetHashCode());
                w.F32(s.time);
                // Weight packed into one byte: 0.5 becomes 128 and reads back as about 0.502.
                w.U8(Mathf.Clamp(Mathf.RoundToInt(s.weight * 255f), 0, 255));
                w.F32(s.speed);
                w.U8(Mathf.Clamp(s.layer, 0, 255));
            }
        }

        // ------------------------------------------------------------------------- client in

        private struct StateIn
        {
            public int hash;
            public float time, weight, speed;
            public int layer;
        }
        /// <summary>
        /// Holds one unit's states at a time; ApplyStates reads it right after it is filled.
        /// </summary>
        private static readonly StateIn[] incoming = new StateIn[MaxStates];

        private static void OnEnemies(PacketReader r, bool reliable)
        {
            if (!Enabled) return;
            // The generation is read first, so a packet from another load is dropped before any
            // unit is parsed.
            if (!Session.IsClient || r.I32() != WorldSync.LoadGeneration || GameManager.IsLoading()) return;

            int n = r.U8();
            float now = Time.realtimeSinceStartup;
            for (int i = 0; i < n; i++)
            {
                ulong id = r.U64();
                Vector3 pos = r.Vec3();
                Quaternion rot = r.Quat();
                int flags = r.U8();
                bool visible = (flags & 1) != 0;
                Vector3 vel = (flags & 2) != 0 ? r.Vec3() : Vector3.zero;

                int ns = r.U8();
                // Every state is read, even past the buffer, so the reader stays aligned for the
                // next unit.
                for (int k = 0; k < ns; k++)
                {
                    StateIn st = new StateIn { hash = r.I32(), time = r.F32(), weight = r.U8() / 255f,
                                               speed = r.F32(), layer = r.U8() };
                    if (k < incoming.Length) incoming[k] = st;
                }
                ns = Mathf.Min(ns, incoming.Length);

                Unit u;
                // Unknown or destroyed units are skipped only after their bytes are read, so the
                // rest of the packet still parses.
                if (!units.TryGetValue(id, out u) || !u.t || !u.owner) continue;

                float gap = u.heard > 0 ? now - u.heard : 0;
                // The packet's velocity wins; otherwise it is derived from the last target, only
                // for gaps between 1 ms and 0.5 s: 0.5 m over 0.1 s gives 5 m/s.
                if ((flags & 2) != 0) u.vel = vel;
                else if (u.hasTarget && gap > 0.001f && gap < 0.5f) u.vel = (pos - u.pos) / gap;
                else u.vel = Vector3.zero;

                u.pos = pos; u.rot = rot; u.hasTarget = true;
                u.heard = now;
                // Marks the owner as host-driven, which makes Block skip its AI.
                ownerHeard[u.owner] = now;
                if (u.t.gameObject.activeSelf != visible) u.t.gameObject.SetActive(visible);

                ApplyStates(u, ns);
            }
        }

        private static void ApplyStates(Unit u, int ns)
        {
            if (!u.anim) return;
            // The host's animation plays even where the client's Animation was disabled.
            if (!u.anim.enabled) u.anim.enabled = true;

            // the state is half a round trip old when it arrives
            float lead = Session.Rtt * 0.5f;

            // Every known state is visited; one the host did not list gets target weight zero and
            // fades out in BlendWeights.
            foreach (AnimationState s in u.states.Values)
            {
                if (!s) continue;
                int idx = -1;
                int hash = s.name.GetHashCode();
                for (int i = 0; i < ns; i++) if (incoming[i].hash == hash) { idx = i; break; }

                if (idx < 0) { u.weights[s] = 0; continue; }
                StateIn st = incoming[idx];

                // Example: time 1.0, speed 1 and a 100 ms round trip give 1.05.
                float target = st.time + st.speed * lead;
                // A newly started state jumps straight to the target time and fades in from zero
                // weight.
                if (!s.enabled) { s.enabled = true; s.weight = 0; s.time = target; }
                else
                {
                    // A length under 0.01 is treated as one second, so Repeat never gets a zero
                    // period.
                    float len = s.length > 0.01f ? s.length : 1f;
                    // Looping states wrap the difference into ±half a length: with length 2, time
                    // 1.95 and target 0.05, d is 0.1, not -1.9, and no jump is made.
                    float d = s.wrapMode == WrapMode.Loop
                            ? Mathf.Repeat(target - s.time + len * 0.5f, len) - len * 0.5f
                            : target - s.time;
                    // only a drift past the tolerance is corrected
                    if (Mathf.Abs(d) > 0.12f) s.time = target;
                }
                // Speed and layer are taken as sent in every packet.
                s.speed = st.speed;
                s.layer = st.layer;
                u.weights[s] = st.weight;
            }
        }

        // weights blend toward their targets
        private static void BlendWeights()
        {
            // Each frame covers 20×deltaTime of the remaining way, about a third at 60 fps;
            // clamped so a long frame lands on the target.
            float step = Mathf.Clamp01(Time.deltaTime * 20f);
            float now = Time.realtimeSinceStartup;
            Following = 0;

            foreach (Unit u in units.Values)
            {
                if (!u.hasTarget || now - u.heard > FollowFor || !u.anim) continue;
                Following++;

                foreach (KeyValuePair<AnimationState, float> e in u.weights)
                {
                    AnimationState s = e.Key;
                    if (!s) continue;                         // states can be destroyed between frames
                    s.weight = Mathf.Lerp(s.weight, e.Value, step);
                    // A state faded below 0.01 with a zero target is disabled so it stops
                    // contributing.
                    if (e.Value <= 0 && s.weight < 0.01f && s.enabled)
                    {
                        s.enabled = false;
                        s.weight = 0;
                    }
                }
            }
        }

        // ------------------------------------------------------------------------- client: the body

        private static void LateUpdate()
        {
            if (!Enabled) return;
            if (!Session.IsClient || !Session.Connected) return;

            float now = Time.realtimeSinceStartup;
            // About 0.23 of the remaining way per frame at 60 fps.
            float rate = Mathf.Clamp01(Time.deltaTime * 14f);

            foreach (Unit u in units.Values)
            {
                if (!u.hasTarget || !u.t) continue;
                float age = now - u.heard;
                // silent past a second: the host has stopped sending it
                if (age > FollowFor) { Let(u); continue; }

                // Extrapolated by the packet's age plus half the round trip, capped at 0.25 s: 2
                // m/s with 0.1 s age and 0.05 s lead puts the goal 0.3 m ahead.
                Vector3 goal = u.pos + u.vel * Mathf.Min(age + Session.Rtt * 0.5f, 0.25f);

                // A non-kinematic body is steered through physics: a 0.5 m gap adds 3 m/s to the
                // received velocity.
                if (u.body && !u.body.isKinematic)
                {
                    Vector3 gap = goal - u.body.position;
                    if (gap.sqrMagnitude > SnapDistance * SnapDistance) { u.body.position = goal; u.body.rotation = u.rot; u.body.velocity = u.vel; }
                    else { u.body.velocity = u.vel + gap * 6f; u.body.MoveRotation(Quaternion.Slerp(u.body.rotation, u.rot, rate)); }
                }
                else
                {
                    // Other transforms are set directly: snapped beyond 3 m, eased otherwise.
                    if ((u.t.position - goal).sqrMagnitude > SnapDistance * SnapDistance) { u.t.position = goal; u.t.rotation = u.rot; }
                    else { u.t.position = Vector3.Lerp(u.t.position, goal, rate); u.t.rotation = Quaternion.Slerp(u.t.rotation, u.rot, rate); }
                }
            }
        }

        /// <summary>
        /// Drops the target so LateUpdate and BlendWeights stop touching the unit; ownerHeard is
        /// left alone, and FollowsHost frees the owner by age.
        /// </summary>
        private static void Let(Unit u)
        {
            u.hasTarget = false;
            u.weights.Clear();
            // the body stays where it was left; the owner's own AI moves it from here
        }

        // hands every followed enemy back to the client's own AI
        private static void Release()
        {
            foreach (Unit u in units.Values) Let(u);
            // Clearing ownerHeard unblocks every owner's AI at once, instead of after FollowFor.
            ownerHeard.Clear();
        }

        // ------------------------------------------------------------------------- /inside enemies

        public static string Describe()
        {
            // Builds a one-line summary: total and active units, units followed in the last blend
            // pass, and a count per owner type of owner transforms within 40 m of the first boy.
            int live = 0;
            Vector3 p1 = ScriptGlobals.boy ? ScriptGlobals.boy.pos3 : Vector3.zero;
            var byOwner = new SortedDictionary<string, int>();
            foreach (Unit u in units.Values)
            {
                if (!u.t || !u.t.gameObject.activeInHierarchy) continue;
                live++;
                if (!u.owner || u.t != u.owner.transform) continue; // owner bodies only, not their animated parts
                if ((u.t.position - p1).sqrMagnitude > Radius * Radius) continue;
                string name = u.owner ? u.owner.GetType().Name : "?";
                // SortedDictionary keeps the owner names in order.
                int k; byOwner[name] = byOwner.TryGetValue(name, out k) ? k + 1 : 1;
            }
            var sb = new System.Text.StringBuilder();
            // Appends entries such as " Hulvx2".
            foreach (KeyValuePair<string, int> kv in byOwner) sb.Append(" " + kv.Key + "x" + kv.Value);
            return "enemies: " + units.Count + " known (" + live + " active), following the host: " + Following + "; near:" + sb;
        }
    }
}
