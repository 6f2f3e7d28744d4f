/// <summary>
/// Opaque two-byte native value type with no managed fields.
/// </summary>
[System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Size = 2)]
[System.Runtime.CompilerServices.NativeCppClass]
internal struct CodeMapScan
{
}
