/*
 * Copies a native RawRecord into managed fields by byte offset. The pointer and length come from
 * the first eight bytes, four single bytes from offsets 8 to 11, and four ushorts from 16 to 22.
 * Bytes 12 to 15 are not read.
 */
using System;

public unsafe class ModelHeader
{
    public IntPtr Pointer;
    public uint Length;
    public byte Mode;
    public sbyte Offset;
    public byte Kind;
    public sbyte Slot;
    public ushort Width;
    public ushort Height;
    public ushort Depth;
    public ushort Count;

    public ModelHeader(RawRecord* record)
    {
        Pointer = new IntPtr(*(int*)record);
        Length = (uint)(*(int*)((byte*)record + 4));
        Mode = *((byte*)record+11);
        Offset = *(sbyte*)((byte*)record+8);
        Kind = *(byte*)((byte*)record+9);
        Slot = *(sbyte*)((byte*)record+10);
        Width = *(ushort*)((byte*)record + 16);
        Height = *(ushort*)((byte*)record + 18);
        Depth = *(ushort*)((byte*)record + 20);
        Count = *(ushort*)((byte*)record+22);
    }
}
