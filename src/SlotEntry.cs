/// <summary>
/// Opaque 32-byte element: a 24-byte glyph record followed by x and y floats.
/// </summary>
[System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Size = 32)]
[System.Runtime.CompilerServices.NativeCppClass]
internal struct SlotEntry
{
}
