/*
 * Owns a native text-writer context and tag processor, and forwards settings to them through
 * Module1. The constructor allocates and constructs both blocks, freeing a block and rethrowing if
 * its construction throws, then attaches the processor to the writer. The setters, the getters and
 * SetTable all act on that writer. SetTable also keeps the MeshTable so that GetTable can return
 * it.
 */
using System;

public unsafe partial class RenderContext : IDisposable
{
    ContextHandle* textWriter;
    FontHandle* tagProcessor;

    MeshTable table;
    IPlacer placer;

    public RenderContext(IPlacer placer)
    {
        ContextHandle* writerBlock = (ContextHandle*)Module1.AllocateMemory(112);

        try
        {
            // A null allocation leaves textWriter null instead of throwing, and that null reaches
            // SetTagProcessor and every later call.
            if (writerBlock != null)
                textWriter = Module1.ConstructContext(writerBlock);
            else
                textWriter = null;
        }
        catch
        {
            // Only the raw block is freed, since construction failed, and the same exception then
            // propagates to the caller.
            Module1.FreeNativeBlock(writerBlock);
            throw;
        }

        FontHandle* processorBlock = (FontHandle*)Module1.AllocateMemory(4);

        try
        {
            if (processorBlock != null)
                tagProcessor = Module1.ConstructTagProcessor(processorBlock);
            else
                tagProcessor = null;
        }
        catch
        {
            Module1.FreeNativeBlock(processorBlock);
            throw;
        }

        // Runs after both constructions, so the writer receives the processor pointer whether it
        // is null or not.
        Module1.SetTagProcessor(textWriter, tagProcessor);

        this.placer = placer;
    }

    public void SetMode(uint color)
    {
        Module1.SetDrawFlags(textWriter, color);
    }

    public void SetTable(MeshTable setIt)
    {
        Module1.SetTable((NativeVector*)textWriter, setIt.GetHandle());
        // The managed reference is used only by GetTable, while the native side holds the handle
        // from GetHandle.
        table = setIt;
    }

    public MeshTable GetTable()
    {
        return table;
    }

    public void SetSpeed(float speed)
    {
        // The speed value goes to the writer's character spacing.
        Module1.SetCharSpace(textWriter, speed);
    }

    public void SetAngle(float angle)
    {
        Module1.SetLineSpace(textWriter, angle);
    }

    public void SetScale(float scale)
    {
        Module1.SetUniformScale((NativeVector*)textWriter, scale);
    }

    public void SetPosition(float x, float y)
    {
        Module1.SetCursor((NativeVector*)textWriter, x, y);
    }

    public void SetSize(float width, float height)
    {
        Module1.SetFontSize((NativeVector*)textWriter, width, height);
    }

    public void SetPoint(float x, float y)
    {
        // Forwards x and y to Module1.SetScale, whereas SetScale here calls SetUniformScale.
        Module1.SetScale((NativeVector*)textWriter, x, y);
    }

    public float GetWidth()
    {
        return Module1.GetFontWidth((NativeVector*)textWriter);
    }

    public float GetHeight()
    {
        return Module1.GetFontHeight((NativeVector*)textWriter);
    }

    public void Release()
    {
        // Finalization is suppressed before Finalize is called directly, so the GC does not run
        // the cleanup a second time.
        GC.SuppressFinalize(this);
        Finalize();
    }

    public enum RenderFlags
    {
        FlagHigh = 0x3000,
        FlagMid = 0x2000,
        FlagLow = 0x1000,
        FlagNone = 0x0,
        FlagWide = 0x300,
        FlagNarrow = 0x200,
        FlagThin = 0x100,
        FlagDefault = 0x0,
        FlagWeight = 0x30,
        FlagTwo = 0x20,
        FlagOne = 0x10,
        FlagZero = 0x0,
        Mode3 = 0x3,
        Mode2 = 0x2,
        Mode1 = 0x1,
        Mode0 = 0x0
    }
}
