/*
 * Adds a second boy to the level, cloned from the game's own boy prefab and built under a marked
 * root object. He is woken while he briefly stands as ScriptGlobals.boy, then placed beside the
 * first boy, and his textures are recoloured. Harmony patches hook his UpdateLogic so that Enter
 * swaps in his context and input core, and a finalizer restores them. His commands come from
 * InputSource or from the local keys. Other patches keep his audio key objects unregistered and,
 * during a connected session, block his Kill unless AllowKill is set.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace InsideCoop.Coop
{
    /// <summary>
    /// A second real Boy, cloned from the game's own boy prefab, whose every
    /// step runs as if he were the player:
    ///
    ///  * input: a redirected <see cref="GameInput.Core"/>, so his step reads
    ///    the second player's input instead of yours;
    ///  * context: <see cref="Enter"/>/<see cref="Exit"/> swap
    ///    <see cref="ScriptGlobals.boy"/> and the input core around his
    ///    <c>UpdateLogic</c>.
    /// </summary>
    internal static class SecondBoy
    {
        /// <summary>
        /// Root of the spawned copy; it carries CopyMarker and is destroyed by Despawn.
        /// </summary>
        private static GameObject folder;

        /// <summary>
        /// Set by Spawn and cleared by Despawn; IsSecond compares against it, so a null Boy matches
        /// nothing.
        /// </summary>
        public static Boy Boy { get; private set; }
        public static DefaultBoyInput CopyInput { get; private set; }

        /// <summary>Supplies the second boy's input; returns false to fall back to local keys.</summary>
        public static Func<GameInput.Cmd, bool> InputSource;

        /// <summary>True for the second boy.</summary>
        public static bool IsSecond(Boy b) => b != null && b == Boy;

        /// <summary>True for the input core that drives the second boy.</summary>
        public static bool IsCore(GameInput.Core c) => c == core;
        /// <summary>
        /// Counts only his executed steps, those where Step's prefix entered his context; Despawn
        /// resets it to zero.
        /// </summary>
        public static int StepsTaken { get; private set; }

        public static void Spawn()
        {
            if (!Enabled) return;
            var main = ScriptGlobals.boy;
            if (!main) { Plugin.Log.LogWarning("[Boy2] no main boy yet"); return; }
            // Respawning replaces any existing copy rather than adding a third boy.
            if (Boy) Despawn();

            // clone the boy prefab from Resources
            var prefab = UnityEngine.Resources.Load(
                PersistentBehaviour<GameManager>.instance.boyPreprocessedPath) as GameObject;
            if (!prefab) { Plugin.Log.LogError("[Boy2] boy prefab not found"); return; }
            folder = new GameObject("InsideCoop_Boy2");
            folder.AddComponent<CopyMarker>();
            // Needs the main boy to have a parent and a grandparent; the root starts at the
            // grandparent's position.
            folder.transform.position = main.transform.parent.parent.position;
            // build him inactive, so nothing in him wakes before the folder is ready
            folder.SetActive(false);
            // Instantiate copies the prefab's inactive state, so the clone is born inactive; the
            // finally block restores the prefab even if Instantiate throws.
            prefab.SetActive(false);
            GameObject clone;
            try { clone = UnityEngine.Object.Instantiate(prefab); }
            finally { prefab.SetActive(true); }
            clone.name = prefab.name + "_2";
            // Parenting under the inactive root before activating the clone leaves it activeSelf
            // but not active in the hierarchy, so nothing in it wakes yet.
            clone.transform.parent = folder.transform;
            clone.SetActive(true);
            ScriptGlobals.boy = main; // the clone's Awake may have claimed it
            // The search includes inactive children and takes the first Boy found.
            Boy = clone.GetComponentsInChildren<Boy>(true)[0];
            CopyInput = Boy.GetComponent<DefaultBoyInput>();
            Plugin.Log.LogInfo($"[Boy2] prefab active={prefab.activeSelf} clone active={clone.activeSelf} boy={(Boy ? $"{Boy.name} activeSelf={Boy.gameObject.activeSelf} enabled={Boy.enabled}" : "null")}");

            // wake him as the current boy, with the live BoyAudio set aside
            ScriptGlobals.boy = Boy;
            try
            {
                // Activating the root is what finally wakes the clone; the copy's own BoyAudio
                // must not stay in the live slot.
                WithBoyAudioAside(() => folder.SetActive(true));
                Plugin.Log.LogInfo($"[Boy2] after activation: inHierarchy={Boy.gameObject.activeInHierarchy} playfield={Boy.playfield != null} props={Boy.properties != null} visual={Boy.visualBoy != null}");
                // These setup calls run while ScriptGlobals.boy is the copy, and the finally block
                // puts the first boy back even if one of them throws.
                BoyRunState.FindLadderState(Boy, null);
                var state = new BoyRunState(Boy, BoyRunState.State.RUN, true);
                state.GetTransition();
                Boy.SpawnExternalState(state, Boy.AffectMode.ASAP);
                Boy.PrewarmTransitions();
                Boy.SetCharacterActive(true);
                // He stands half a body height below the main boy's pos3 and 1.2 units to the
                // left; with height 1.6 that is 0.8 down.
                Boy.PlaceCharacter(main.pos3 - Vector3.up * main.properties.height * 0.5f + Vector3.left * 1.2f);
            }
            finally { ScriptGlobals.boy = main; }
            // A failed tint is only logged, so the spawned boy is kept untinted.
            try { Tint(Boy); }
            catch (Exception e) { Plugin.Log.LogWarning("[Boy2] tint failed: " + e.Message); }
            Plugin.Log.LogInfo($"[Boy2] spawned at {Boy.pos3}");
        }

        /// <summary>True for anything under our spawn root.</summary>
        public static bool IsCopy(Component c) => c && c.GetComponentInParent<CopyMarker>();

        /// <summary>
        /// Keeps a running BoyAudio in the singleton slot when it is empty,
        /// taken from the current boy's hierarchy.
        /// </summary>
        public static void KeepBoyAudio()
        {
            // Only an empty slot is filled; a live BoyAudio is never replaced.
            if (SingletonBehaviour<BoyAudio>.instance != null) return;
            var b = ScriptGlobals.boy;
            // Never takes audio from the copy or from a boy that is not character-active.
            if (!b || IsCopy(b) || !b.isCharacterActive) return; // dormant (fresh level, level change)
            // Searches from the boy's parent, so siblings count, and takes the first initialized,
            // active and enabled one.
            foreach (var a in b.transform.parent.GetComponentsInChildren<BoyAudio>())
                if (a && a.isInitialized && a.isActiveAndEnabled)
                {
                    SingletonBehaviour<BoyAudio>.instance = a;
                    return;
                }
        }

        /// <summary>
        /// Run <paramref name="a"/> with the live BoyAudio shelved, then put
        /// it back, so the copy's audio never takes over the original's slot.
        /// </summary>
        private static void WithBoyAudioAside(Action a)
        {
            var saved = BoyAudio.instance;
            // With the slot emptied, whatever the action registers can be seen as woken and then
            // discarded.
            BoyAudio.instance = null;
            try { a(); }
            finally
            {
                var woken = BoyAudio.instance;
                // Restoring in finally keeps the real audio even when the action throws.
                BoyAudio.instance = saved;
                Plugin.Log.LogInfo($"[Boy2] BoyAudio: copy woke {woken != null}, real kept {saved != null}");
            }
        }

        // ---- tint: recolour the copy's skin textures so the two boys can be
        // told apart; the originals are left untouched.
        static void Tint(Boy b)
        {
            var root = b.transform.parent;
            foreach (var mi in root.GetComponentsInChildren<MaterialInstance>(true))
            {
                // Iterates a snapshot taken before any SetTextureProperty call inside the loop.
                foreach (var tp in mi.TextureProperties.ToArray())
                {
                    var src = tp.value as Texture2D;
                    var dst = src ? Recolour(src) : null;
                    Plugin.Log.LogInfo($"[Boy2] {mi.name} texture {tp.propertyName} = {(src ? $"{src.name} {src.width}x{src.height}" : "(none)")}{(dst ? " -> recoloured" : "")}");
                    if (dst) mi.SetTextureProperty(tp, dst);
                }
            }
            foreach (var smr in root.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                var mat = smr.sharedMaterial;
                // Only materials whose name starts with CHARACTER_Boy are recoloured.
                if (!mat || !mat.name.StartsWith("CHARACTER_Boy")) continue;
                if (mat.mainTexture is not Texture2D src) continue;
                var dst = Recolour(src);
                if (!dst) continue;
                // A new material is assigned, so the shared original that the first boy uses keeps
                // its texture.
                var inst = new Material(mat);
                inst.name = mat.name + "_coop";
                inst.mainTexture = dst;
                smr.sharedMaterial = inst;
            }
        }

        /// <summary>
        /// Keyed by source texture and never cleared by Despawn, so later spawns reuse the results;
        /// null entries record textures that had no red.
        /// </summary>
        static readonly Dictionary<Texture, Texture2D> recoloured = [];

        /// <summary>A readable copy of <paramref name="src"/> with its
        /// red pixels recoloured; null when nothing changed.</summary>
        static Texture2D Recolour(Texture2D src)
        {
            if (recoloured.TryGetValue(src, out var cached)) return cached;
            // The source is copied through a temporary render target and read back, giving a
            // CPU-readable copy; the previous active target is restored afterwards.
            var rt = RenderTexture.GetTemporary(src.width, src.height, 0, RenderTextureFormat.ARGB32);
            Graphics.Blit(src, rt);
            var prev = RenderTexture.active;
            RenderTexture.active = rt;
            var rgba = new Texture2D(src.width, src.height, TextureFormat.ARGB32, src.mipmapCount > 1);
            rgba.ReadPixels(new Rect(0, 0, src.width, src.height), 0, 0);
            RenderTexture.active = prev;
            RenderTexture.ReleaseTemporary(rt);
            var px = rgba.GetPixels32();
            int changed = 0;
            for (int i = 0; i < px.Length; i++)
            {
                var c = px[i];
                // strongly red pixels shift towards cyan, keeping their shading
                if (c.r > 40 && c.r > c.g * 1.5f && c.r > c.b * 1.5f)
                {
                    px[i] = new Color32((byte)(c.b * 0.5f), (byte)Mathf.Min(255, c.g + c.r * 0.35f), (byte)Mathf.Min(255, c.r * 1.1f), c.a);
                    changed++;
                }
            }
            // A texture with no red pixels yields null, so callers keep the original texture.
            if (changed == 0) { UnityEngine.Object.Destroy(rgba); recoloured[src] = null; return null; }
            rgba.SetPixels32(px);
            // Apply(true) also rebuilds mipmaps when the copy was created with them.
            rgba.Apply(true);
            rgba.name = src.name + "_coop";
            rgba.wrapMode = src.wrapMode;
            rgba.filterMode = src.filterMode;
            recoloured[src] = rgba;
            Plugin.Log.LogInfo($"[Boy2] recoloured {src.name} {src.width}x{src.height}: {changed} pixels");
            return rgba;
        }

        public static void Despawn()
        {
            StepsTaken = 0;
            CopyInput = null;
            // Destroying the root removes the clone and all its children.
            if (folder) UnityEngine.Object.Destroy(folder);
            folder = null;
            Boy = null;
        }

        // ---- local input: keyboard and the dev P2 controller ---------------
        // IJKL = stick, U = jump, O = action.
        static bool LocalKeys(GameInput.Cmd cmd)
        {
            // Dev buttons and keys are OR-ed together; opposing keys cancel.
            var on = InsideCoop.Dev.DevInput.StepP2();
            var st = InsideCoop.Dev.DevInput.Stick(on);
            if (Input.GetKey(KeyCode.J)) st.x -= 1;
            if (Input.GetKey(KeyCode.L)) st.x += 1;
            if (Input.GetKey(KeyCode.I)) st.y += 1;
            if (Input.GetKey(KeyCode.K)) st.y -= 1;
            // Each axis is clamped, so a dev stick x of 1 plus L (2) gives 1.
            cmd.mStick = new vector2f(Mathf.Clamp(st.x, -1f, 1f), Mathf.Clamp(st.y, -1f, 1f));
            cmd.mRawJump = Input.GetKey(KeyCode.U) || (on & InsideCoop.Dev.DevInput.Btn.Jump) != 0;
            cmd.mRawAction = Input.GetKey(KeyCode.O) || (on & InsideCoop.Dev.DevInput.Btn.Action) != 0;
            return true;
        }

        /// <summary>True while the second boy is running his logic.</summary>
        public static bool InCopyContext => depth > 0;

        /// <summary>The first boy, also while the second boy's step runs.</summary>
        public static Boy RealBoy => depth > 0 ? savedBoy : ScriptGlobals.boy;

        public static bool Enabled = true;
        static readonly InputCore core = new();
        static Boy savedBoy;
        static GameInput.Core savedCore;

        /// <summary>
        /// Nesting depth; only the outermost Enter saves the context and only the matching Exit
        /// restores it.
        /// </summary>
        static int depth;

        public static void Enter()
        {
            if (depth++ > 0) return; // nested steps keep the outer context
            savedBoy = ScriptGlobals.boy;
            savedCore = GameInput.mCore;
            ScriptGlobals.boy = Boy;
            GameInput.mCore = core;
        }

        public static void Exit()
        {
            // Inner exits only decrement; the saved boy and core return when depth reaches zero.
            if (--depth > 0) return;
            ScriptGlobals.boy = savedBoy;
            GameInput.mCore = savedCore;
        }

        /// <summary>Marks the spawned copy's root; audio key objects under it
        /// are kept out of the game's global registration.</summary>
        public class CopyMarker : MonoBehaviour { }

        [HarmonyPatch(typeof(AudioKeyObject), nameof(AudioKeyObject.RegisterKeyObject))]
        static class CopyKeyIn
        {
            /// <summary>
            /// Returning false skips registration for objects under the copy's root; unregistration
            /// is skipped the same way, so the two stay paired.
            /// </summary>
            static bool Prefix(AudioKeyObject __instance) => !IsCopy(__instance);
        }

        [HarmonyPatch(typeof(AudioKeyObject), nameof(AudioKeyObject.UnRegisterKeyObject))]
        static class CopyKeyOut
        {
            static bool Prefix(AudioKeyObject __instance) => !IsCopy(__instance);
        }

        /// <summary>Feeds the second boy's command from <see cref="InputSource"/>,
        /// falling back to the local keys.</summary>
        sealed class InputCore : GameInput.Core
        {
            public override void SetRumble(float left, float right) { }
            public override void UpdateCommand(GameInput.Cmd cmd)
            {
                // Every command is reset first, so values from an earlier step never carry over
                // and he gets neutral input outside play.
                cmd.mStep = LogicManager.stepCount;
                cmd.mStick = vector2f.zero;
                cmd.mRawJump = cmd.mRawAction = false;
                if (!GameManager.IsPlaying()) return;
                // When InputSource returns true its values stand; when it is null or returns
                // false, the local keys fill the command.
                if (InputSource?.Invoke(cmd) == true) return;
                LocalKeys(cmd);
            }
        }

        // ---- death: while connected, the second boy dies only when allowed --
        public static bool AllowKill;
        [HarmonyPatch(typeof(Boy), nameof(Boy.Kill), typeof(bool))]
        static class NoLocalDeath
        {
            /// <summary>
            /// Returning false skips Kill; it runs for the first boy, when AllowKill is set, or
            /// when there is no connected session.
            /// </summary>
            static bool Prefix(Boy __instance)
                => !IsSecond(__instance) || AllowKill || !Session.Connected;
        }

        // ---- the step: his update, under his context -----------------------
        [HarmonyPatch(typeof(Boy), nameof(Boy.UpdateLogic))]
        static class Step
        {
            /// <param name="__state">true while his step runs (the finalizer's key)</param>
            static void Prefix(Boy __instance, out bool __state)
            {
                // Skipped steps leave __state false, so no Enter happens and the finalizer makes
                // no unpaired Exit.
                __state = IsSecond(__instance) && !__instance.skipThisStep;
                if (!__state) return;
                Enter();
                // Polls his input after the swap, while GameInput.mCore is his core.
                core.UpdateInput();
                StepsTaken++;
            }

            /// <summary>Leaves his context after his step, also when it threw.</summary>
            static Exception Finalizer(Exception __exception, bool __state)
            {
                // Returning the exception unchanged rethrows it after the context is restored, and
                // passes null through on success.
                if (__state) Exit();
                return __exception;
            }
        }
    }
}
