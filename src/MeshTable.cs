/*
 * Holds a native image header pointer and copies its row table into managed entries. ReadEntries
 * gets font's row block from Module1, reads count, stride and base address at fixed offsets, and
 * copies each stride-sized row into its own array. GetHandle passes the same pointer on as a table
 * handle.
 */
using System;

public unsafe partial class MeshTable
{
    internal ImageHeader* font;
    IntPtr widthDataPointer;
    IntPtr convertedSheets;

    public MeshTable() {
        font = null;
    }

    public void Release() {
        GC.SuppressFinalize(this);
        Finalize();
    }

    public class TableEntry {
        public int Kind;
        public int Flags;
        public IntPtr Address;
        public byte[] Data;
    }

    public TableEntry[] ReadEntries()
    {
        byte* rows = (byte*)Module1.GetImageRows(font);

        // A zero count at offset 8 gives an empty array and skips the loop.
        TableEntry[] entries = new TableEntry[*(ushort*)(rows + 8)];

        int stride = *(int*)(rows + 4);
        for (int i = 0; i < entries.Length; i++)
        {
            // Row i starts stride times i bytes past the base at offset 20: with stride 64 and i
            // 2, that is base plus 128.
            byte* sheet = (byte*)(stride * i + *(int*)(rows + 20));
            entries[i] = new TableEntry();
            // Kind and Flags are read from the shared header, so every entry gets the same values.
            entries[i].Kind = *(ushort*)(rows + 16);
            entries[i].Flags = *(ushort*)(rows + 18);
            entries[i].Address = new IntPtr(sheet);
            // convert raw data to byte array
            entries[i].Data = new byte[*(int*)(rows + 4)];
            uint byteCounter = 0;
            stride = *(int*)(rows + 4);
            while (byteCounter < (uint)stride)
            {
                entries[i].Data[byteCounter] = sheet[byteCounter];
                byteCounter++;
                stride = *(int*)(rows + 4);
            }
        }
        return entries;
    }

    public unsafe NativeTableHandle* GetHandle()
    {
        return (NativeTableHandle*)font;
    }

    public enum Priority
    {
        Highest = 4,
        High = 3,
        Medium = 2,
        Low = 1,
        Lowest = 0
    }
}
