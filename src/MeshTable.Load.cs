/*
 * Copies a font resource into native memory, checks its header, and turns the offsets inside each
 * block into addresses in place. A 28-byte font header then wraps the file together with its info
 * block, and the sheet rows are converted. Finalize frees the converted rows, the file and the
 * header before a newly loaded font takes their place.
 */
using System;
using System.Runtime.InteropServices;

public unsafe partial class MeshTable
{
    /// <summary>
    /// Loads a font resource (signature RFNT, version 0x0104, little-endian). Data that fails the
    /// header check returns false and leaves the font loaded before in place.
    /// </summary>
    public bool Load(byte[] data)
    {
        // The block holds at least 16 bytes and is zeroed, so the header check always reads a full
        // header, even from shorter data.
        byte* file = (byte*)Module1.AllocateZeroed(1, (uint)Math.Max(data.Length, 16));
        Marshal.Copy(data, 0, (IntPtr)file, data.Length);
        if (!Module1.CheckFileHeader((FileHeader*)file, 1414415954u, 260, 2))
        {
            Module1.FreeNativeBlock(file);
            return false;
        }
        // The old font is freed only after the new data has passed the check.
        Finalize();
        ImageOffset* info = null;
        // Offset 12 of the header holds the first block's position and offset 14 the block count.
        // Each block starts with a tag, has its size at +4 and its body at +8.
        byte* block = file + *(ushort*)(file + 12);
        for (int i = 0; i < *(ushort*)(file + 14); i++)
        {
            byte* body = block + 8;
            switch (*(uint*)block)
            {
                case 1179535686u:
                    info = (ImageOffset*)body;
                    Module1.RelocatePointer((ImageRows**)(body + 8), file);
                    Relocate(body + 12, file);
                    Relocate(body + 16, file);
                    break;
                case 1347176276u:
                    Module1.RelocatePointer((byte**)(body + 20), file);
                    break;
                case 1212438339u:
                    Relocate(body + 4, file);
                    break;
                case 1346456899u:
                    Relocate(body + 8, file);
                    break;
            }
            // The size at +4 includes the 8-byte head, because the next block is found from this
            // block's start.
            block += *(int*)(block + 4);
        }
        byte* fields = (byte*)Module1.AllocateZeroed(1, 28);
        ImageHeader* font = (ImageHeader*)fields;
        Module1.AttachData(font, file, info);
        fields[8] = ((byte*)info)[21];
        fields[9] = ((byte*)info)[20];
        fields[10] = ((byte*)info)[22];
        convertedSheets = (IntPtr)Module1.ConvertImageRows(Module1.GetImageRows(font));
        this.font = font;
        return true;
    }

    // A table or map offset of 0 means none.
    static void Relocate(byte* field, void* file)
    {
        if (*(int*)field != 0)
        {
            Module1.RelocatePointer((byte**)field, file);
        }
    }

    /// <summary>
    /// Frees the converted sheets, the detached resource and the header block, then nulls both
    /// fields, so a second call does nothing.
    /// </summary>
    void Finalize()
    {
        if (font != null)
        {
            Module1.FreeNativeBlock((void*)convertedSheets);
            Module1.FreeNativeBlock(Module1.DetachResource((ResourceFont*)font));
            Module1.FreeNativeBlock(font);
            convertedSheets = IntPtr.Zero;
            font = null;
        }
    }
}
