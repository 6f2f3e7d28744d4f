/*
 * Prints text through the native writer, then hands each element the writer recorded to the placer
 * together with its x and y. Finalizing clears the writer's elements and frees the tag processor.
 */
using System;

public unsafe partial class RenderContext
{
    /// <summary>
    /// Lays out the text at the cursor and hands each placed glyph to the placer, in order.
    /// Returns the text's width.
    /// </summary>
    public float Print(string text)
    {
        float width;
        fixed (char* chars = text)
        {
            width = Module1.Print(textWriter, chars, text.Length);
        }
        SlotVector* elements = Module1.GetElements((NativeVector*)textWriter);
        uint count = Module1.CountElements(elements);
        for (uint i = 0; i < count; i++)
        {
            SlotEntry* element = *Module1.GetElementSlot(elements, i);
            byte* fields = (byte*)element;
            // An element starts with its 24-byte record, so its pointer also serves as the
            // record's pointer; x and y follow at 24 and 28.
            placer.Place(new ModelHeader((RawRecord*)element), *(float*)(fields + 24), *(float*)(fields + 28));
        }
        return width;
    }

    public void Dispose()
    {
        Release();
    }

    void Finalize()
    {
        if (textWriter != null)
        {
            Module1.ClearElements((NativeVector*)textWriter);
            Module1.AlignCursor(textWriter, 1);
            textWriter = null;
        }
        if (tagProcessor != null)
        {
            Module1.FreeNativeBlock(tagProcessor);
            tagProcessor = null;
        }
    }
}
