/// <summary>
/// Opaque 28-byte font header that Load allocates zeroed and then fills.
/// </summary>
[System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Size = 28)]
[System.Runtime.CompilerServices.NativeCppClass]
internal struct ImageHeader
{
}
