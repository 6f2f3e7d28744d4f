/*
 * Works on native blocks by byte offset. The font helpers map a code to a glyph index and build
 * each glyph's record, and the pixel readers decode tiled sheet texels. Text output goes through
 * Write, which sizes the text with Measure on a copy of the writer and then calls LayOut once per
 * line. LayOut sends codes below 32 to Tag and stores each glyph as a 32-byte element in a
 * growable vector. DecodeHuffmanPiece feeds a stream to DecodeWord one piece at a time.
 */
using System;
using System.Collections.Generic;

internal partial class Module1
{
  internal static unsafe sbyte* narrowBuffer;
  internal static uint narrowBufferSize;
  internal static unsafe char* wideBuffer;
  internal static uint wideBufferSize;

  // Font

  internal static unsafe ImageRows* GetImageRows(ImageHeader* font)
  {
    return *(ImageRows**)((byte*)GetHeaderOffset(font) + 8);
  }

  /// <summary>
  /// Walks the code maps chained from info+16 through each map's +8 link. The first map whose
  /// inclusive range at +0 and +2 holds the code decides on its own. A result of 65535, whether
  /// from that map or from no match, is replaced by the default index at info+2.
  /// </summary>
  internal static unsafe ushort GetGlyphIndex(ImageHeader* font, ushort code)
  {
    byte* info = (byte*)GetHeaderOffset(font);
    ushort index = 65535;
    for (byte* map = *(byte**)(info + 16); map != null; map = *(byte**)(map + 8))
    {
      if (*(ushort*)map <= code && code <= *(ushort*)(map + 2))
      {
        index = FindGlyphIndex(font, (CodeMap*)map, code);
        break;
      }
    }
    if (index == 65535)
    {
      index = *(ushort*)(info + 2);
    }
    return index;
  }

  /// <summary>
  /// Fills a 24-byte record with the glyph's sheet address, its width bytes, the cell's pixel
  /// position on that sheet, and values copied from the rows block.
  /// </summary>
  internal static unsafe void LoadGlyphRecordByIndex(ChunkContext* font, RawRecord* record, ushort index)
  {
    byte* info = (byte*)GetHeaderOffset((ImageHeader*)font);
    byte* rows = (byte*)GetImageRows((ImageHeader*)font);
    byte* fields = (byte*)record;
    int cellsPerRow = *(ushort*)(rows + 12);
    int cellsPerSheet = cellsPerRow * *(ushort*)(rows + 14);
    // Example with 4 cells a row and 2 rows: index 13 is on sheet 13 / 8 = 1 in cell 5, so column
    // 1, row 1. The sheet address is rows+20 plus 1 times the sheet size at rows+4. The position
    // is column times rows[0] and row times rows[1]. A 0 at rows+12 or rows+14 makes the division
    // throw.
    int cell = index % cellsPerSheet;
    *(byte**)fields = *(byte**)(rows + 20) + index / cellsPerSheet * *(int*)(rows + 4);
    *(int*)(fields + 4) = *(ushort*)(rows + 10);
    // The width bytes default to the three at info+4. The first width table chained from info+12
    // through +4 whose range holds the index supplies them instead.
    byte* widths = info + 4;
    for (byte* table = *(byte**)(info + 12); table != null; table = *(byte**)(table + 4))
    {
      if (*(ushort*)table <= index && index <= *(ushort*)(table + 2))
      {
        widths = (byte*)GetCharWidths((ImageHeader*)font, (WidthTable*)table, index);
        break;
      }
    }
    fields[8] = widths[0];
    fields[9] = widths[1];
    fields[10] = widths[2];
    fields[11] = rows[1];
    *(ushort*)(fields + 16) = *(ushort*)(rows + 16);
    *(ushort*)(fields + 18) = *(ushort*)(rows + 18);
    *(ushort*)(fields + 20) = (ushort)(cell % cellsPerRow * rows[0]);
    *(ushort*)(fields + 22) = (ushort)(cell / cellsPerRow * rows[1]);
  }

