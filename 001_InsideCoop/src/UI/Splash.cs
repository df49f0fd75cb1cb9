/*
 * Plays a one-time intro over the title screen: a full-screen background, an animated logo sheet,
 * a title uncovered left to right, and two lines that fade in. A jingle plays from memory through
 * the Windows PlaySound call. Init loads every texture and the wav from embedded resources and
 * builds the images; if that fails it sets Done at once so the mod is not held back. Update
 * animates until Done, which Overlay waits on, and afterwards shows a credit line whenever the
 * title, pause or overlay menu is up.
 */
using System;
using System.Runtime.InteropServices;
using UnityEngine;
using UnityEngine.UI;
using UnityInput = UnityEngine.Input;

namespace InsideCoop.UI
{
    // A short logo animation with a jingle over the game's title screen, then gone
    // for good. Afterwards a credit line shows while a menu is up.
    public static class Splash
    {
        /// <summary>
        /// Total length in seconds; the last 0.5 s is the fade-out.
        /// </summary>
        private const float Dur = 3.2f;
        private static readonly Color Bg = new Color32(0x15, 0x11, 0x1e, 0xff);

        /// <summary>
        /// Turns true once and never goes back.
        /// </summary>
        public static bool Done { get; private set; }

        private static Texture2D logoTex, titleTex, subTex, urlTex;
        private static byte[] wav;                     // pinned for PlaySound
        private static GCHandle wavPin;
        private static RectTransform root;
        private static RawImage bg, logo, title, sub, url;
        private static Text credit;

        // winmm PlaySound with SND_ASYNC|SND_NODEFAULT|SND_MEMORY, straight from the pinned buffer
        private const uint SND_ASYNC = 0x0001, SND_NODEFAULT = 0x0002, SND_MEMORY = 0x0004;
        /// <summary>
        /// SetLastError lets PlayJingle read the failure code with Marshal.GetLastWin32Error.
        /// </summary>
        [DllImport("winmm.dll", EntryPoint = "PlaySound", SetLastError = true)]
        private static extern bool PlaySound(IntPtr sound, IntPtr module, uint flags);

        // All assets live in the plugin dll as embedded resources.
        public static void Init()
        {
            // A missing resource throws from ReadAll and lands in the catch.
            try
            {
                logoTex  = LoadTexture("splash.logo.png", FilterMode.Bilinear);
                titleTex = LoadTexture("splash.title.png", FilterMode.Point);
                subTex   = LoadTexture("splash.sub.png", FilterMode.Point);
                urlTex   = LoadTexture("splash.url.png", FilterMode.Point);
                wav      = ReadAll("splash.splash.wav");

                root = Ui.Node("Splash", null);
                Ui.Fill(root);
                bg = Ui.Image("bg", root, Texture2D.whiteTexture, Bg);
                Ui.Fill(bg.rectTransform);
                logo  = Ui.Image("logo", root, logoTex, Color.white);
                title = Ui.Image("title", root, titleTex, Color.white);
                sub   = Ui.Image("sub", root, subTex, Color.white);
                url   = Ui.Image("url", root, urlTex, Color.white);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("splash: " + e);
                // With Done set, Animate never runs, so the half-built root is hidden here
                // instead.
                Done = true;
                if (root) root.gameObject.SetActive(false);
            }

            // Credit line: small light font, lower right, shown whenever a menu is up.
            credit = Ui.Text("Credit", null, 18, new Color(0.47f, 0.77f, 1f, 0.85f), TextAnchor.LowerRight);
            credit.text = "Sample co-op mods  ·  coopmods.example";
            Ui.Fill(credit.rectTransform, 10, 6, 12, 6);
            // Starts hidden; Update decides each frame.
            credit.gameObject.SetActive(false);
            Plugin.OnUpdate += Update;
        }

        // Reads a manifest resource of the plugin dll.
        private static byte[] ReadAll(string name)
        {
            // GetManifestResourceStream returns null for an unknown name, which is turned into an
            // exception here.
            using (var s = typeof(Splash).Assembly.GetManifestResourceStream(name))
            {
                if (s == null) throw new Exception("missing resource " + name);
                var data = new byte[s.Length];
                // Reads in a loop because Stream.Read may return fewer bytes than asked; a 0
                // return stops early.
                for (int n = 0; n < data.Length;) { int r = s.Read(data, n, data.Length - n); if (r <= 0) break; n += r; }
                return data;
            }
        }

        private static Texture2D LoadTexture(string name, FilterMode filter)
        {
            // The 2x2 size is replaced by LoadImage with the image's own size; no mipmaps.
            var t = new Texture2D(2, 2, TextureFormat.ARGB32, false);
            t.LoadImage(ReadAll(name));
            t.filterMode = filter;
            t.wrapMode = TextureWrapMode.Clamp;
            // HideAndDontSave keeps the textures out of the hierarchy and out of asset unloading.
            t.hideFlags = HideFlags.HideAndDontSave;
            return t;
        }

        /// <summary>
        /// NaN means not started (a skip early in the run moves start below zero); the first
        /// Animate call sets it.
        /// </summary>
        private static float start = float.NaN;

