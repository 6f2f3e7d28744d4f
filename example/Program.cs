/*
 * Command-line example that loads the font file named first and lists each sheet the table
 * returns. It then prints the given text through a RenderContext whose placer writes every placed
 * glyph to the console, and prints the text's width. Wrong arguments return 2, and a font that
 * fails to load returns 1.
 */
using System;
using System.IO;

// Writes a line for each glyph that the writer places.
class ConsolePlacer : IPlacer
{
    public void Place(ModelHeader header, float x, float y)
    {
        Console.WriteLine($"glyph: cell {header.Depth},{header.Count}, {header.Kind} x {header.Mode}, at {x},{y}");
    }
}

static class Program
{
    static int Main(string[] args)
    {
        if (args.Length != 2)
        {
            Console.Error.WriteLine("usage: Example FONT TEXT");
            return 2;
        }
        var table = new MeshTable();
        if (!table.Load(File.ReadAllBytes(args[0])))
        {
            Console.WriteLine($"{args[0]}: not a font that MeshTable loads");
            return 1;
        }
        foreach (var sheet in table.ReadEntries())
            Console.WriteLine($"sheet: {sheet.Kind} x {sheet.Flags}, {sheet.Data.Length} bytes");
        using (var context = new RenderContext(new ConsolePlacer()))
        {
            context.SetTable(table);
            Console.WriteLine($"width: {context.Print(args[1])}");
        }
        table.Release();
        return 0;
    }
}
