using System.Runtime.InteropServices;

namespace InsideCoop.Util
{
    /// <summary>
    /// Reinterprets a float's bits as a uint.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    internal struct FloatBits
    {
        [FieldOffset(0)] public float F;
        [FieldOffset(0)] public uint U;
    }
}