  // Sheet formats 4 (5-6-5), 5 (5-5-5 or 3-bit alpha and 4-4-4) and 6 (8-bit channels).
  internal static unsafe uint ReadRgb565Pixel(byte* data, int x, int y, int width)
  {
    byte* source = GetTiledPixelAddress(data, x, y, width, 4, 4, 2f);
    int value = source[0] << 8 | source[1];
    return PackArgb(255, BlendChannels((byte)(value >> 11), 31), BlendChannels((byte)(value >> 5 & 63), 63), BlendChannels((byte)(value & 31), 31));
  }

  internal static unsafe uint ReadRgb5A3Pixel(byte* data, int x, int y, int width)
  {
    byte* source = GetTiledPixelAddress(data, x, y, width, 4, 4, 2f);
    int value = source[0] << 8 | source[1];
    // With the top bit set the pixel is opaque with 5 bits a channel, so 0xFFFF gives 31 for each
    // channel. With it clear there is a 3-bit alpha and 4 bits a channel, so 0x7FFF gives alpha 7
    // and 15 for each channel.
    if ((value & 32768) != 0)
    {
      return PackArgb(255, BlendChannels((byte)(value >> 10 & 31), 31), BlendChannels((byte)(value >> 5 & 31), 31), BlendChannels((byte)(value & 31), 31));
    }
    return PackArgb(BlendChannels((byte)(value >> 12 & 7), 7), BlendChannels((byte)(value >> 8 & 15), 15), BlendChannels((byte)(value >> 4 & 15), 15), BlendChannels((byte)(value & 15), 15));
  }

  internal static unsafe uint ReadRgba8Pixel(byte* data, int x, int y, int width)
  {
    // Tiles are 4 x 4 texels in 64 bytes: the first 32 bytes hold alpha-red pairs and the last 32
    // hold green-blue pairs. With width 32, x 5 and y 2, the tile is 1 and the texel is 9, so
    // bytes 82, 83, 114 and 115 are read.
    byte* tile = data + (y / 4 * (width / 4) + x / 4) * 64 + (y % 4 * 4 + x % 4) * 2;
    return PackArgb(tile[0], tile[1], tile[32], tile[33]);
  }

  // Writer

  internal static unsafe ContextHandle* ConstructContext(ContextHandle* writer)
  {
    // Gives the writer its start values: scale 1, cursor at the origin, byte 66 at 255, no fixed
    // width, no table, an empty element list, no spacing, tab width 4, no draw flags and no tag
    // processor.
    NativeVector* vector = (NativeVector*)writer;
    byte* fields = (byte*)writer;
    InitializeColorPair((NativeVector.ColorPair*)fields);
    InitializeColorQuad((NativeVector.ColorQuad*)(fields + 8));
    InitializeGradient((NativeVector.GradientPair*)(fields + 24));
    *(int*)(fields + 32) = 0;
    SetScale(vector, 1f, 1f);
    SetCursor(vector, 0f, 0f, 0f);
    SetFlags(vector, true, true);
    fields[66] = 255;
    SetFixedWidth(vector, false);
    SetFixedWidthValue(vector, 0f);
    SetTable(vector, null);
    InitializeVector(GetElements(vector));
    SetLineSpace(writer, 0f);
    SetCharSpace(writer, 0f);
    SetTabWidth(writer, 4);
    SetDrawFlags(writer, 0);
    SetTagProcessor(writer, null);
    return writer;
  }

  internal static unsafe FontHandle* ConstructTagProcessor(FontHandle* processor)
  {
    *(int*)processor = 0;
    return processor;
  }

  /// <summary>
  /// Mode 0 gives the vertex colors start, start, start, start; mode 1 gives start, end, start,
  /// end; mode 2 gives start, start, end, end; any other mode gives start, start, start, end. Byte
  /// 3 of each color is then scaled by GetAlpha over 255, so 200 with 128 becomes 100.
  /// </summary>
  internal static unsafe void UpdateVertexColors(NativeVector* writer)
  {
    byte* fields = (byte*)writer;
    int mode = GetMode(writer);
    int start = *(int*)(fields + 24);
    int end = *(int*)(fields + 28);
    int* vertices = (int*)(fields + 8);
    vertices[0] = start;
    vertices[1] = mode == 1 ? end : start;
    vertices[2] = mode == 2 ? end : start;
    vertices[3] = mode == 0 ? start : end;
    for (int index = 0; index < 4; index++)
    {
      byte* alpha = fields + 8 + index * 4 + 3;
      *alpha = (byte)(*alpha * GetAlpha(writer) / 255);
    }
  }

