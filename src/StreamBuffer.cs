/// <summary>
/// Opaque 28-byte native block with three nested opaque blocks.
/// </summary>
[System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Size = 28)]
[System.Runtime.CompilerServices.NativeCppClass]
internal struct StreamBuffer
{
    /// <summary>
    /// The source from which AppendPending takes pending bytes and then consumes them.
    /// </summary>
    [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Size = 104)]
    [System.Runtime.CompilerServices.NativeCppClass]
    internal struct ReadStream
    {
    }
    /// <summary>
    /// The segment to which AppendPending appends, up to its available bytes.
    /// </summary>
    [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Size = 28)]
    [System.Runtime.CompilerServices.NativeCppClass]
    internal struct BufferSegment
    {
    }
    [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Size = 48)]
    [System.Runtime.CompilerServices.NativeCppClass]
    internal struct BlockHeader
    {
    }
}
