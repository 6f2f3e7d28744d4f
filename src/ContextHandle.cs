/// <summary>
/// Opaque 112-byte writer block, which Measure copies whole before it lays text out.
/// </summary>
[System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Size = 112)]
[System.Runtime.CompilerServices.NativeCppClass]
internal struct ContextHandle
{
}