  internal static unsafe float GetFontHeight(NativeVector* writer)
  {
    return GetHeight((ImageHeader*)GetTable(writer)) * GetScaleY(writer);
  }

  internal static unsafe float GetFontWidth(NativeVector* writer)
  {
    return GetWidth((ImageHeader*)GetTable(writer)) * GetScaleX(writer);
  }

  internal static unsafe void SetFontSize(NativeVector* writer, float width, float height)
  {
    ImageHeader* font = (ImageHeader*)GetTable(writer);
    SetScale(writer, width / GetWidth(font), height / GetHeight(font));
  }

  /// <summary>
  /// The line feed is the signed byte at info+1, so a line feed of 12 at Y scale 1.5 with line
  /// spacing 2 gives 20.
  /// </summary>
  internal static unsafe float GetLineHeight(ContextHandle* writer)
  {
    NativeVector* vector = (NativeVector*)writer;
    sbyte lineFeed = *((sbyte*)GetHeaderOffset((ImageHeader*)GetTable(vector)) + 1);
    return lineFeed * GetScaleY(vector) + GetLineSpace(writer);
  }

  internal static unsafe float GetLineHeight(NarrowContextHandle* writer)
  {
    return GetLineHeight((ContextHandle*)writer);
  }

  /// <summary>
  /// Frees each element block, then sets the end slot at +8 back to the begin slot at +4. The
  /// storage stays allocated and the count drops to 0.
  /// </summary>
  internal static unsafe void ClearElements(NativeVector* writer)
  {
    SlotVector* elements = GetElements(writer);
    for (uint index = 0; index < CountElements(elements); index++)
    {
      FreeNativeBlock(*GetElementSlot(elements, index));
    }
    *(int*)((byte*)elements + 8) = *(int*)((byte*)elements + 4);
  }

  internal static unsafe SlotEntry** Allocate(ColorBlock* allocator, uint count)
  {
    // Keeps count * 4 within 32 bits: 1073741823 * 4 is 4294967292, and one more would wrap.
    if (count > 1073741823u)
    {
      ThrowLengthError();
    }
    return (SlotEntry**)AllocateMemory(count * 4);
  }

  internal static void ThrowLengthError()
  {
    throw new InvalidOperationException("The element list is too long.");
  }

  // Appends an element, doubling the storage when it is full.
  internal static unsafe void PushElement(SlotVector* vector, SlotEntry* element)
  {
    SlotEntry*** fields = (SlotEntry***)vector;
    // Slots 1, 2 and 3 hold the begin, end and capacity end, and end equal to capacity end means
    // the vector is full. The first push gets 8 slots. A full vector of 8 grows to 16, which
    // copies 32 bytes of pointers and frees the old storage.
    if (fields[2] == fields[3])
    {
      uint count = CountElements(vector);
      uint capacity = count == 0 ? 8 : count * 2;
      SlotEntry** storage = Allocate((ColorBlock*)vector, capacity);
      if (fields[1] != null)
      {
        CopyBlock(storage, fields[1], count * 4);
        FreeNativeBlock(fields[1]);
      }
      fields[1] = storage;
      fields[2] = storage + count;
      fields[3] = storage + capacity;
    }
    *fields[2] = element;
    fields[2] = fields[2] + 1;
  }

  internal static unsafe float PrintText(ContextHandle* writer, char* text, int length)
  {
    return Write(writer, (ushort*)text, length, false);
  }

  internal static unsafe float PrintText(NarrowContextHandle* writer, sbyte* text, int length)
  {
    ushort[] codes = ToCodes(text, length);
    fixed (ushort* first = codes)
    {
      return Write((ContextHandle*)writer, first, codes.Length, true);
    }
  }

  internal static unsafe void MeasureRect(ContextHandle* writer, FloatRect* rect, char* text, int length)
  {
    Measure(writer, rect, (ushort*)text, length, false, false);
  }

