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

    /// <summary>
    /// The record is read as fixed offsets: a 32-bit pointer at 0, length at 4, four single bytes
    /// at 8 to 11, and four 16-bit values from 16.
    /// </summary>
    public ModelHeader(RawRecord* fromThisStruct)
    {
        IntPtr firstCharPointerTemp = new IntPtr(*(int*)fromThisStruct);
        Pointer = firstCharPointerTemp;
        Length = (uint)(*(int*)((byte*)fromThisStruct + 4));
        // Mode sits at byte 11, after Offset, Kind and Slot, even though it is declared before
        // them.
        Mode = *(byte*)((byte*)fromThisStruct+11);
        Offset = *(sbyte*)((byte*)fromThisStruct+8);
        Kind = *(byte*)((byte*)fromThisStruct+9);
        Slot = *(sbyte*)((byte*)fromThisStruct+10);
        Width = *(ushort*)((byte*)fromThisStruct + 16);
        Height = *(ushort*)((byte*)fromThisStruct + 18);
        Depth = *(ushort*)((byte*)fromThisStruct + 20);
        Count = *(ushort*)((byte*)fromThisStruct+22);
    }
}
