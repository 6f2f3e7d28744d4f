/// <summary>
/// Opaque 20-byte context that LayOut fills and passes to Tag with each control code.
/// </summary>
[System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Size = 20)]
[System.Runtime.CompilerServices.NativeCppClass]
internal struct PrintContext
{
}