  internal static unsafe void MeasureRect(NarrowContextHandle* writer, FloatRect* rect, sbyte* text, int length)
  {
    ushort[] codes = ToCodes(text, length);
    fixed (ushort* first = codes)
    {
      Measure((ContextHandle*)writer, rect, first, codes.Length, true, false);
    }
  }

  internal static unsafe float MeasureWidth(ContextHandle* writer, char* text, int length)
  {
    FloatRect rect;
    MeasureRect(writer, &rect, text, length);
    return GetRectWidth(&rect);
  }

  internal static unsafe float MeasureWidth(NarrowContextHandle* writer, sbyte* text, int length)
  {
    FloatRect rect;
    MeasureRect(writer, &rect, text, length);
    return GetRectWidth(&rect);
  }

  internal static unsafe float MeasureHeight(ContextHandle* writer, char* text, int length)
  {
    FloatRect rect;
    MeasureRect(writer, &rect, text, length);
    return GetRectHeight(&rect);
  }

  internal static unsafe float MeasureHeight(NarrowContextHandle* writer, sbyte* text, int length)
  {
    FloatRect rect;
    MeasureRect(writer, &rect, text, length);
    return GetRectHeight(&rect);
  }

  // Shift-JIS: a lead byte and the byte after it make one code.
  internal static unsafe ushort[] ToCodes(sbyte* text, int length)
  {
    List<ushort> codes = new List<ushort>(length);
    for (int index = 0; index < length; index++)
    {
      byte lead = (byte)text[index];
      // A lead byte joins the next byte into one code, so 0x82 0xA0 becomes 0x82A0. A lead byte at
      // the end stays on its own, and other bytes stay as they are.
      codes.Add(IsLeadByte(lead) && index + 1 < length ? (ushort)(lead << 8 | (byte)text[++index]) : lead);
    }
    return codes.ToArray();
  }

  // Prints with the draw flags: places the text's box against the cursor, then aligns each line.
  internal static unsafe float Write(ContextHandle* writer, ushort* codes, int count, bool narrow)
  {
    NativeVector* vector = (NativeVector*)writer;
    FloatRect rect;
    Measure(writer, &rect, codes, count, narrow, false);
    float width = GetRectWidth(&rect);
    float height = GetRectHeight(&rect);
    float x = GetCursorX(vector);
    float y = GetCursorY(vector);
    // Under mask 48, the value 16 moves the start left by half the width and 32 by the whole
    // width; 40 wide with 16 starts 20 left of the cursor.
    if (HasDrawFlags(writer, 48, 16))
    {
      x -= width / 2;
    }
    else if (HasDrawFlags(writer, 48, 32))
    {
      x -= width;
    }
    // Under mask 768, the value 256 moves the start up by half the height, 512 by the whole
    // height, and 768 by the ascent times the Y scale.
    if (HasDrawFlags(writer, 768, 256))
    {
      y -= height / 2;
    }
    else if (HasDrawFlags(writer, 768, 512))
    {
      y -= height;
    }
    else if (HasDrawFlags(writer, 768, 768))
    {
      y -= GetAscent((ImageHeader*)GetTable(vector)) * GetScaleY(vector);
    }
    int index = 0;
    while (index < count)
    {
      float shift = 0f;
      // A non-zero value under mask 3 aligns each line inside the box. The rest of the text is
      // measured up to its first line end; the value 1 shifts by half the spare width and the
      // others by all of it. A 30-wide line in a 40-wide box with 1 shifts 5.
      if (!HasDrawFlags(writer, 3, 0))
      {
        Measure(writer, &rect, codes + index, count - index, narrow, true);
        shift = (width - GetRectWidth(&rect)) * (HasDrawFlags(writer, 3, 1) ? 0.5f : 1f);
      }
      SetCursor(vector, x + shift, y);
      // LayOut takes at least one code a call, the line end included, so the loop ends. The next
      // line starts at the y that the line end left on the cursor.
      index += LayOut(writer, codes + index, count - index, narrow, null, true);
      y = GetCursorY(vector);
    }
    return width;
  }

