/*
 * Scripted presses for the developer commands. Press holds a named button of this player's boy for
 * a number of logic steps after a delay of logic steps; Press2 does the same for the second boy's
 * local input, which SecondBoy reads through StepP2 and Stick. While AnyKeyFrames is above zero
 * the game sees a key pressed. Init hooks the player's input core and the engine's any-key test,
 * so nothing of this runs unless the developer commands are on.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using InsideCoop.Coop;

namespace InsideCoop.Dev
{
    internal static class DevInput
    {
        [Flags]
        public enum Btn { None = 0, Left = 1, Right = 2, Up = 4, Down = 8, Jump = 16, Action = 32 }

        /// <summary>Frames during which any key counts as pressed; DevCommands.Poll counts it down.</summary>
        public static int AnyKeyFrames;

        private class Hold { public Btn btn; public int delay, steps; }
        private static readonly List<Hold> own = new List<Hold>(), second = new List<Hold>();

        public static void Init()
        {
            var h = new Harmony(Plugin.Guid + ".dev");
            h.Patch(AccessTools.PropertyGetter(typeof(Input), nameof(Input.anyKeyDown)),
                postfix: new HarmonyMethod(typeof(DevInput), nameof(AnyKey)));
            h.Patch(AccessTools.Method(typeof(GameInput.Core), nameof(GameInput.Core.UpdateCommand)),
                postfix: new HarmonyMethod(typeof(DevInput), nameof(OwnCommand)));
        }

        private static Btn Parse(string name)
        {
            if (!Enum.TryParse(name, true, out Btn b) || b == Btn.None) throw new ArgumentException("no button '" + name + "'");
            return b;
        }

        public static void Press(string name, int frames, int delay) => own.Add(new Hold { btn = Parse(name), steps = frames, delay = delay });
        public static void Press2(string name, int frames, int delay) => second.Add(new Hold { btn = Parse(name), steps = frames, delay = delay });

        /// <summary>The buttons held in this step; each hold waits out its delay, then counts down.</summary>
        private static Btn Step(List<Hold> holds)
        {
            Btn on = Btn.None;
            foreach (Hold h in holds.ToArray())
            {
                if (h.delay > 0) { h.delay--; continue; }
                on |= h.btn;
                if (--h.steps <= 0) holds.Remove(h);
            }
            return on;
        }

        public static Btn StepP2() => Step(second);

        public static Vector2 Stick(Btn b) =>
            new Vector2(((b & Btn.Right) != 0 ? 1 : 0) - ((b & Btn.Left) != 0 ? 1 : 0), ((b & Btn.Up) != 0 ? 1 : 0) - ((b & Btn.Down) != 0 ? 1 : 0));

        private static void AnyKey(ref bool __result)
        {
            if (AnyKeyFrames > 0) __result = true;
        }

        /// <summary>Adds this step's scripted buttons to the command of this player's own core.</summary>
        private static void OwnCommand(GameInput.Core __instance, GameInput.Cmd cmd)
        {
            if (own.Count == 0 || SecondBoy.IsCore(__instance)) return;
            Btn on = Step(own);
            Vector2 s = Stick(on);
            cmd.mStick = new vector2f(Mathf.Clamp(cmd.mStick.x + s.x, -1f, 1f), Mathf.Clamp(cmd.mStick.y + s.y, -1f, 1f));
            cmd.mRawJump |= (on & Btn.Jump) != 0;
            cmd.mRawAction |= (on & Btn.Action) != 0;
        }
    }
}
