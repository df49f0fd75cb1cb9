/*
 * The jitter run, a world-sync test: for a number of frames each frame takes an uneven time, as a
 * busy or stalling machine gives it, and at the end one log line says how the partner's copy held
 * up meanwhile (its snaps, its largest distance from the reports and its longest command queue).
 */
using System;
using System.Threading;
using UnityEngine;
using InsideCoop.Coop;

namespace InsideCoop.Dev
{
    internal static class Jitter
    {
        private const int MaxSleepMs = 40;
        private static readonly System.Random rng = new System.Random();
        private static int left, frames, snapsBefore, longestQueue;
        private static float largestError;

        public static void Start(int n)
        {
            if (left <= 0) Plugin.OnUpdate += Frame;
            left = frames = Math.Max(1, n);
            snapsBefore = BoySync.Snaps;
            largestError = 0f;
            longestQueue = 0;
            Plugin.Log.LogInfo("[Jitter] " + frames + " frames of 0-" + MaxSleepMs + " ms extra each");
        }

        private static void Frame()
        {
            Thread.Sleep(rng.Next(0, MaxSleepMs + 1));
            largestError = Mathf.Max(largestError, BoySync.LastError);
            longestQueue = Math.Max(longestQueue, BoySync.QueueLength);
            if (--left > 0) return;
            Plugin.OnUpdate -= Frame;
            Plugin.Log.LogInfo("[Jitter] done after " + frames + " frames: the copy snapped " + (BoySync.Snaps - snapsBefore)
                + " times, largest error " + largestError.ToString("F2") + " m, longest queue " + longestQueue);
        }
    }
}
