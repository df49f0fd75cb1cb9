/*
 * Makes the game load a changed UnityEngine.dll from memory and logs each step to a file. The
 * changed copy adds a start-up log line and an exception catch to the static constructor that
 * calls Chainloader.Initialize. BepInEx first calls Initialize, which clears the log. It then
 * calls Patch, which edits the assembly and stores its serialized bytes in unmanaged memory.
 * Finally it calls Finish, which detours mono_image_open_from_data_with_name so that Open can swap
 * those bytes in when the game opens UnityEngine.dll.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using BepInEx;
using BepInEx.Logging;
using Mono.Cecil;
using Mono.Cecil.Cil;
using MonoMod.RuntimeDetour;

namespace InsideCoop.Boot
{
    /// <summary>
    ///     Preloader patcher for UnityEngine.dll. The static constructor that calls
    ///     Chainloader.Initialize gets a log line at its start and a catch block that
    ///     logs any exception. The patched assembly is kept in memory and handed to
    ///     mono when the game opens UnityEngine.dll.
    /// </summary>
    public static class Patcher
    {
        /// <summary>The assemblies BepInEx passes to <see cref="Patch"/>.</summary>
        public static IEnumerable<string> TargetDLLs { get; } = new[] { "UnityEngine.dll" };

        private static readonly ManualLogSource Log = Logger.CreateLogSource("InsideCoop.Boot");
        /// <summary>
        /// Note and the IL injected by Patch both append to this same file, so the game-side lines
        /// and the loader-side lines end up interleaved in one log.
        /// </summary>
        private static readonly string LogFile = Path.Combine(Paths.BepInExRootPath, "InsideCoop.Boot.log");

        // ---- signature of mono's mono_image_open_from_data_with_name.

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate IntPtr OpenFromData(IntPtr data, uint len, int needCopy,
            IntPtr status, int refonly, IntPtr name);

        /// <summary>
        /// Holding the delegate in a static field keeps it reachable, so the native pointer given
        /// to the detour stays valid for the life of the process.
        /// </summary>
        private static OpenFromData hook;
        private static OpenFromData orig;
        private static NativeDetour detour;

        [DllImport("kernel32", CharSet = CharSet.Ansi)]
        private static extern IntPtr GetModuleHandle(string name);
        [DllImport("kernel32", CharSet = CharSet.Ansi)]
        private static extern IntPtr GetProcAddress(IntPtr module, string name);

        /// <summary>The bytes of UnityEngine.dll as read from disk.</summary>
        private static byte[] original;
        /// <summary>
        /// Set only by Patch and never released, because mono may read this buffer at any later
        /// time; Finish does nothing while it is zero.
        /// </summary>
        private static IntPtr patched;
        private static uint patchedLen;

        /// <summary>
        /// Each line goes to the BepInEx log and is also appended to the file with an HH:mm:ss.fff
        /// prefix; file errors are ignored so that logging never throws.
        /// </summary>
        private static void Note(string s)
        {
            Log.LogInfo(s);
            try { File.AppendAllText(LogFile, DateTime.Now.ToString("HH:mm:ss.fff") + " " + s + Environment.NewLine); }
            catch { }
        }

        /// <summary>
        ///     Start the log fresh.
        /// </summary>
        public static void Initialize()
        {
            // A missing file or a failed delete is ignored, and the log is then recreated by the
            // first append.
            try { File.Delete(LogFile); } catch { }
        }

        /// <summary>
        ///     Add a log line and an exception guard to the static constructor that calls
        ///     Chainloader.Initialize, serialize UnityEngine.dll with it, and keep the bytes.
        /// </summary>
        public static void Patch(AssemblyDefinition asm)
        {
            try
            {
                // Picks the first .cctor in the module whose IL has any operand naming
                // Chainloader.Initialize; the declaring type's name is not checked.
                var entry = asm.MainModule.Types
                    .SelectMany(t => t.Methods)
                    .FirstOrDefault(m => m.Name == ".cctor" && m.HasBody && m.Body.Instructions.Any(i =>
                        i.Operand is MethodReference r && r.Name == "Initialize" && r.DeclaringType.Name == "Chainloader"));
                // When nothing matches, the assembly is still serialized unchanged, so Finish
                // still installs the hook.
                if (entry != null)
                {
                    var il = entry.Body.GetILProcessor();
                    var first = entry.Body.Instructions[0];
                    var logAppend = asm.MainModule.ImportReference(typeof(File).GetMethod("AppendAllText", new[] { typeof(string), typeof(string) }));
                    // These three instructions go before the old first instruction, so the
                    // original body now starts at index 3.
                    il.InsertBefore(first, il.Create(OpCodes.Ldstr, LogFile));
                    il.InsertBefore(first, il.Create(OpCodes.Ldstr, "entry point runs: " + entry.DeclaringType.FullName + Environment.NewLine));
                    il.InsertBefore(first, il.Create(OpCodes.Call, logAppend));
                    var body = entry.Body;
                    // The last instruction is taken as the return; the catch block's code is
                    // inserted just before it.
                    var ret = body.Instructions[body.Instructions.Count - 1];
                    var caught = new VariableDefinition(asm.MainModule.TypeSystem.Object);
                    body.Variables.Add(caught);
                    var leave = il.Create(OpCodes.Leave, ret);
                    // The handler starts by storing the caught exception in the new object-typed
                    // local; it then appends its ToString() to the log and leaves to ret.
                    var handler = il.Create(OpCodes.Stloc, caught);
                    il.InsertBefore(ret, leave);
                    il.InsertBefore(ret, handler);
                    il.InsertBefore(ret, il.Create(OpCodes.Ldstr, LogFile));
                    il.InsertBefore(ret, il.Create(OpCodes.Ldloc, caught));
                    il.InsertBefore(ret, il.Create(OpCodes.Callvirt, asm.MainModule.ImportReference(typeof(object).GetMethod("ToString"))));
                    il.InsertBefore(ret, il.Create(OpCodes.Call, logAppend));
                    il.InsertBefore(ret, il.Create(OpCodes.Leave, ret));
                    // The try block starts at index 3, so the injected log line stays outside it,
                    // and it ends just before handler because TryEnd is exclusive.
                    body.ExceptionHandlers.Add(new ExceptionHandler(ExceptionHandlerType.Catch)
                    {
                        TryStart = body.Instructions[3],
                        TryEnd = handler,
                        HandlerStart = handler,
                        HandlerEnd = ret,
                        CatchType = asm.MainModule.ImportReference(typeof(Exception)),
                    });
                    Note("entry point: " + entry.DeclaringType.FullName);
                }
                // Any error from editing or writing lands in the outer catch; patched then stays
                // zero and Finish skips the hook.
                using (var ms = new MemoryStream())
                {
                    asm.Write(ms);
                    var bytes = ms.ToArray();
                    patched = Marshal.AllocHGlobal(bytes.Length);
                    Marshal.Copy(bytes, 0, patched, bytes.Length);
                    patchedLen = (uint)bytes.Length;
                    Note("patched UnityEngine.dll ready, " + bytes.Length + " bytes");
                }
            }
            catch (Exception e) { Note("could not serialize UnityEngine.dll: " + e); }
        }

        /// <summary>
        ///     Read the original UnityEngine.dll from disk and hook mono's
        ///     mono_image_open_from_data_with_name.
        /// </summary>
        public static void Finish()
        {
            if (patched == IntPtr.Zero) return;
            try
            {
                var path = Path.Combine(Path.GetDirectoryName(Paths.ExecutablePath), "INSIDE_Data/Managed/UnityEngine.dll");
                original = File.ReadAllBytes(path);
                // Looks up the export in the mono.dll that is already loaded; a zero address makes
                // Finish log and stop without hooking.
                var address = GetProcAddress(GetModuleHandle("mono.dll"), "mono_image_open_from_data_with_name");
                if (address == IntPtr.Zero) { Note("mono_image_open_from_data_with_name not found"); return; }
                hook = Open;
                detour = new NativeDetour(address, Marshal.GetFunctionPointerForDelegate(hook));
                // orig is a trampoline to the unhooked function, so Open can call mono without
                // re-entering itself.
                orig = detour.GenerateTrampoline<OpenFromData>();
                Note("hooked mono_image_open_from_data_with_name");
            }
            catch (Exception e) { Note("hook failed: " + e); }
        }

        /// <summary>
        ///     Give mono the patched bytes when the image being opened is UnityEngine.dll;
        ///     every other image is opened unchanged.
        /// </summary>
        private static IntPtr Open(IntPtr data, uint len, int needCopy, IntPtr status, int refonly, IntPtr name)
        {
            try
            {
                if (IsUnityEngine(data, len, name))
                {
                    Note("the game opens UnityEngine.dll from memory: giving it the patched one");
                    // needCopy is forced to 1 so that mono copies the patched buffer rather than
                    // relying on the caller's flag.
                    var image = orig(patched, patchedLen, 1, status, refonly, name);
                    // Logs -1 in place of the status when mono was given no status pointer.
                    Note("  image " + image.ToString("x") + " status " + (status == IntPtr.Zero ? -1 : Marshal.ReadInt32(status)));
                    return image;
                }
            }
            catch (Exception e) { Note(e.ToString()); }
            // Reached for other images and for any exception above, passing the caller's arguments
            // through unchanged.
            return orig(data, len, needCopy, status, refonly, name);
        }

        private static bool IsUnityEngine(IntPtr data, uint len, IntPtr name)
        {
            if (name != IntPtr.Zero)
            {
                var n = Marshal.PtrToStringAnsi(name);
                // Backslashes become slashes before the case-insensitive suffix test, so
                // "C:\Game\INSIDE_Data\Managed\UnityEngine.dll" matches.
                if (n != null && n.Replace('\\', '/').EndsWith("/UnityEngine.dll", StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            // Without a usable name, the image counts as UnityEngine.dll only if it has the same
            // length and every byte matches the copy read from disk.
            if (original == null || len != original.Length || data == IntPtr.Zero) return false;
            var candidate = new byte[len];
            Marshal.Copy(data, candidate, 0, (int)len);
            for (var i = 0; i < candidate.Length; i++)
                if (candidate[i] != original[i]) return false;
            return true;
        }
    }
}
