using System;

public unsafe partial class MeshTable
{
    internal ImageHeader* baseTGAFont;
    IntPtr widthDataPointer;
    IntPtr glyphDataPointer;

    public MeshTable() {
        baseTGAFont = (ImageHeader*)0;
    }

    /// <summary>
    /// Suppressing first keeps the finalizer from running a second time after this explicit call.
    /// </summary>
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
        ImageRows* glyphData = Module1.GetImageRows(baseTGAFont);
        byte* glyphBytes = (byte*)glyphData;

        // The entry count is a 16-bit value at byte 8 of the row block, so a count of zero yields
        // an empty array.
        TableEntry[] outputGlyphs = new TableEntry[*(ushort*)(glyphBytes + 8)];

        // Byte 4 holds the per-entry stride, which is also the byte length copied for each entry.
        int currentGlyphStep = *(int*)(glyphBytes + 4);
        for (int i = 0; i < outputGlyphs.Length; i++)
        {
            // Entry i starts at base plus stride times i, where the base pointer is the 32-bit
            // value at byte 20; with stride 64, entry 3 starts 192 bytes in.
            byte* glyphBitmap = (byte*)(currentGlyphStep * i + *(int*)(glyphBytes + 20));
            outputGlyphs[i] = new TableEntry();
            // Kind and Flags come from the shared header, so every entry gets the same two values.
            outputGlyphs[i].Kind = *(ushort*)(glyphBytes + 16);
            outputGlyphs[i].Flags = *(ushort*)(glyphBytes + 18);
            IntPtr cellDataPointer = new IntPtr(glyphBitmap);
            outputGlyphs[i].Address = cellDataPointer;
            // convert raw data to byte array
            outputGlyphs[i].Data = new byte[*(int*)(glyphBytes + 4)];
            uint byteCounter = 0;
            currentGlyphStep = *(int*)(glyphBytes + 4);
            // The stride is reread on each pass, so the copy length follows whatever the native
            // block holds at that moment.
            while (byteCounter < (uint)currentGlyphStep)
            {
                outputGlyphs[i].Data[byteCounter] = glyphBitmap[byteCounter];
                byteCounter++;
                currentGlyphStep = *(int*)(glyphBytes + 4);
            }
        }
        return outputGlyphs;
    }

    public unsafe NativeTableHandle* GetHandle()
    {
        return (NativeTableHandle*)(baseTGAFont);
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