        // The jingle is played once from the embedded wav: SND_MEMORY with SND_ASYNC|
        // SND_NODEFAULT; the buffer stays pinned for the life of the process,
        // since the sound outlives the splash's own animation.
        private static void PlayJingle()
        {
            if (wav == null) return;
            try
            {
                // Pinned only once, even if the jingle is played again.
                if (!wavPin.IsAllocated) wavPin = GCHandle.Alloc(wav, GCHandleType.Pinned);
                bool ok = PlaySound(wavPin.AddrOfPinnedObject(), IntPtr.Zero, SND_MEMORY | SND_ASYNC | SND_NODEFAULT);
                Plugin.Log.LogInfo("splash: started, jingle " + (ok ? "playing" : "failed ("
                    + Marshal.GetLastWin32Error() + ")"));
            }
            catch (Exception e) { Plugin.Log.LogWarning("splash sound: " + e.Message); }
        }

        private static void Update()
        {
            if (!Done) Animate();

            // credit line: shown on the title screen, the game's pause menu and with
            // the overlay open; never over the animation
            credit.fontSize = Mathf.RoundToInt(18 * Ui.Scale);
            bool on = Done && (InMenus() || Overlay.Visible);
            // SetActive is called only when the state changes.
            if (credit.gameObject.activeSelf != on) credit.gameObject.SetActive(on);
        }

        // Display clock, not Time.time.
        private static void Animate()
        {
            // The start time and the jingle are set in the same frame so sound and picture line
            // up.
            if (float.IsNaN(start))
            {
                start = Time.realtimeSinceStartup;
                PlayJingle();
            }
            float t = Time.realtimeSinceStartup - start;
            // A key before the fade moves start back so t becomes 2.7 s, and the fade-out still
            // plays in full.
            if (UnityInput.anyKeyDown && t < Dur - 0.5f)
            {
                // any key skips straight to the fade-out
                start = Time.realtimeSinceStartup - (Dur - 0.5f);
                t = Dur - 0.5f;
            }

            // Hiding root also removes the background, uncovering the title screen.
            if (t >= Dur) { Done = true; root.gameObject.SetActive(false); Plugin.Log.LogInfo("splash: done"); return; }

            float W = Screen.width, H = Screen.height;
            // 1920x1080 design space letterboxed into the screen
            float s = Mathf.Min(W / 1920f, H / 1080f);
            // oy centres the design space vertically: at 1920x1200, s is 1 and oy is 60.
            float oy = (H - 1080f * s) * 0.5f;

            // out01 stays 1 until 2.7 s, then falls linearly to 0 at 3.2 s; at t = 2.95 it is 0.5.
            float out01 = t > Dur - 0.5f ? Mathf.Max(0f, (Dur - t) / 0.5f) : 1f;
            // Foreground alpha also ramps in over the first 0.35 s.
            float a = Mathf.Min(1f, t / 0.35f) * out01;
            // The background only fades out, so the title screen stays covered until the end.
            bg.color = new Color(Bg.r, Bg.g, Bg.b, out01);
            Color white = new Color(1f, 1f, 1f, a);

            // the logo: a 5x5 sheet of 25 frames at 25 fps, growing in with an ease-out
            int frame = (int)(t / 0.04f) % 25;
            // Cubic ease-out over 0.5 s takes the logo from 30% to 100% of 360 design pixels; at t
            // = 0.25 the ease is 0.875 and the size 0.9125 of 360.
            float easeOut = 1f - Mathf.Pow(1f - Mathf.Min(1f, t / 0.5f), 3f);
            float size = 360f * s * (0.3f + 0.7f * easeOut);
            // Frames run left to right, top row first: frame 7 is column 2 of row 1, giving uv x
            // 0.4 and y 0.6.
            logo.uvRect = new Rect(frame % 5 / 5f, 1f - (frame / 5 + 1) / 5f, 0.2f, 0.2f);
            logo.color = white;
            Ui.Place(logo.rectTransform, W * 0.5f - size * 0.5f, oy + 430 * s - size * 0.5f, size, size);

            // title reveal: uncovered left to right in ten steps
            int ti = (int)Mathf.Max(0f, (t - 0.45f) / 0.06f);
            float rev = Mathf.Min(1f, ti / 10f);
            float tw = titleTex.width * s, th = titleTex.height * s;
            title.enabled = ti > 0;
            // The uv width and the placed width grow together, so the uncovered part is not
            // stretched.
            title.uvRect = new Rect(0f, 0f, rev, 1f);
            title.color = white;
            Ui.Place(title.rectTransform, W * 0.5f - tw * 0.5f, oy + 640 * s, tw * rev, th);

            // The sub line appears at 1.2 s and the url line at 1.5 s, both with the shared fade
            // alpha.
            Centred(sub, subTex, oy + 800 * s, s, t > 1.2f, white);
            Centred(url, urlTex, oy + 890 * s, s, t > 1.5f, white);
        }

        private static void Centred(RawImage img, Texture2D tex, float top, float s, bool on, Color color)
        {
            img.enabled = on;
            img.color = color;
            float w = tex.width * s, h = tex.height * s;
            Ui.Place(img.rectTransform, Screen.width * 0.5f - w * 0.5f, top, w, h);
        }

        private static bool InMenus()
        {
            // Game-state queries sit in a catch, so any exception counts as no menu.
            try { return TitleManager.IsShowing() || TitleManager.IsPressStartShowing() || GameManager.IsPaused || GameEventManager.IsPauseMenu(); }
            catch { return false; }
        }
    }
}