  // The box that the codes cover from (0, 0), laid out on a copy of the writer with no draw flags.
  internal static unsafe void Measure(ContextHandle* writer, FloatRect* rect, ushort* codes, int count, bool narrow, bool oneLine)
  {
    // The 112-byte copy takes the cursor moves, so the writer's own cursor is unchanged. The copy
    // shares the element list, but LayOut given a rect pushes no elements itself.
    ContextHandle copy;
    CopyBlock(&copy, writer, 112);
    SetCursor((NativeVector*)&copy, 0f, 0f);
    SetDrawFlags(&copy, 0);
    ClearRect(rect);
    LayOut(&copy, codes, count, narrow, rect, oneLine);
  }

  // Lays out codes from the cursor: records an element a glyph, or where rect is given grows it by
  // each glyph's and tag's box instead. With oneLine it stops after the first line's end; returns
  // the number of codes taken.
  internal static unsafe int LayOut(ContextHandle* writer, ushort* codes, int count, bool narrow, FloatRect* rect, bool oneLine)
  {
    NativeVector* vector = (NativeVector*)writer;
    PrintContext context;
    // The context holds the writer at 0, the next code's address at 4, the start x and y at 8 and
    // 12, and 0 at 16.
    byte* fields = (byte*)&context;
    *(ContextHandle**)fields = writer;
    *(float*)(fields + 8) = GetCursorX(vector);
    *(float*)(fields + 12) = GetCursorY(vector);
    *(int*)(fields + 16) = 0;
    RawRecord record;
    byte* glyph = (byte*)&record;
    FloatRect box;
    bool glyphBefore = false;
    int index = 0;
    while (index < count)
    {
      ushort code = codes[index++];
      *(ushort**)(fields + 4) = codes + index;
      if (code < 32)
      {
        int result = Tag(writer, narrow, code, &context, rect != null ? &box : null);
        // A non-zero result means a tag that acted: its box joins the rect, and no char space
        // comes before the next glyph.
        if (result != 0)
        {
          glyphBefore = false;
          if (rect != null)
          {
            Union(rect, &box);
          }
        }
        // Result 3 ends the line when oneLine is set. The index is already past that code, so the
        // returned count includes it.
        if (result == 3 && oneLine)
        {
          break;
        }
        continue;
      }
      if (glyphBefore)
      {
        MoveCursorX(vector, GetCharSpace(writer));
      }
      LoadGlyphRecord((ChunkContext*)GetTable(vector), &record, code);
      // The advance is the fixed width, or else signed byte 10 times the X scale, so 9 at scale 2
      // gives 18.
      float advance = IsFixedWidth(vector) ? GetFixedWidth(vector) : (sbyte)glyph[10] * GetScaleX(vector);
      float x = GetCursorX(vector);
      float y = GetCursorY(vector);
      if (rect != null)
      {
        Union(rect, SetRect(&box, x, y, x + advance, y + GetFontHeight(vector)));
      }
      else
      {
        // Each element is the 24-byte record followed by x, moved by signed byte 8 times the X
        // scale, and then y. A byte 8 of -1 at scale 2 puts x 2 left of the cursor.
        byte* element = (byte*)AllocateMemory(32);
        CopyBlock(element, glyph, 24);
        *(float*)(element + 24) = x + (sbyte)glyph[8] * GetScaleX(vector);
        *(float*)(element + 28) = y;
        PushElement(GetElements(vector), (SlotEntry*)element);
      }
      MoveCursorX(vector, advance);
      glyphBefore = true;
    }
    return index;
  }

  internal static unsafe int Tag(ContextHandle* writer, bool narrow, ushort code, PrintContext* context, FloatRect* box)
  {
    FontHandle* processor = GetTagProcessor(writer);
    if (narrow)
    {
      return box != null ? CalculateTagRect((NarrowFontHandle*)processor, box, code, (NarrowPrintContext*)context) : ProcessTag((NarrowFontHandle*)processor, code, (NarrowPrintContext*)context);
    }
    return box != null ? CalculateTagRect(processor, box, code, context) : ProcessTag(processor, code, context);
  }

  internal static unsafe void Union(FloatRect* rect, FloatRect* other)
  {
    float* values = (float*)rect;
    float* add = (float*)other;
    SetRect(rect, Min(values[0], add[0]), Min(values[1], add[1]), Max(values[2], add[2]), Max(values[3], add[3]));
  }

  // Streaming

