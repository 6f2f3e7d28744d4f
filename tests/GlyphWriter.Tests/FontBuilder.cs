using System;
using System.Collections.Generic;
using System.IO;

/// <summary>
/// Writes a little-endian font resource (FINF, TGLP, CWDH, CMAP) as a user would: 16 glyphs of
/// 8 x 10 pixels on two sheets of 32 x 20 (4 cells a row, 2 rows), line feed 12, ascent 8.
/// Codes: 'A'..'G' to glyphs 1..7 (direct map), 'a'..'c' to 9..11 (table map), U+3042 to 12 and
/// Shift-JIS 0x82A0 to 13 (scan map); anything else gets the alternate glyph 0.
/// Widths: glyphs 0..7 and 8..11 from two tables (left i % 2, glyph width 6, char width 6 + i),
/// the rest the defaults (0, 5, 9).
/// </summary>
static class FontBuilder
{
    public const int SheetWidth = 32, SheetHeight = 20;

    // pixel(sheet, x, y): ARGB for format 6, else the texel as the format stores it.
    public static byte[] Build(int format, Func<int, int, int, uint> pixel, string signature = "RFNT", ushort version = 0x0104)
    {
        var blocks = new List<(string kind, byte[] body, int[] offsets)>();
        blocks.Add(("FINF", Bytes(w => { w.Write((byte)0); w.Write((sbyte)12); w.Write((ushort)0); w.Write(new byte[] { 0, 5, 9 }); w.Write((byte)1);
            w.Write(0); w.Write(0); w.Write(0); w.Write((byte)10); w.Write((byte)8); w.Write((byte)8); w.Write((byte)0); }), new[] { 8, 12, 16 }));
        // 4-bit pixels in 8 x 8 tiles, 8-bit in 8 x 4, 16-bit in 4 x 4 (32 bytes a tile); format 6 in 4 x 4 of 64
        int sheetSize = format == 0 ? 384 : SheetWidth * SheetHeight * (format == 6 ? 4 : format < 3 ? 1 : 2);
        blocks.Add(("TGLP", Bytes(w => { w.Write((byte)8); w.Write((byte)10); w.Write((byte)8); w.Write((byte)8); w.Write(sheetSize);
            w.Write((ushort)2); w.Write((ushort)format); w.Write((ushort)4); w.Write((ushort)2); w.Write((ushort)SheetWidth); w.Write((ushort)SheetHeight); w.Write(0); }), new[] { 20 }));
        blocks.Add(("CWDH", Widths(0, 7), new[] { 4 }));
        blocks.Add(("CWDH", Widths(8, 11), new int[0]));
        blocks.Add(("CMAP", Map('A', 'G', 0, w => w.Write((ushort)1)), new[] { 8 }));
        blocks.Add(("CMAP", Map('a', 'c', 1, w => { w.Write((ushort)9); w.Write((ushort)10); w.Write((ushort)11); }), new[] { 8 }));
        blocks.Add(("CMAP", Map(0x3042, 0x82A0, 2, w => { w.Write((ushort)2); w.Write((ushort)0x3042); w.Write((ushort)12); w.Write((ushort)0x82A0); w.Write((ushort)13); }), new int[0]));

        var starts = new List<int>();
        int position = 16;
        foreach (var block in blocks) { starts.Add(position); position += Align(8 + block.body.Length); }
        int imageStart = position;
        // pointers: FINF -> TGLP, first CWDH, first CMAP bodies; TGLP -> image; each table -> the next
        int[][] targets = { new[] { starts[1] + 8, starts[2] + 8, starts[4] + 8 }, new[] { imageStart }, new[] { starts[3] + 8 }, new int[0],
            new[] { starts[5] + 8 }, new[] { starts[6] + 8 }, new int[0] };
        var file = new MemoryStream();
        var writer = new BinaryWriter(file);
        writer.Write(System.Text.Encoding.ASCII.GetBytes(signature)); writer.Write((ushort)0xFEFF); writer.Write(version);
        writer.Write(imageStart + 2 * sheetSize); writer.Write((ushort)16); writer.Write((ushort)blocks.Count);
        for (int i = 0; i < blocks.Count; i++)
        {
            for (int j = 0; j < blocks[i].offsets.Length; j++)
                BitConverter.GetBytes(targets[i][j]).CopyTo(blocks[i].body, blocks[i].offsets[j]);
            writer.Write(System.Text.Encoding.ASCII.GetBytes(blocks[i].kind)); writer.Write(Align(8 + blocks[i].body.Length));
            writer.Write(blocks[i].body); writer.Write(new byte[Align(8 + blocks[i].body.Length) - 8 - blocks[i].body.Length]);
        }
        for (int sheet = 0; sheet < 2; sheet++)
        {
            var image = new byte[sheetSize];
            for (int y = 0; y < SheetHeight; y++)
                for (int x = 0; x < SheetWidth; x++)
                {
                    uint value = pixel(sheet, x, y);
                    int texel = y % 4 * 4 + x % 4, tile = y / 4 * (SheetWidth / 4) + x / 4;
                    if (format == 0)
                        image[(y / 8 * (SheetWidth / 8) + x / 8) * 32 + (y % 8 * 8 + x % 8) / 2] |= (byte)(x % 2 == 0 ? value << 4 : value);
                    else if (format < 3)
                        image[(y / 4 * (SheetWidth / 8) + x / 8) * 32 + y % 4 * 8 + x % 8] = (byte)value;
                    else if (format == 6)
                    {
                        int at = tile * 64 + texel * 2;
                        image[at] = (byte)(value >> 24); image[at + 1] = (byte)(value >> 16);
                        image[at + 32] = (byte)(value >> 8); image[at + 33] = (byte)value;
                    }
                    else
                    {
                        int at = tile * 32 + texel * 2;
                        image[at] = (byte)(value >> 8); image[at + 1] = (byte)value;
                    }
                }
            writer.Write(image);
        }
        return file.ToArray();
    }

    static int Align(int size) => (size + 3) & ~3;

    static byte[] Bytes(Action<BinaryWriter> write)
    {
        var stream = new MemoryStream();
        write(new BinaryWriter(stream));
        return stream.ToArray();
    }

    static byte[] Widths(int first, int last) => Bytes(w =>
    {
        w.Write((ushort)first); w.Write((ushort)last); w.Write(0);
        for (int i = first; i <= last; i++) { w.Write((byte)(i % 2)); w.Write((byte)6); w.Write((byte)(6 + i)); }
    });

    static byte[] Map(int first, int last, int method, Action<BinaryWriter> data) => Bytes(w =>
    {
        w.Write((ushort)first); w.Write((ushort)last); w.Write((ushort)method); w.Write((ushort)0); w.Write(0); data(w);
    });
}
