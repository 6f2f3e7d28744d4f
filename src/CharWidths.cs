/// <summary>
/// Opaque three-byte native value type with no managed fields.
/// </summary>
[System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Size = 3)]
[System.Runtime.CompilerServices.NativeCppClass]
internal struct CharWidths
{
}