  internal static unsafe uint AppendPending(StreamBuffer.BufferSegment* segment, StreamBuffer.ReadStream* stream)
  {
    // Moves as many pending bytes as the segment has room for and returns what is left; 100
    // pending with room for 60 appends 60 and returns 40.
    uint count = Min(GetPendingBytes(stream), GetAvailableBytes(segment));
    AppendSegment(segment, stream, count);
    ConsumePending(stream, count);
    return GetPendingBytes(stream);
  }

  // Decodes a piece of a stream as DecodeHuffman reads it whole; the state carries over between
  // pieces: the header bytes, the tree, an unfinished 32-bit word, node and output word.
  internal static unsafe void DecodeHuffmanPiece(DecoderState* state, void* data, uint length)
  {
    byte* fields = (byte*)state;
    byte* source = (byte*)data;
    for (uint offset = 0; offset < length; offset++)
    {
      byte value = source[offset];
      // Byte 25 counts the header bytes still due, which fill +12 low byte first. The last one
      // splits the word: the low 4 bits go to byte 24 as bits per symbol and the upper 24 bits to
      // the size left at +4. Bytes 28 00 01 00 give 8 bits and 256.
      if (fields[25] != 0)
      {
        *(uint*)(fields + 12) |= (uint)value << (4 - fields[25]) * 8;
        fields[25]--;
        if (fields[25] == 0)
        {
          uint header = *(uint*)(fields + 12);
          fields[24] = (byte)(header & 15u);
          *(int*)(fields + 4) = (int)(header >> 8);
          *(uint*)(fields + 12) = 0;
        }
        continue;
      }
      if (*(int*)(fields + 4) <= 0)
      {
        return;
      }
      short treeLeft = *(short*)(fields + 20);
      // The short at +20 counts the tree bytes still due, and -1 marks the size byte. That byte
      // sets (value + 1) * 2 bytes, itself included, so 0x1F gives 64. After the tree, the pointer
      // at +8 becomes the root at +29.
      if (treeLeft != 0)
      {
        if (treeLeft == -1)
        {
          treeLeft = (short)((value + 1) * 2);
        }
        **(byte**)(fields + 8) = value;
        *(byte**)(fields + 8) = *(byte**)(fields + 8) + 1;
        *(short*)(fields + 20) = --treeLeft;
        if (treeLeft == 0)
        {
          *(byte**)(fields + 8) = fields + 29;
        }
        continue;
      }
      *(uint*)(fields + 12) |= (uint)value << fields[22] * 8;
      fields[22]++;
      if (fields[22] == 4)
      {
        DecodeWord(fields, SwapBytes(*(uint*)(fields + 12)));
        fields[22] = 0;
        *(uint*)(fields + 12) = 0;
      }
    }
  }

  /// <summary>
  /// Walks the tree from the word's top bit, starting at the node saved at +8, so a code can span
  /// words. Bit 7 of the node, or bit 6 for a 1 bit, marks the child as a leaf. The leaf's symbol
  /// enters the top of the word at +16 while older symbols move down. After (bits &amp; 7) + 4
  /// symbols, which is 4 at 8 bits, the word is swapped and stored at the pointer at +0, and the
  /// size left drops by 4.
  /// </summary>
  internal static unsafe void DecodeWord(byte* fields, uint word)
  {
    uint dataBits = fields[24];
    uint symbolsPerWord = (dataBits & 7u) + 4u;
    byte* node = *(byte**)(fields + 8);
    for (int bit = 31; bit >= 0 && *(int*)(fields + 4) > 0; bit--)
    {
      uint direction = word >> 31;
      int flags = *node << (int)direction;
      node = NextNode(node, direction);
      if ((flags & 128) != 0)
      {
        *(uint*)(fields + 16) = (uint)(*node) << 32 - (int)dataBits | *(uint*)(fields + 16) >> (int)dataBits;
        node = fields + 29;
        fields[23]++;
        if (fields[23] == symbolsPerWord)
        {
          **(uint**)fields = SwapBytes(*(uint*)(fields + 16));
          *(uint**)fields = *(uint**)fields + 1;
          *(int*)(fields + 4) -= 4;
          fields[23] = 0;
        }
      }
      word = word * 2u;
    }
    *(byte**)(fields + 8) = node;
  }
}
