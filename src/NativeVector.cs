/// <summary>
/// Opaque 92-byte writer block whose nested blocks sit at fixed offsets that ConstructContext and
/// UpdateVertexColors use.
/// </summary>
[System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Size = 92)]
[System.Runtime.CompilerServices.NativeCppClass]
internal struct NativeVector
{
    [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Size = 8)]
    [System.Runtime.CompilerServices.NativeCppClass]
    internal struct AlphaSetting
    {
    }
    /// <summary>
    /// Sits at offset 0 of the writer and is set up first.
    /// </summary>
    [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Size = 8)]
    [System.Runtime.CompilerServices.NativeCppClass]
    internal struct ColorPair
    {
    }
    /// <summary>
    /// Sits at offset 8 and holds the four vertex colors that UpdateVertexColors writes.
    /// </summary>
    [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Size = 16)]
    [System.Runtime.CompilerServices.NativeCppClass]
    internal struct ColorQuad
    {
    }
    /// <summary>
    /// Sits at offset 24 and holds the start and end colors.
    /// </summary>
    [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Size = 8)]
    [System.Runtime.CompilerServices.NativeCppClass]
    internal struct GradientPair
    {
    }
}
