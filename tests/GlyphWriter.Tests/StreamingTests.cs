/*
 * Exercises the native Huffman decoder and the stream buffer through Module1. Decoding a stream in
 * one call, or feeding it in pieces of any size, must give the same bytes. A segment must move its
 * pending bytes into the reader's buffer and report what is left. Native blocks come from
 * AllocateMemory and go back through FreeNativeBlock.
 */
using System;
using Xunit;

public unsafe class StreamingTests
{
    // A stream as DecodeHuffman reads it: header (type 0x24, 4-bit symbols; size 0x40000 bytes in
    // bytes 1 to 3), a tree of two leaves (bit 0: symbol 3, bit 1: symbol 10), then 32-bit words,
    // more of them than the size needs: decoding stops at the size.
    static byte[] HuffmanStream()
    {
        // 4 header bytes, 4 tree bytes, then 0x90000 bytes of words.
        var stream = new byte[4 + 4 + 0x90000];
        // With bytes 1 and 2 left at 0, the size bytes read 0x040000.
        stream[0] = 0x24; stream[3] = 4;
        stream[4] = 1; stream[5] = 0xC0; stream[6] = 3; stream[7] = 10;
        // Filler gives varied bits, so both leaves get used.
        for (int i = 8; i < stream.Length; i++) stream[i] = (byte)(i * 37 + i / 5);
        return stream;
    }

    static byte[] Feed(byte[] stream, int piece)
    {
        var output = new byte[0x240000];
        var state = (DecoderState*)Module1.AllocateMemory(540);
        fixed (byte* target = output, source = stream)
        {
            Module1.InitializeDecoder(state, target);
            // The state keeps the decode position between calls, so pieces of 1 or 3 bytes must go
            // in order.
            for (int offset = 0; offset < stream.Length; offset += piece)
                Module1.DecodeHuffmanPiece(state, source + offset, (uint)Math.Min(piece, stream.Length - offset));
        }
        Module1.FreeNativeBlock(state);
        return output;
    }

    [Fact]
    public void HuffmanPiecesDecodeLikeTheWholeStream()
    {
        var stream = HuffmanStream();
        var whole = new byte[0x240000];
        fixed (byte* source = stream, target = whole)
            Module1.DecodeHuffman(source, target);
        // Each output byte packs two 4-bit symbols from {3, 10}, so only these four values can
        // appear.
        Assert.All(new ArraySegment<byte>(whole, 0, 0x40000), b => Assert.Contains(b, new byte[] { 0x33, 0x3A, 0xA3, 0xAA }));
        // Nothing is written past the declared size.
        Assert.Equal(0x40000, Array.FindLastIndex(whole, b => b != 0) + 1);
        Assert.Equal(whole, Feed(stream, stream.Length));
        Assert.Equal(whole, Feed(stream, 3));
        Assert.Equal(whole, Feed(stream, 1));
    }

    [Fact]
    public void SegmentMovesPendingBytesAndReportsTheRest()
    {
        byte* buffer = (byte*)Module1.AllocateMemory(1024);
        byte* data = (byte*)Module1.AllocateMemory(16);
        for (int i = 0; i < 16; i++) data[i] = (byte)(i + 1);
        var stream = (StreamBuffer.ReadStream*)Module1.AllocateMemory(104);
        Module1.InitializeReader(stream, buffer, 1024, null);
        var segment = Module1.GetBitBuffer(stream);
        Module1.AssignSegment(segment, data, 10);
        Module1.SetCopyState(stream, 16, 7);
        // Of the 16 bytes the copy state expects, the 10 in the segment move to the buffer and 6
        // are still pending.
        Assert.Equal(6u, Module1.AppendPending(segment, stream));
        Assert.Equal(10, (byte*)Module1.GetWritePointer(stream) - buffer);
        for (int i = 0; i < 10; i++) Assert.Equal(i + 1, buffer[i]);
        Module1.AssignSegment(segment, data + 10, 6);
        // The remaining 6 bytes complete the copy, so 0 is left and buffer[15] holds the 16th
        // byte.
        Assert.Equal(0u, Module1.AppendPending(segment, stream));
        Assert.Equal(16, buffer[15]);
        Assert.Equal(0u, Module1.GetAvailableBytes(segment));
        Module1.FreeNativeBlock(stream);
        Module1.FreeNativeBlock(data);
        Module1.FreeNativeBlock(buffer);
    }
}
