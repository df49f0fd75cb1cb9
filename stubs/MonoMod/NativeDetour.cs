/*
 * Stand-in of MonoMod.RuntimeDetour's NativeDetour. Redirecting a native function needs the
 * game's own mono runtime, which this machine lacks; the stand-in detours nothing and says so.
 */
using System;

namespace MonoMod.RuntimeDetour
{
    public class NativeDetour
    {
        public NativeDetour(IntPtr from, IntPtr to)
        {
            throw new PlatformNotSupportedException("native detours need the game's mono runtime");
        }

        public T GenerateTrampoline<T>() where T : Delegate => throw new PlatformNotSupportedException();
    }
}
