/// <summary>
/// Opaque 12-byte code map holding its range at 0 and 2 and the next map at 8.
/// </summary>
[System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Size = 12)]
[System.Runtime.CompilerServices.NativeCppClass]
internal struct CodeMap
{
}
