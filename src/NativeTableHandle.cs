/// <summary>
/// Opaque public 28-byte native value type with no managed fields.
/// </summary>
[System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Size = 28)]
[System.Runtime.CompilerServices.NativeCppClass]
public struct NativeTableHandle
{
}
