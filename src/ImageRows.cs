/// <summary>
/// Opaque 24-byte rows block from which LoadGlyphRecordByIndex reads cell and sheet sizes.
/// </summary>
[System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Size = 24)]
[System.Runtime.CompilerServices.NativeCppClass]
internal struct ImageRows
{
}
