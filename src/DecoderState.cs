/// <summary>
/// Opaque 540-byte state that DecodeHuffmanPiece and DecodeWord read by byte offset.
/// </summary>
[System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Size = 540)]
[System.Runtime.CompilerServices.NativeCppClass]
internal struct DecoderState
{
}
