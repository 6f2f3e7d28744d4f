/*
 * Drives RenderContext over a table loaded with an all-white format 6 font, and uses a Recorder as
 * the IPlacer to capture each glyph's ModelHeader and pen position. The constructor loads the
 * table and binds it before any test prints. The tests cover glyph lookup, advance, scale,
 * alignment modes, the narrow writer called through Module1, and Release. Dispose disposes the
 * context while the table it was given is still loaded, then releases the table.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Xunit;

public class RenderContextTests : IDisposable
{
    /// <summary>
    /// Records every Place call in order, so a test can compare headers and positions glyph by
    /// glyph.
    /// </summary>
    class Recorder : IPlacer
    {
        public readonly List<(ModelHeader header, float x, float y)> Placed = new List<(ModelHeader, float, float)>();
        public void Place(ModelHeader header, float x, float y) => Placed.Add((header, x, y));
    }

    readonly MeshTable table = new MeshTable();
    readonly Recorder recorder = new Recorder();
    readonly RenderContext context;
    readonly MeshTable.TableEntry[] sheets;

    public RenderContextTests()
    {
        Assert.True(table.Load(FontBuilder.Build(6, (s, x, y) => 0xFFFFFFFF)));
        sheets = table.ReadEntries();
        context = new RenderContext(recorder);
        context.SetTable(table);
    }

    public void Dispose()
    {
        context.Dispose();
        table.Release();
    }

    /// <summary>
    /// Clears the record first, so the result holds only the glyphs of this one print.
    /// </summary>
    List<(float x, float y)> Positions(string text)
    {
        recorder.Placed.Clear();
        context.Print(text);
        return recorder.Placed.ConvertAll(p => (p.x, p.y));
    }

    [Fact]
    public void PrintHandsEachGlyphToThePlacer()
    {
        Assert.Same(table, context.GetTable());
        // Print returns the widest line: 'A' width 7 plus 'B' width 8 gives 15.
        Assert.Equal(15f, context.Print("AB\nC"));
        var placed = recorder.Placed;
        Assert.Equal(3, placed.Count);
        // 'A' glyph 1: cell (8, 0), left 1, char width 7; 'B' glyph 2: left 0, width 8; 'C' glyph 3 on the next line
        var expected = new (int cellX, int left, int width, float x, float y)[] { (8, 1, 7, 1f, 0f), (16, 0, 8, 7f, 0f), (24, 1, 9, 1f, 12f) };
        for (int i = 0; i < 3; i++)
        {
            var header = placed[i].header;
            Assert.Equal(sheets[0].Address, header.Pointer);
            Assert.Equal(6u, header.Length);
            Assert.Equal(expected[i].cellX, header.Depth);
            Assert.Equal(0, header.Count);
            Assert.Equal(expected[i].left, header.Offset);
            Assert.Equal(6, header.Kind);
            Assert.Equal(expected[i].width, header.Slot);
            Assert.Equal(10, header.Mode);
            Assert.Equal(32, header.Width);
            Assert.Equal(20, header.Height);
            Assert.Equal((expected[i].x, expected[i].y), (placed[i].x, placed[i].y));
        }
    }

    [Fact]
    public void GlyphsComeFromEachMapSheetAndWidthTable()
    {
        context.Print("Zb\u3042?");
        var placed = recorder.Placed.ConvertAll(p => p.header);
        // 'Z' and '?' no map: alternate glyph 0; 'b' table map: glyph 10 on sheet 1; U+3042 scan map: glyph 12, default widths
        var expected = new (int sheet, int cellX, int cellY, int left, int width)[] { (0, 0, 0, 0, 6), (1, 16, 0, 0, 16), (1, 0, 10, 0, 9), (0, 0, 0, 0, 6) };
        Assert.Equal(4, placed.Count);
        for (int i = 0; i < 4; i++)
        {
            Assert.Equal(sheets[expected[i].sheet].Address, placed[i].Pointer);
            Assert.Equal((expected[i].cellX, expected[i].cellY), ((int)placed[i].Depth, (int)placed[i].Count));
            Assert.Equal((expected[i].left, expected[i].width), ((int)placed[i].Offset, (int)placed[i].Slot));
        }
    }

    [Fact]
    public void PositionSpacingTabsAndLines()
    {
        context.SetPosition(100, 50);
        // SetPosition moves the pen, so 'A' lands at 100 + 1.
        Assert.Equal(new[] { (101f, 50f) }, Positions("A"));
        context.SetPosition(0, 0);
        context.SetSpeed(3);
        context.SetAngle(5);
        // B after char space 3; the tab goes to the next stop (4 x width 8) with no char space after it
        Assert.Equal(new[] { (1f, 0f), (10f, 0f), (33f, 0f), (1f, 17f) }, Positions("AB\tA\nC"));
    }

    [Fact]
    public void ScaleSizeAndPointChangeTheAdvance()
    {
        // The default size is 8 by 10.
        Assert.Equal((8f, 10f), (context.GetWidth(), context.GetHeight()));
        context.SetScale(2);
        Assert.Equal((16f, 20f), (context.GetWidth(), context.GetHeight()));
        // At scale 2 the left offset and advance double: A at 2, B at 7 * 2 = 14, and the next
        // line at 24.
        Assert.Equal(new[] { (2f, 0f), (14f, 0f), (2f, 24f) }, Positions("AB\nC"));
        context.SetSize(16, 30);
        Assert.Equal((16f, 30f), (context.GetWidth(), context.GetHeight()));
        context.SetPoint(1.5f, 0.5f);
        // 12 and 5 are 1.5 x 8 and 0.5 x 10, the default size, not the 16 and 30 set just before;
        // the printed width becomes 15 * 1.5.
        Assert.Equal((12f, 5f), (context.GetWidth(), context.GetHeight()));
        Assert.Equal(22.5f, context.Print("AB\nC"));
    }

    [Fact]
    public void ModeAlignsLinesAndMovesTheOrigin()
    {
        // "AB\nC": 15 wide, 22 high; the line "C" is 9 wide
        context.SetMode((uint)RenderContext.RenderFlags.Mode1);
        // Mode1 centres each line in the 15-wide block: C, 9 wide, shifts by 3 to x 1 + 3.
        Assert.Equal(new[] { (1f, 0f), (7f, 0f), (4f, 12f) }, Positions("AB\nC"));
        context.SetPosition(0, 0);
        context.SetMode((uint)RenderContext.RenderFlags.Mode2);
        // Mode2 right-aligns, so C shifts by 6 to x 7.
        Assert.Equal((7f, 12f), Positions("AB\nC")[2]);
        context.SetPosition(100, 100);
        context.SetMode((uint)(RenderContext.RenderFlags.FlagTwo | RenderContext.RenderFlags.FlagNarrow));
        // The origin becomes the block's bottom-right corner: x 100 - 15 + 1 = 86, y 100 - 22 =
        // 78.
        Assert.Equal(new[] { (86f, 78f), (92f, 78f), (86f, 90f) }, Positions("AB\nC"));
        context.SetPosition(100, 100);
        context.SetMode((uint)(RenderContext.RenderFlags.FlagOne | RenderContext.RenderFlags.FlagThin));
        // The block is centred on the position: x 100 - 7.5 + 1, y 100 - 11.
        Assert.Equal((93.5f, 89f), Positions("AB\nC")[0]);
        context.SetPosition(100, 100);
        context.SetMode((uint)(RenderContext.RenderFlags.FlagWide | RenderContext.RenderFlags.FlagHigh));
        // x keeps only the left offset of 1, and y moves up by 8.
        Assert.Equal((101f, 92f), Positions("AB\nC")[0]);
    }

    [Fact]
    public unsafe void NarrowWriterReadsShiftJis()
    {
        // Builds a narrow writer in a 112-byte native block and gives it the same table through
        // GetHandle.
        var writer = (NarrowContextHandle*)Module1.ConstructContext((ContextHandle*)Module1.AllocateMemory(112));
        Module1.SetTable((NativeVector*)writer, table.GetHandle());
        // The two bytes 0x82 0xA0 form one character; the array ends with a 0 terminator.
        sbyte[] text = { (sbyte)'A', unchecked((sbyte)0x82), unchecked((sbyte)0xA0), (sbyte)'\n', (sbyte)'b', 0 };
        fixed (sbyte* bytes = text)
        {
            // The width is 'A' at 7 plus 9 for the second character, and the height covers two
            // lines as in "AB\nC".
            Assert.Equal((16f, 22f), (Module1.MeasureWidth(writer, bytes), Module1.MeasureHeight(writer, bytes)));
            Assert.Equal(16f, Module1.Print(writer, bytes));
        }
        var elements = Module1.GetElements((NativeVector*)writer);
        Assert.Equal(3u, Module1.CountElements(elements));
        // 'A' glyph 1, 0x82A0 glyph 13 (sheet 1, cell x 8, y 10), 'b' glyph 10 on the next line
        var y = new[] { 0f, 0f, 12f };
        var cellX = new[] { 8, 8, 16 };
        for (uint i = 0; i < 3; i++)
        {
            // Each element is read raw: cell x is a ushort at byte 20 and y is a float at byte 28.
            byte* element = (byte*)*Module1.GetElementSlot(elements, i);
            Assert.Equal(cellX[i], *(ushort*)(element + 20));
            Assert.Equal(y[i], *(float*)(element + 28));
        }
        Module1.ClearElements((NativeVector*)writer);
        Module1.AlignCursor((ContextHandle*)writer, 1);
    }

    [Fact]
    public unsafe void ReleaseFreesTheWriter()
    {
        // the element list grows past its first storage and keeps the order
        var placed = Positions("ABCDEFGABCDEFGABCDEFG");
        Assert.Equal(21, placed.Count);
        // The 15th glyph is the third 'A', at 1 + 2 * 70, because each run of seven letters
        // advances 70.
        Assert.Equal((141f, 0f), placed[14]);
        // textWriter is private, so reflection reads the native pointer.
        var field = typeof(RenderContext).GetField("textWriter", BindingFlags.NonPublic | BindingFlags.Instance);
        Assert.True(Pointer.Unbox(field.GetValue(context)) != null);
        // Release must set textWriter to null.
        context.Release();
        Assert.True(Pointer.Unbox(field.GetValue(context)) == null);
    }
}
