/*
 * Loads fonts built by FontBuilder into a MeshTable and reads the sheets back through ReadEntries.
 * The tests check sheet size and exact pixel content, how each texel format expands to 32-bit
 * ARGB, and that a rejected Load leaves the earlier font readable. Each test creates its own table
 * and ends with Release.
 */
using System;
using Xunit;

public class MeshTableTests
{
    /// <summary>
    /// Gives every pixel a distinct opaque colour, so a misplaced pixel fails the check: sheet 1, x
    /// 5, y 3 gives 0xFF010305.
    /// </summary>
    static uint Pattern(int sheet, int x, int y) => 0xFF000000u | (uint)sheet << 16 | (uint)y << 8 | (uint)x;

    /// <summary>
    /// Reads Data as rows of Kind pixels of 4 bytes each, so (5, 3) on a 32-wide sheet starts at
    /// byte (3 * 32 + 5) * 4 = 404.
    /// </summary>
    static uint Pixel(MeshTable.TableEntry entry, int x, int y) => BitConverter.ToUInt32(entry.Data, (y * entry.Kind + x) * 4);

    [Fact]
    public void LoadedFontSheetsReadBackPixelForPixel()
    {
        var table = new MeshTable();
        Assert.True(table.Load(FontBuilder.Build(6, Pattern)));
        var entries = table.ReadEntries();
        Assert.Equal(2, entries.Length);
        for (int sheet = 0; sheet < 2; sheet++)
        {
            Assert.Equal(32, entries[sheet].Kind);
            Assert.Equal(20, entries[sheet].Flags);
            Assert.Equal(32 * 20 * 4, entries[sheet].Data.Length);
            foreach (var (x, y) in new[] { (0, 0), (5, 3), (8, 0), (31, 19), (13, 11) })
                Assert.Equal(Pattern(sheet, x, y), Pixel(entries[sheet], x, y));
        }
        // The second sheet's pixels start exactly one 32 x 20 ARGB sheet after the first sheet's.
        Assert.Equal(32 * 20 * 4, (long)entries[1].Address - (long)entries[0].Address);
        table.Release();
    }

    [Fact]
    public void SheetFormatsExpandToArgb()
    {
        // 0: 4-bit grey; 1: 8-bit grey; 2: 4-bit grey, 4-bit alpha; 3: 8-bit alpha, 8-bit grey;
        // 4: 5-6-5; 5: top bit set 5-5-5 opaque, else 3-bit alpha and 4-4-4
        var cases = new (int format, uint texel, uint argb)[]
        {
            (0, 0xA, 0xAAAAAAAA), (1, 0x5C, 0x5C5C5C5C), (2, 0x3C, 0xCC333333), (3, 0x80FF, 0x80FFFFFF),
            (4, 0xF800, 0xFFFF0000), (4, 0x07E0, 0xFF00FF00), (4, 0x001F, 0xFF0000FF), (4, 0x8410, 0xFF838183),
            (5, 0xFC00, 0xFFFF0000), (5, 0x83E0, 0xFF00FF00), (5, 0x801F, 0xFF0000FF),
            (5, 0x7F00, 0xFFFF0000), (5, 0x30F0, 0x6D00FF00), (5, 0x000F, 0x000000FF),
        };
        foreach (var c in cases)
        {
            var table = new MeshTable();
            // Only the texel at (6, 9) is set and every other texel is 0.
            Assert.True(table.Load(FontBuilder.Build(c.format, (s, x, y) => x == 6 && y == 9 ? c.texel : 0)));
            var sheet = table.ReadEntries()[0];
            Assert.Equal(c.argb, Pixel(sheet, 6, 9));
            // A zero texel in format 4 has no alpha bits and decodes to opaque black, while every
            // other format decodes it to 0.
            Assert.Equal(c.format == 4 ? 0xFF000000 : 0u, Pixel(sheet, 5, 9));
            table.Release();
        }
    }

    [Fact]
    public void BadDataIsRefusedAndTheEarlierFontStays()
    {
        var table = new MeshTable();
        Assert.True(table.Load(FontBuilder.Build(6, Pattern)));
        var before = table.ReadEntries()[0].Address;
        // A changed signature, an unexpected version and a 3-byte input must all be refused.
        Assert.False(table.Load(FontBuilder.Build(6, Pattern, signature: "RFNA")));
        Assert.False(table.Load(FontBuilder.Build(6, Pattern, version: 0x0102)));
        Assert.False(table.Load(new byte[3]));
        // The unchanged address shows that the failed loads kept the first font.
        Assert.Equal(before, table.ReadEntries()[0].Address);
        Assert.True(table.Load(FontBuilder.Build(6, (s, x, y) => 0xFF123456)));
        Assert.Equal(0xFF123456, Pixel(table.ReadEntries()[1], 3, 3));
        table.Release();
        // Release leaves the font pointer null.
        unsafe { Assert.True(table.font == null); }
    }
}
