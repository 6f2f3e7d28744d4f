/// <summary>
/// Opaque one-byte native value type with no managed fields.
/// </summary>
[System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Size = 1)]
[System.Runtime.CompilerServices.NativeCppClass]
internal struct CheckTag
{
}
