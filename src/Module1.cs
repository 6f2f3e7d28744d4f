/*
 * Gives raw-memory access to the native structures of a text renderer. A read stream pulls tagged
 * blocks through a two-region segment buffer, one step per Process handler; image data in several
 * tiled formats is expanded to four bytes per pixel; character codes are mapped to glyph indices
 * and width records. A cursor-based writer places text, tabs and new lines. Structures are reached
 * through raw pointers and fixed byte offsets with pointers held in 4-byte fields, so the offsets
 * must match the native layouts exactly. The stream record holds the shared reader state: a state
 * code, a pending-byte count, a resume state and read counters. Each handler reads and updates
 * that state and returns a code that says whether to continue, flush or stop.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security;

internal partial class Module1
{
  /// <summary>
  /// malloc returns an uninitialized block, or null when the heap cannot satisfy the request.
  /// Blocks from here and from AllocateZeroed are released through the free-based declarations
  /// below.
  /// </summary>
  [DllImport("msvcrt", EntryPoint="malloc", ExactSpelling=false, SetLastError=true, CallingConvention=CallingConvention.Cdecl)]
  [MethodImpl(MethodImplOptions.Unmanaged)]
  [SuppressUnmanagedCodeSecurity]
  public static extern unsafe void* AllocateMemory(uint size);

  [DllImport("kernel32", EntryPoint="GetLastError", ExactSpelling=false, SetLastError=true, CallingConvention=CallingConvention.Cdecl)]
  [MethodImpl(MethodImplOptions.Unmanaged)]
  [SuppressUnmanagedCodeSecurity]
  public static extern int GetLastErrorCode();

  /// <summary>
  /// ReleaseBlock and FreeNativeBlock are also bound to free. FreeNativeBlock is the one used below
  /// for slot storage, element vectors and context blocks.
  /// </summary>
  [DllImport("msvcrt", EntryPoint="free", ExactSpelling=false, SetLastError=true, CallingConvention=CallingConvention.Cdecl)]
  [MethodImpl(MethodImplOptions.Unmanaged)]
  [SuppressUnmanagedCodeSecurity]
  public static extern unsafe int FreeMemory(void* block);

  /// <summary>
  /// calloc returns count * size bytes, all set to zero, or null when they cannot be allocated.
  /// </summary>
  [DllImport("msvcrt", EntryPoint="calloc", ExactSpelling=false, SetLastError=true, CallingConvention=CallingConvention.Cdecl)]
  [MethodImpl(MethodImplOptions.Unmanaged)]
  [SuppressUnmanagedCodeSecurity]
  public static extern unsafe void* AllocateZeroed(uint count, uint size);

  [DllImport("msvcrt", EntryPoint="free", ExactSpelling=false, SetLastError=true, CallingConvention=CallingConvention.Cdecl)]
  [MethodImpl(MethodImplOptions.Unmanaged)]
  [SuppressUnmanagedCodeSecurity]
  public static extern unsafe void ReleaseBlock(void* block);

  [DllImport("msvcrt", EntryPoint="_set_new_mode", ExactSpelling=false, SetLastError=true, CallingConvention=CallingConvention.Cdecl)]
  [MethodImpl(MethodImplOptions.Unmanaged)]
  [SuppressUnmanagedCodeSecurity]
  public static extern unsafe void SetBlockFlags(void* block, int flags);

  [DllImport("msvcrt", EntryPoint="free", ExactSpelling=false, SetLastError=true, CallingConvention=CallingConvention.Cdecl)]
  [MethodImpl(MethodImplOptions.Unmanaged)]
  [SuppressUnmanagedCodeSecurity]
  public static extern unsafe void FreeNativeBlock(void* block);

  [DllImport("msvcrt", EntryPoint="mbrtowc", ExactSpelling=false, SetLastError=true, CallingConvention=CallingConvention.Cdecl)]
  [MethodImpl(MethodImplOptions.Unmanaged)]
  [SuppressUnmanagedCodeSecurity]
  public static extern unsafe int QueryBlock(void* first, void* second, int length, void* state);

  /// <summary>
  /// strcmp compares two null-terminated byte strings and returns a negative, zero or positive
  /// value according to the first byte that differs.
  /// </summary>
  [DllImport("msvcrt", EntryPoint="strcmp", ExactSpelling=false, SetLastError=true, CallingConvention=CallingConvention.Cdecl)]
  [MethodImpl(MethodImplOptions.Unmanaged)]
  [SuppressUnmanagedCodeSecurity]
  public static extern unsafe int CompareBlocks(void* first, void* second);

  [DllImport("msvcrt", EntryPoint="__ehvec_ctor", ExactSpelling=false, SetLastError=true, CallingConvention=CallingConvention.Cdecl)]
  [MethodImpl(MethodImplOptions.Unmanaged)]
  [SuppressUnmanagedCodeSecurity]
  public static extern unsafe void* ConstructElements(void* array, int elementSize, void* first, void* second, int count);

  [DllImport("msvcp", EntryPoint="InitializeCursor", ExactSpelling=false, SetLastError=true, CallingConvention=CallingConvention.ThisCall)]
  [MethodImpl(MethodImplOptions.Unmanaged)]
  [SuppressUnmanagedCodeSecurity]
  public static extern unsafe void InitializeCursor(NativeCursor* cursor);

  [DllImport("msvcrt", EntryPoint="ReleaseCursor", ExactSpelling=false, SetLastError=true, CallingConvention=CallingConvention.Cdecl)]
  [MethodImpl(MethodImplOptions.Unmanaged)]
  [SuppressUnmanagedCodeSecurity]
  public static extern unsafe void ReleaseCursor(void* block);

  [DllImport("msvcrt", EntryPoint="abort", ExactSpelling=false, SetLastError=true, CallingConvention=CallingConvention.Cdecl)]
  [MethodImpl(MethodImplOptions.Unmanaged)]
  [SuppressUnmanagedCodeSecurity]
  public static extern void Abort();

  [DllImport("msvcp", EntryPoint="AdvanceCursor", ExactSpelling=false, SetLastError=true, CallingConvention=CallingConvention.ThisCall)]
  [MethodImpl(MethodImplOptions.Unmanaged)]
  [SuppressUnmanagedCodeSecurity]
  public static extern unsafe NativeCursor* AdvanceCursor(NativeCursor* cursor, NativeCursor* other);

  /// <summary>
  /// strchr returns a pointer to the first occurrence of the character, or null. ContainsToken uses
  /// it to find the comma that ends a list item.
  /// </summary>
  [DllImport("msvcrt", EntryPoint="strchr", ExactSpelling=false, SetLastError=true, CallingConvention=CallingConvention.Cdecl)]
  [MethodImpl(MethodImplOptions.Unmanaged)]
  [SuppressUnmanagedCodeSecurity]
  public static extern unsafe sbyte* FindChar(sbyte* text, int character);

  /// <summary>
  /// strstr returns the first occurrence of token in text, or null. ContainsToken calls it again
  /// from one byte past each rejected match.
  /// </summary>
  [DllImport("msvcrt", EntryPoint="strstr", ExactSpelling=false, SetLastError=true, CallingConvention=CallingConvention.Cdecl)]
  [MethodImpl(MethodImplOptions.Unmanaged)]
  [SuppressUnmanagedCodeSecurity]
  public static extern unsafe sbyte* FindSubstring(sbyte* text, sbyte* token);

  /// <summary>
  /// memcpy copies size bytes, and the two ranges must not overlap. CopyIntoRingBuffer uses it to
  /// copy out of both buffer regions.
  /// </summary>
  [DllImport("msvcrt", EntryPoint="memcpy", ExactSpelling=false, SetLastError=true, CallingConvention=CallingConvention.Cdecl)]
  [MethodImpl(MethodImplOptions.Unmanaged)]
  [SuppressUnmanagedCodeSecurity]
  public static extern unsafe void* CopyBlock(void* destination, void* source, uint size);

  /// <summary>
  /// memmove_s copies correctly when the ranges overlap. It returns a nonzero error code instead of
  /// copying when destinationSize is smaller than size; the copy helpers below pass the same value
  /// for both sizes.
  /// </summary>
  [DllImport("msvcrt", EntryPoint="memmove_s", ExactSpelling=false, SetLastError=true, CallingConvention=CallingConvention.Cdecl)]
  [MethodImpl(MethodImplOptions.Unmanaged)]
  [SuppressUnmanagedCodeSecurity]
  public static extern unsafe int SafeCopy(void* destination, uint destinationSize, void* source, uint size);

  [DllImport("msvcp", EntryPoint="CopyNode", ExactSpelling=false, SetLastError=true, CallingConvention=CallingConvention.ThisCall)]
  [MethodImpl(MethodImplOptions.Unmanaged)]
  [SuppressUnmanagedCodeSecurity]
  public static extern unsafe NativeNode* CopyNode(NativeNode* node, NativeNode* other);

  [DllImport("msvcp", EntryPoint="DestroyNode", ExactSpelling=false, SetLastError=true, CallingConvention=CallingConvention.ThisCall)]
  [MethodImpl(MethodImplOptions.Unmanaged)]
  [SuppressUnmanagedCodeSecurity]
  public static extern unsafe void DestroyNode(NativeNode* node);

  [DllImport("msvcp", EntryPoint="GetNodeText", ExactSpelling=false, SetLastError=true, CallingConvention=CallingConvention.ThisCall)]
  [MethodImpl(MethodImplOptions.Unmanaged)]
  [SuppressUnmanagedCodeSecurity]
  public static extern unsafe sbyte* GetNodeText(NativeNode* node);

  [DllImport("msvcp", EntryPoint="CopyVectorPair", ExactSpelling=false, SetLastError=true, CallingConvention=CallingConvention.ThisCall)]
  [MethodImpl(MethodImplOptions.Unmanaged)]
  [SuppressUnmanagedCodeSecurity]
  public static extern unsafe VectorPair* CopyVectorPair(VectorPair* pair, VectorPair* other);

  [DllImport("msvcp", EntryPoint="AssignNodeText", ExactSpelling=false, SetLastError=true, CallingConvention=CallingConvention.ThisCall)]
  [MethodImpl(MethodImplOptions.Unmanaged)]
  [SuppressUnmanagedCodeSecurity]
  public static extern unsafe NativeNode* AssignNodeText(NativeNode* node, sbyte* text);

  [DllImport("kernel32", EntryPoint="RegisterCallback", ExactSpelling=false, SetLastError=true, CallingConvention=CallingConvention.StdCall)]
  [MethodImpl(MethodImplOptions.Unmanaged)]
  [SuppressUnmanagedCodeSecurity]
  public static extern unsafe void RegisterCallback(void* target, NativeCallback* callback);

  [DllImport("msvcp", EntryPoint="ReadCursorText", ExactSpelling=false, SetLastError=true, CallingConvention=CallingConvention.ThisCall)]
  [MethodImpl(MethodImplOptions.Unmanaged)]
  [SuppressUnmanagedCodeSecurity]
  public static extern unsafe NativeCursor* ReadCursorText(NativeCursor* cursor, sbyte** text);

  [DllImport("msvcp", EntryPoint="ResetCursor", ExactSpelling=false, SetLastError=true, CallingConvention=CallingConvention.ThisCall)]
  [MethodImpl(MethodImplOptions.Unmanaged)]
  [SuppressUnmanagedCodeSecurity]
  public static extern unsafe NativeCursor* ResetCursor(NativeCursor* cursor);

  /// <summary>
  /// vsnprintf writes at most size bytes, including the terminator, and takes a native
  /// variable-argument list pointer. FormatString and FormatText pass their arguments to it
  /// unchanged.
  /// </summary>
  [DllImport("msvcrt", EntryPoint="vsnprintf", ExactSpelling=false, SetLastError=true, CallingConvention=CallingConvention.Cdecl)]
  [MethodImpl(MethodImplOptions.Unmanaged)]
  [SuppressUnmanagedCodeSecurity]
  public static extern unsafe int PrintFormatted(sbyte* buffer, uint size, sbyte* format, sbyte* arguments);

  /// <summary>
  /// Wide-character counterpart of the call above. Here size counts 16-bit characters, not bytes.
  /// </summary>
  [DllImport("msvcrt", EntryPoint="_vsnwprintf", ExactSpelling=false, SetLastError=true, CallingConvention=CallingConvention.Cdecl)]
  [MethodImpl(MethodImplOptions.Unmanaged)]
  [SuppressUnmanagedCodeSecurity]
  public static extern unsafe int PrintFormatted(char* buffer, uint size, char* format, sbyte* arguments);

  [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
  [SuppressUnmanagedCodeSecurity]
  public static extern unsafe void* GetNativeContext();

  [DllImport("msvcrt", EntryPoint="_exit", ExactSpelling=false, SetLastError=true, CallingConvention=CallingConvention.Cdecl)]
  [MethodImpl(MethodImplOptions.Unmanaged)]
  [SuppressUnmanagedCodeSecurity]
  public static extern void SetExitCode(int code);

  [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
  [SuppressUnmanagedCodeSecurity]
  public static extern void InitializeNative();

  /// <summary>
  /// Sleep suspends the calling thread for the given number of milliseconds.
  /// </summary>
  [DllImport("kernel32", EntryPoint="Sleep", ExactSpelling=false, SetLastError=true, CallingConvention=CallingConvention.StdCall)]
  [MethodImpl(MethodImplOptions.Unmanaged)]
  [SuppressUnmanagedCodeSecurity]
  public static extern void DelayExecution(uint milliseconds);

  [DllImport("msvcrt", EntryPoint="ReportLoadFailure", ExactSpelling=false, SetLastError=true, CallingConvention=CallingConvention.Cdecl)]
  [MethodImpl(MethodImplOptions.Unmanaged)]
  [SuppressUnmanagedCodeSecurity]
  public static extern void ReportLoadFailure(string message, Exception error);

  [DllImport("msvcrt", EntryPoint="ReportMessage", ExactSpelling=false, SetLastError=true, CallingConvention=CallingConvention.Cdecl)]
  [MethodImpl(MethodImplOptions.Unmanaged)]
  [SuppressUnmanagedCodeSecurity]
  public static extern void ReportMessage(string message);

  [DllImport("msvcrt", EntryPoint="InitializeRuntime", ExactSpelling=false, SetLastError=true, CallingConvention=CallingConvention.Cdecl)]
  [MethodImpl(MethodImplOptions.Unmanaged)]
  [SuppressUnmanagedCodeSecurity]
  public static extern void InitializeRuntime();

  [DllImport("msvcrt", EntryPoint="RethrowNested", ExactSpelling=false, SetLastError=true, CallingConvention=CallingConvention.Cdecl)]
  [MethodImpl(MethodImplOptions.Unmanaged)]
  [SuppressUnmanagedCodeSecurity]
  public static extern void RethrowNested(Exception error, Exception nested);

  [DllImport("msvcrt", EntryPoint="RegisterExitHandler", ExactSpelling=false, SetLastError=true, CallingConvention=CallingConvention.Cdecl)]
  [MethodImpl(MethodImplOptions.Unmanaged)]
  [SuppressUnmanagedCodeSecurity]
  public static extern void RegisterExitHandler(EventHandler handler);

  [DllImport("msvcrt", EntryPoint="UninitializeRuntime", ExactSpelling=false, SetLastError=true, CallingConvention=CallingConvention.Cdecl)]
  [MethodImpl(MethodImplOptions.Unmanaged)]
  [SuppressUnmanagedCodeSecurity]
  public static extern void UninitializeRuntime();

  [DllImport("msvcrt", EntryPoint="ShutdownRuntime", ExactSpelling=false, SetLastError=true, CallingConvention=CallingConvention.Cdecl)]
  [MethodImpl(MethodImplOptions.Unmanaged)]
  [SuppressUnmanagedCodeSecurity]
  public static extern void ShutdownRuntime();

  [DllImport("msvcrt", EntryPoint="ProcessRecord", ExactSpelling=false, SetLastError=true, CallingConvention=CallingConvention.Cdecl)]
  [MethodImpl(MethodImplOptions.Unmanaged)]
  [SuppressUnmanagedCodeSecurity]
  public static extern unsafe int ProcessRecord(NativeRecord* record);

  /// <summary>
  /// Only DecodePointer, applied to a value that EncodePointer returned in the same process, gives
  /// back the original pointer.
  /// </summary>
  [DllImport("kernel32", EntryPoint="EncodePointer", ExactSpelling=false, SetLastError=true, CallingConvention=CallingConvention.Cdecl)]
  [MethodImpl(MethodImplOptions.Unmanaged)]
  [SuppressUnmanagedCodeSecurity]
  public static extern unsafe void* EncodePointer(void* pointer);

  [DllImport("kernel32", EntryPoint="DecodePointer", ExactSpelling=false, SetLastError=true, CallingConvention=CallingConvention.Cdecl)]
  [MethodImpl(MethodImplOptions.Unmanaged)]
  [SuppressUnmanagedCodeSecurity]
  public static extern unsafe void* DecodePointer(void* pointer);

  [DllImport("kernel32", EntryPoint="GetProcessHeap", ExactSpelling=false, SetLastError=true, CallingConvention=CallingConvention.Cdecl)]
  [MethodImpl(MethodImplOptions.Unmanaged)]
  [SuppressUnmanagedCodeSecurity]
  public static extern unsafe void* GetNativeHandle();

  /// <summary>
  /// Assembles the first four bytes in little-endian order (byte 0 lowest) and compares the result
  /// with a fixed signature, the same constant IsValidHeader passes to CheckFileHeader. Example:
  /// bytes 01 02 03 04 build 0x04030201.
  /// </summary>
  [return: MarshalAs(UnmanagedType.U1)]
  internal static unsafe bool IsSignatureMatch(void* data)
  {
    byte* bytes = (byte*)data;
    return (((bytes[3] << 8 | bytes[2]) << 8 | bytes[1]) << 8 | bytes[0]) == 1095648850;
  }

  /// <summary>
  /// Empties the context's element storage through DestroyContext. When bit 0 of flags is set, it
  /// also frees the context block with FreeNativeBlock. The same pointer is returned in both cases,
  /// and after a free it must not be dereferenced. Flags 0 only releases the elements, so the block
  /// itself can be reused or released elsewhere.
  /// </summary>
  internal static unsafe void* AlignCursor(ContextHandle* context, uint flags)
  {
    DestroyContext(context);
    if ((flags & 1) != 0)
    {
      FreeNativeBlock(context);
    }
    return context;
  }

  /// <summary>
  /// Reads begin (+4) and end (+8) as 32-bit addresses and divides their byte distance by the
  /// 4-byte slot size. A null begin means there is no storage and gives 0. Example: begin 4096 and
  /// end 4112 give 16 &gt;&gt; 2 = 4 elements.
  /// </summary>
  internal static unsafe uint CountElements(SlotVector* vector)
  {
    int* fields = (int*)vector;
    uint begin = (uint)fields[1];
    int count;
    if (begin == 0)
    {
      count = 0;
    }
    else
    {
      count = fields[2] - (int)begin >> 2;
    }
    return (uint)count;
  }

  /// <summary>
  /// Bounds-checked element access. It aborts the process when the vector has no storage or when
  /// index is not below the element count. The compare is unsigned, so an index that would be
  /// negative as an int also aborts.
  /// </summary>
  internal static unsafe SlotEntry** GetElementSlot(SlotVector* vector, uint index)
  {
    SlotEntry** begin = *(SlotEntry***)((byte*)vector + 4);
    SlotEntry** end = *(SlotEntry***)((byte*)vector + 8);
    if (begin == null || index >= (uint)(end - begin))
    {
      Abort();
    }
    return *(SlotEntry***)((byte*)vector + 4) + index;
  }

  internal static unsafe void DiscardBlock(void* block, uint size)
  {
  }

  /// <summary>
  /// Parallel bit count. The first step leaves, in each 2-bit pair, the number of bits set in that
  /// pair. The second step sums pairs into 4-bit fields, the third sums those into bytes, and the
  /// last two fold the bytes together; &amp; 63 keeps the total, which is at most 32. Example: 11
  /// (binary 1011) becomes 6 after the pair step (counts 1 and 2), then 3, and stays 3.
  /// </summary>
  internal static uint CountSetBits(uint value)
  {
    value = value - (value >> 1 & 1431655765u);
    value = (value >> 2 & 858993459u) + (value & 858993459u);
    value = (value >> 4) + value & 252645135u;
    value = (value >> 8) + value;
    return (value >> 16) + value & 63u;
  }

  /// <summary>
  /// Counts the set bits in the words from first up to but not including last. It uses the pair and
  /// nibble steps of CountSetBits but adds the per-byte counts of many words before folding them
  /// into a total.
  /// </summary>
  internal static unsafe uint CountBitsInRange(uint* first, uint* last)
  {
    uint count = (uint)(last - first);
    uint total = 0;
    // Words are taken in groups of at most 31. Each byte lane of partial grows by at most 8 per
    // word, so 31 words reach at most 248 and never carry into the next lane; 32 words could reach
    // 256 and overflow.
    for (uint start = 0; start < count; start += 31)
    {
      uint stop;
      if (count < start + 31)
      {
        stop = count;
      }
      else
      {
        stop = start + 31;
      }
      uint partial = 0;
      for (uint index = start; index < stop; index++)
      {
        uint value = first[index];
        value = value - (value >> 1 & 1431655765u);
        value = (value >> 2 & 858993459u) + (value & 858993459u);
        partial = ((value >> 4) + value & 252645135u) + partial;
      }
      // Folds the four byte lanes into two 16-bit lanes, then adds both halves to total. Example:
      // lanes 3, 0, 2, 1 from high to low give halves 3 and 3, so total grows by 6.
      uint folded = (partial >> 8 & 16711935u) + (partial & 16711935u);
      total = (folded >> 16) + ((folded & 65535u) + total);
    }
    return total;
  }

  /// <summary>
  /// Rescales value from 0..maximum to 0..255 through a double and drops the fraction. Example: 7
  /// with maximum 15 gives 7 / 15 * 255 = 119.
  /// </summary>
  internal static byte BlendChannels(byte value, byte maximum)
  {
    return (byte)((uint)(value / (double)maximum * 255d) & 255u);
  }

  /// <summary>
  /// Returns the address of pixel (x, y) in an image stored as tileWidth by tileHeight tiles, laid
  /// out row by row with each tile 32 bytes after the previous one. Inside a tile, pixels are
  /// row-major and scaled by bytesPerPixel, which may be fractional. Example: width 16, 8x8 tiles,
  /// 0.5 bytes per pixel, pixel (9, 2): tile 0 * 2 + 1 = 1 starts at byte 32; the in-tile index 17
  /// * 0.5 = 8.5 truncates to 8; result data + 40.
  /// </summary>
  internal static unsafe byte* GetTiledPixelAddress(byte* data, int x, int y, int width, int tileWidth, int tileHeight, float bytesPerPixel)
  {
    return data + (width / tileWidth * (y / tileHeight) + x / tileWidth) * 32 + (int)((double)(float)(y % tileHeight * tileWidth + x % tileWidth) * bytesPerPixel);
  }

  /// <summary>
  /// Returns the byte offset of pixel (x, y) in a linear row-major image, scaled by the pixel size
  /// each format code implies. Format 0 is half a byte (the offset is halved, rounding down); 1 and
  /// 2 are one byte; 3 and 4 two; 5 three; 6 four. Unknown codes return 0. Example: x 3, y 2, width
  /// 10 give linear index 23, so 11 for format 0 and 92 for format 6.
  /// </summary>
  internal static int GetPixelOffset(ushort format, int x, int y, int width)
  {
    int offset = y * width + x;
    switch (format)
    {
      case 0:
      {
        return offset / 2;
      }
      case 1:
      case 2:
      {
        return offset;
      }
      case 3:
      case 4:
      {
        return offset << 1;
      }
      case 5:
      {
        return offset * 3;
      }
      case 6:
      {
        return offset << 2;
      }
      default:
      {
        return 0;
      }
    }
  }

  /// <summary>
  /// Packs the bytes with alpha on top and blue lowest. Example: 255, 1, 2, 3 give 0xFF010203.
  /// </summary>
  internal static uint PackArgb(byte alpha, byte red, byte green, byte blue)
  {
    return (((uint)alpha << 8 | red) << 8 | green) << 8 | blue;
  }

  /// <summary>
  /// Decodes a 4-bit grey sample and copies it into all four bytes of the result. Pixels are two
  /// per byte in 8x8 tiles of 32 bytes, laid out row by row across the image.
  /// </summary>
  internal static unsafe uint ReadFourBitPixel(byte* data, int x, int y, int width)
  {
    // Subtracting the product with -0.5 adds half the in-tile index. Example: width 16, pixel (9,
    // 1): tile 0 * 2 + 1 = 1 starts at byte 32, and in-tile index 1 * 8 + 1 = 9 adds 4, so byte
    // 36.
    byte* source = data + (y / 8 * (width / 8) + x / 8) * 32 - (int)((float)(y % 8 * 8 + x % 8) * -0.5);
    byte value;
    // Even x reads the high nibble and odd x the low nibble, so the left pixel of each pair sits
    // in the upper half of the byte.
    if (x % 2 != 0)
    {
      value = (byte)(*source & 15);
    }
    else
    {
      value = (byte)(*source >> 4);
    }
    // Scales 0..15 to 0..255, as BlendChannels does with maximum 15. Example: 8 becomes 136, and
    // 15 becomes 255, making the result 0xFFFFFFFF.
    value = (byte)((uint)(value / 15d * 255d) & 255u);
    return (((uint)value << 8 | value) << 8 | value) << 8 | value;
  }

  /// <summary>
  /// Reads one byte per pixel from 8x4 tiles of 32 bytes. The tile index counts across the image,
  /// each tile row is 8 bytes, and x % 8 picks the byte. The byte is copied into all four channels.
  /// Example: width 16, pixel (9, 5): tile 1 * 2 + 1 = 3, row 1, so byte (3 * 4 + 1) * 8 + 1 = 105.
  /// </summary>
  internal static unsafe uint ReadOneBitPixel(byte* data, int x, int y, int width)
  {
    byte value = *(data + ((y / 4 * (width / 8) + x / 8) * 4 + y % 4) * 8 + x % 8);
    return (((uint)value << 8 | value) << 8 | value) << 8 | value;
  }

  /// <summary>
  /// Uses the same 8x4 byte tiling as ReadOneBitPixel. The high nibble, scaled to 0..255, fills the
  /// three low bytes; the low nibble, scaled the same way, becomes the top byte. Example: source
  /// 0xF8 gives intensity 255 and top byte 136, so 0x88FFFFFF.
  /// </summary>
  internal static unsafe uint ExpandNibblePixel(byte* data, int x, int y, int width)
  {
    byte source = *(data + ((y / 4 * (width / 8) + x / 8) * 4 + y % 4) * 8 + x % 8);
    byte intensity = (byte)((uint)((source >> 4) / 15d * 255d) & 255u);
    return ((((uint)((source & 15) / 15d * 255d) & 255u) << 8 | intensity) << 8 | intensity) << 8 | intensity;
  }

  /// <summary>
  /// Reads two bytes per pixel from 4x4 tiles of 32 bytes; subtracting the product with -2 adds
  /// twice the in-tile index. The first byte becomes the top byte and the second fills the three
  /// lower bytes. Example: width 8, pixel (5, 2): tile 1 starts at byte 32, and in-tile index 9
  /// adds 18, so byte 50.
  /// </summary>
  internal static unsafe uint ReadSixteenBitPixel(byte* data, int x, int y, int width)
  {
    byte* source = data + (y / 4 * (width / 4) + x / 4) * 32 - (int)((float)(y % 4 * 4 + x % 4) * -2d);
    byte intensity = source[1];
    return (((uint)(*source) << 8 | intensity) << 8 | intensity) << 8 | intensity;
  }

  /// <summary>
  /// Dispatches on the same format codes as GetPixelOffset and returns a packed 32-bit color, or 0
  /// for unknown codes. ConvertImageRows calls it once per pixel and then marks the image as format
  /// 6.
  /// </summary>
  internal static unsafe uint ReadPixelByFormat(byte* data, ushort format, int x, int y, int width)
  {
    switch (format)
    {
      case 0:
      {
        return ReadFourBitPixel(data, x, y, width);
      }
      case 1:
      {
        return ReadOneBitPixel(data, x, y, width);
      }
      case 2:
      {
        return ExpandNibblePixel(data, x, y, width);
      }
      case 3:
      {
        return ReadSixteenBitPixel(data, x, y, width);
      }
      case 4:
      {
        return ReadRgb565Pixel(data, x, y, width);
      }
      case 5:
      {
        return ReadRgb5A3Pixel(data, x, y, width);
      }
      case 6:
      {
        return ReadRgba8Pixel(data, x, y, width);
      }
      default:
      {
        return 0;
      }
    }
  }

  /// <summary>
  /// Stores a packed color at four bytes per pixel in a row-major image whose rows are width pixels
  /// long.
  /// </summary>
  internal static unsafe void WritePixel(byte* image, uint color, int x, int y, int width, int height)
  {
    *(int*)(image + (y * width + x) * 4) = (int)color;
  }

  /// <summary>
  /// Expands every sheet of an image record into one new block at four bytes per pixel, then points
  /// the record at that block. Field offsets used: +4 bytes per source sheet, +8 sheet count, +10
  /// format, +16 width, +18 height, +20 data pointer.
  /// </summary>
  internal static unsafe void* ConvertImageRows(ImageRows* rows)
  {
    byte* fields = (byte*)rows;
    // Bytes per converted sheet are width * height * 4. Example: 16 x 8 pixels give 512, and two
    // sheets need a 1024-byte allocation.
    int sheetSize = *(ushort*)(fields + 18) * *(ushort*)(fields + 16) << 2;
    byte* converted = (byte*)AllocateMemory((uint)(*(ushort*)(fields + 8) * sheetSize));
    byte* source = *(byte**)(fields + 20);
    byte* target = converted;
    for (int sheet = 0; sheet < *(ushort*)(fields + 8); sheet++)
    {
      for (int y = 0; y < *(ushort*)(fields + 18); y++)
      {
        for (int x = 0; x < *(ushort*)(fields + 16); x++)
        {
          uint color = ReadPixelByFormat(source, *(ushort*)(fields + 10), x, y, *(ushort*)(fields + 16));
          *(int*)(target + (*(ushort*)(fields + 16) * y + x) * 4) = (int)color;
        }
      }
      // Source sheets advance by their stored stride and output sheets by the converted size,
      // because the two layouts differ in size.
      source = source + *(int*)(fields + 4);
      target = target + sheetSize;
    }
    *(int*)(fields + 4) = sheetSize;
    *(byte**)(fields + 20) = converted;
    *(short*)(fields + 10) = 6;
    // The three stores above make the record describe the new block: stride sheetSize, data the
    // new block, format 6. The previous data pointer is overwritten and not released here, so its
    // owner must still hold it; the returned block comes from malloc and is released with free.
    return converted;
  }

  /// <summary>
  /// Returns the info pointer at +12, the one AttachData stores and DetachData clears.
  /// </summary>
  internal static unsafe ImageOffset* GetHeaderOffset(ImageHeader* header)
  {
    return *(ImageOffset**)((byte*)header + 12);
  }

  /// <summary>
  /// Also reads the +12 field that AttachData sets to the info pointer.
  /// </summary>
  internal static unsafe ImageOffset* GetDataOffset(ImageHeader* header)
  {
    return *(ImageOffset**)((byte*)header + 12);
  }

  /// <summary>
  /// Integer division rounded up, for positive operands. Example: 7 and 4 give (4 + 7 - 1) / 4 = 2.
  /// </summary>
  internal static int CeilDivide(int value, int divisor)
  {
    return (divisor + value - 1) / divisor;
  }

  /// <summary>
  /// Truncates the pointer to 32 bits. This matches the 4-byte pointer fields used throughout these
  /// layouts only in a 32-bit process.
  /// </summary>
  internal static unsafe uint ToAddress(void* pointer)
  {
    return (uint)pointer;
  }

  /// <summary>
  /// Prepares a read stream over a caller-owned buffer. The segment at +28 is emptied and the name
  /// goes to +60. The buffer bounds go to +68 and +72, and the position at +76 starts at the buffer
  /// start. The state at +12 and the resume state at +80 start at 14, and the tag limit at +88 is
  /// 1, so HasMoreBits allows one tag. The running byte total at +24 and the header pointer at +0
  /// start at zero.
  /// </summary>
  internal static unsafe void InitializeReader(StreamBuffer.ReadStream* stream, void* buffer, uint size, sbyte* name)
  {
    byte* fields = (byte*)stream;
    ResetSegment((StreamBuffer.BufferSegment*)(fields + 28));
    *(sbyte**)(fields + 60) = name;
    *(int*)(fields + 64) = 0;
    *(void**)(fields + 68) = buffer;
    // The last 540 bytes of the buffer, rounded down to a 4-byte boundary, become the decoder work
    // area that GetWorkArea returns. The buffer must be larger than 540 bytes, or this address
    // falls before the buffer. Example: a buffer ending at address 8192 gives 7652.
    byte* end = (byte*)buffer + size;
    *(byte**)(fields + 72) = end;
    *(void**)(fields + 76) = buffer;
    *(byte**)(fields + 56) = (byte*)((nint)(end - 540) & -4);
    *(int*)(fields + 80) = 14;
    *(int*)(fields + 84) = 0;
    *(int*)(fields + 88) = 1;
    *(int*)(fields + 92) = 0;
    *(short*)(fields + 96) = 0;
    *(short*)(fields + 98) = 0;
    *(short*)(fields + 100) = 0;
    *(int*)(fields + 24) = 0;
    *(int*)fields = 0;
    *(int*)(fields + 4) = 0;
    *(int*)(fields + 8) = 0;
    *(int*)(fields + 12) = 14;
  }

  /// <summary>
  /// Returns three values through the out-pointers: the buffer start from +68, the block table from
  /// +64, and the header pointer that ProcessHeaderBlock stores at +0.
  /// </summary>
  internal static unsafe void GetReaderPosition(StreamBuffer.ReadStream* stream, void** buffer, ImageOffset** info, ushort** blocks)
  {
    *buffer = *(void**)((byte*)stream + 68);
    *blocks = *(ushort**)((byte*)stream + 64);
    *info = *(ImageOffset**)stream;
  }

  /// <summary>
  /// Returns the segment embedded at +28 of the stream, the one InitializeReader clears and the
  /// Process handlers read from.
  /// </summary>
  internal static unsafe StreamBuffer.BufferSegment* GetBitBuffer(StreamBuffer.ReadStream* stream)
  {
    return (StreamBuffer.BufferSegment*)((byte*)stream + 28);
  }

  /// <summary>
  /// True while the tags read (+92) are below the tag limit (+88) set by InitializeReader or
  /// SetBlockInfo. ProcessNextTag makes the same test before it reads a tag.
  /// </summary>
  [return: MarshalAs(UnmanagedType.U1)]
  internal static unsafe bool HasMoreBits(StreamBuffer.ReadStream* stream)
  {
    return (uint)(*(int*)((byte*)stream + 92)) < (uint)(*(int*)((byte*)stream + 88));
  }

  /// <summary>
  /// Derives pointers to six consecutive tables of a header block from its counts. Stored in
  /// header: data at +0, the block 16 bytes in at +4, table pointers at +12 through +32 and bitmap
  /// row strides at +36 through +44. Each table starts at the next 4-byte boundary after the
  /// previous one.
  /// </summary>
  internal static unsafe StreamBuffer.BlockHeader* ParseImageHeader(StreamBuffer.BlockHeader* header, void* data)
  {
    byte* fields = (byte*)header;
    byte* block = (byte*)data + 16;
    *(void**)fields = data;
    *(byte**)(fields + 4) = block;
    ushort first = *(ushort*)(block + 16);
    // Row stride in bytes of a bitmap with one bit per item: the item count is rounded up to whole
    // 32-bit words, times 4. Example: 40 items need 2 words, so 8 bytes.
    uint firstStride = (uint)((first + 31) / 32 * 4);
    *(int*)(fields + 36) = (int)firstStride;
    ushort second = *(ushort*)(block + 18);
    uint secondStride = (uint)((second + 31) / 32 * 4);
    *(int*)(fields + 40) = (int)secondStride;
    ushort third = *(ushort*)(block + 20);
    *(int*)(fields + 44) = (third + 31) / 32 << 2;
    ushort count = *(ushort*)(block + 14);
    // Offsets from data, for count 10 and item counts 40, 5 and 0: first (20 + 41) & ~3 = 60;
    // second (160 + 60 + 3) & ~3 = 220; third (20 + 220 + 3) & ~3 = 240; fourth stays 240. Fifth
    // (240 + 10 * 8 + 3) & ~3 = 320, and the last (320 + 10 * 4 + 3) & ~3 = 360.
    uint firstOffset = count * 2u + 41u & 4294967292u;
    uint secondOffset = first * 4u + firstOffset + 3u & 4294967292u;
    uint thirdOffset = second * 4u + secondOffset + 3u & 4294967292u;
    uint fourthOffset = third * 4u + thirdOffset + 3u & 4294967292u;
    uint fifthOffset = fourthOffset + count * firstStride + 3u & 4294967292u;
    *(byte**)(fields + 12) = (byte*)data + firstOffset;
    *(byte**)(fields + 16) = (byte*)data + secondOffset;
    *(byte**)(fields + 20) = (byte*)data + thirdOffset;
    *(byte**)(fields + 24) = (byte*)data + fourthOffset;
    *(byte**)(fields + 28) = (byte*)data + fifthOffset;
    *(byte**)(fields + 32) = (byte*)data + ((int)fifthOffset + count * (int)secondStride + 3 & -4);
    return header;
  }

  /// <summary>
  /// True when the first byte is the terminator. text must not be null, since it is dereferenced
  /// directly.
  /// </summary>
  [return: MarshalAs(UnmanagedType.U1)]
  internal static unsafe bool IsEmptyString(sbyte* text)
  {
    return *text == 0;
  }

  /// <summary>
  /// Same as InitializeReader, except that the state at +12 starts at 1 instead of 14.
  /// </summary>
  internal static unsafe void InitializeChunk(ChunkContext* context, StreamBuffer.ReadStream* stream, void* buffer, uint size, sbyte* name)
  {
    InitializeReader(stream, buffer, size, name);
    *(int*)((byte*)stream + 12) = 1;
  }

  /// <summary>
  /// Treats the context as a stream buffer and detaches it. The block table and the data and info
  /// fields are cleared, and the data pointer is returned to the caller.
  /// </summary>
  internal static unsafe void* GetChunkBase(ChunkContext* context)
  {
    return DetachStream((StreamBuffer*)context);
  }

  /// <summary>
  /// Maps the character code to an index with GetGlyphIndex, then loads the record for that index
  /// through LoadGlyphRecordByIndex.
  /// </summary>
  internal static unsafe void LoadGlyphRecord(ChunkContext* context, RawRecord* record, ushort code)
  {
    ushort index = GetGlyphIndex((ImageHeader*)context, code);
    LoadGlyphRecordByIndex(context, record, index);
  }

  internal static unsafe void* AddOffset(void* pointer, uint offset)
  {
    return (byte*)pointer + (int)offset;
  }

  /// <summary>
  /// Clears the low bits of the address; alignment must be a power of two. Example: 4103 with 8
  /// gives 4096.
  /// </summary>
  internal static unsafe void* AlignDown(byte* pointer, uint alignment)
  {
    return (void*)((nint)pointer & (int)~(alignment - 1u));
  }

  /// <summary>
  /// Rounds up to a multiple of a power-of-two alignment. Example: 13 with 8 gives 20 &amp; ~7 =
  /// 16, and 16 stays 16.
  /// </summary>
  internal static uint RoundUp(uint value, uint alignment)
  {
    return alignment + value - 1u & ~(alignment - 1u);
  }

  internal static unsafe void* AddShortOffset(void* pointer, ushort offset)
  {
    return (byte*)pointer + offset;
  }

  /// <summary>
  /// Turns a stored offset into an address in place by adding baseAddress. Applying it twice adds
  /// the base twice, so each field must be relocated exactly once.
  /// </summary>
  internal static unsafe void RelocatePointer(byte** pointer, void* baseAddress)
  {
    *pointer = (byte*)((nint)(*pointer) + (nint)baseAddress);
  }

  internal static uint Max(uint first, uint second)
  {
    uint result;
    if (first < second)
    {
      result = second;
    }
    else
    {
      result = first;
    }
    return result;
  }

  /// <summary>
  /// Same rounding-up division as CeilDivide. Example: 9 by 4 gives 3.
  /// </summary>
  internal static int DivideRoundingUp(int value, int divisor)
  {
    return (divisor + value - 1) / divisor;
  }

  internal static unsafe uint PointerToUInt(void* pointer)
  {
    return (uint)pointer;
  }

  /// <summary>
  /// Combines bytes 1, 2 and 3, with byte 3 most significant, and skips byte 0. Example: bytes 9,
  /// 1, 2, 3 give 0x030201.
  /// </summary>
  internal static unsafe uint ReadBigEndianUint24(void* data)
  {
    byte* bytes = (byte*)data;
    return ((uint)bytes[3] << 8 | bytes[2]) << 8 | bytes[1];
  }

  /// <summary>
  /// Installs the block table (+64), its 16-bit count (+98) and a flags word (+100). It also
  /// replaces the tag limit at +88 that HasMoreBits and ProcessNextTag check.
  /// </summary>
  internal static unsafe void SetBlockInfo(StreamBuffer.ReadStream* stream, ushort* blocks, ushort blockCount, ushort flags, uint tagCount)
  {
    byte* fields = (byte*)stream;
    *(ushort**)(fields + 64) = blocks;
    *(ushort*)(fields + 98) = blockCount;
    *(ushort*)(fields + 100) = flags;
    *(int*)(fields + 88) = (int)tagCount;
  }

  /// <summary>
  /// Bytes between the position (+76) and the buffer end (+72), computed with 32-bit subtraction.
  /// </summary>
  internal static unsafe uint GetRemainingBytes(StreamBuffer.ReadStream* stream)
  {
    return (uint)(*(int*)((byte*)stream + 72) - *(int*)((byte*)stream + 76));
  }

  /// <summary>
  /// Rounds the position up to a power-of-two alignment. Example: 4101 with 4 becomes 4104.
  /// </summary>
  internal static unsafe void AlignReadPosition(StreamBuffer.ReadStream* stream, uint alignment)
  {
    int* position = (int*)((byte*)stream + 76);
    *position = *position + (int)alignment - 1 & ~((int)alignment - 1);
  }

  /// <summary>
  /// Moves the position forward without comparing it with the end at +72, so count must not exceed
  /// GetRemainingBytes.
  /// </summary>
  internal static unsafe void SkipBytes(StreamBuffer.ReadStream* stream, uint count)
  {
    int* position = (int*)((byte*)stream + 76);
    *position = *position + (int)count;
  }

  internal static unsafe ushort GetBlockCount(StreamBuffer.ReadStream* stream)
  {
    return *(ushort*)((byte*)stream + 98);
  }

  /// <summary>
  /// Returns the work area that InitializeReader set aside at the end of the buffer.
  /// ProcessStreamChunk passes the same pointer to DecodeHuffmanPiece.
  /// </summary>
  internal static unsafe DecoderState* GetWorkArea(StreamBuffer.ReadStream* stream)
  {
    return *(DecoderState**)((byte*)stream + 56);
  }

  /// <summary>
  /// Returns the name pointer that InitializeReader stored at +60, not the position at +76.
  /// </summary>
  internal static unsafe sbyte* GetReadPointer(StreamBuffer.ReadStream* stream)
  {
    return *(sbyte**)((byte*)stream + 60);
  }

  /// <summary>
  /// Counts one more tag toward the limit at +88. ProcessNextTag does the same increment after a
  /// recognized tag.
  /// </summary>
  internal static unsafe void IncrementReadCount(StreamBuffer.ReadStream* stream)
  {
    *(int*)((byte*)stream + 92) = *(int*)((byte*)stream + 92) + 1;
  }

  /// <summary>
  /// The block index is 16 bits wide at +96 and wraps from 65535 to 0. HasRemainingRecords compares
  /// it with the count at +98.
  /// </summary>
  internal static unsafe void IncrementBlockIndex(StreamBuffer.ReadStream* stream)
  {
    *(short*)((byte*)stream + 96) = (short)(*(ushort*)((byte*)stream + 96) + 1);
  }

  [return: MarshalAs(UnmanagedType.U1)]
  internal static unsafe bool HasRemainingRecords(StreamBuffer.ReadStream* stream)
  {
    return (uint)(*(ushort*)((byte*)stream + 96)) < (uint)(*(ushort*)((byte*)stream + 98));
  }

  /// <summary>
  /// Sets up a pending-byte step: count goes to +84, state 9 to +12 and the state to resume with to
  /// +80. When a handler brings +84 to zero, it copies +80 back into +12, as RestoreNextState does.
  /// SetSkipState and SetStreamState differ only in using state codes 10 and 11.
  /// </summary>
  internal static unsafe void SetCopyState(StreamBuffer.ReadStream* stream, uint count, int nextState)
  {
    *(int*)((byte*)stream + 84) = (int)count;
    *(int*)((byte*)stream + 12) = 9;
    *(int*)((byte*)stream + 80) = nextState;
  }

  internal static unsafe void SetSkipState(StreamBuffer.ReadStream* stream, uint count, int nextState)
  {
    *(int*)((byte*)stream + 84) = (int)count;
    *(int*)((byte*)stream + 12) = 10;
    *(int*)((byte*)stream + 80) = nextState;
  }

  internal static unsafe void SetStreamState(StreamBuffer.ReadStream* stream, uint count, int nextState)
  {
    *(int*)((byte*)stream + 84) = (int)count;
    *(int*)((byte*)stream + 12) = 11;
    *(int*)((byte*)stream + 80) = nextState;
  }

  internal static unsafe void RestoreNextState(StreamBuffer.ReadStream* stream)
  {
    *(int*)((byte*)stream + 12) = *(int*)((byte*)stream + 80);
  }

  internal static unsafe uint GetPendingBytes(StreamBuffer.ReadStream* stream)
  {
    return (uint)(*(int*)((byte*)stream + 84));
  }

  /// <summary>
  /// Reduces the pending count by count, but never below zero. Example: pending 5 with count 8
  /// leaves 0; pending 8 with count 5 leaves 3.
  /// </summary>
  internal static unsafe void ConsumePending(StreamBuffer.ReadStream* stream, uint count)
  {
    uint pending = (uint)(*(int*)((byte*)stream + 84));
    uint taken;
    if (count > pending)
    {
      taken = pending;
    }
    else
    {
      taken = count;
    }
    *(int*)((byte*)stream + 84) = (int)(pending - taken);
  }

  /// <summary>
  /// Bits are numbered from the most significant end of each 32-bit word. index &gt;&gt; 5 picks
  /// the word; shifting left by index moves the wanted bit to the top (C# uses only the low 5 bits
  /// of the shift count), and &gt;&gt; 31 isolates it. Example: index 0 tests the top bit of word
  /// 0, and index 33 the second-highest bit of word 1.
  /// </summary>
  [return: MarshalAs(UnmanagedType.U1)]
  internal static unsafe bool IsBitSet(uint* bits, uint index)
  {
    return (bits[index >> 5] << (int)index >> 31) != 0;
  }

  /// <summary>
  /// Stores data and info through AttachData, then stores the block table at +24.
  /// </summary>
  internal static unsafe void AttachStream(StreamBuffer* buffer, void* data, ImageOffset* info, ushort* blocks)
  {
    AttachData((ImageHeader*)buffer, data, info);
    *(ushort**)((byte*)buffer + 24) = blocks;
  }

  /// <summary>
  /// Clears the block table before DetachData empties the data and info fields. Returns the data
  /// pointer, which the caller then holds.
  /// </summary>
  internal static unsafe void* DetachStream(StreamBuffer* buffer)
  {
    *(int*)((byte*)buffer + 24) = 0;
    return DetachData((ImageHeader*)buffer);
  }

  /// <summary>
  /// Tests whether token is one whole item of a comma-separated list, with spaces allowed around
  /// items. Example: in "a, bc ,d" the token "bc" matches, because only spaces separate it from the
  /// comma on each side. The token "b" does not match, because 'c' follows it inside the item.
  /// </summary>
  [return: MarshalAs(UnmanagedType.U1)]
  internal static unsafe bool ContainsToken(sbyte* list, sbyte* token)
  {
    sbyte* tokenEnd = token;
    while (*tokenEnd != 0)
    {
      tokenEnd++;
    }
    uint tokenLength = (uint)(tokenEnd - token);
    for (sbyte* match = FindSubstring(list, token); match != null; match = FindSubstring(match + 1, token))
    {
      // A match that is not at the list start must be preceded by a comma, after skipping spaces
      // backward. Otherwise it is part of a longer item, and the search resumes one byte past it.
      if (match != list)
      {
        sbyte* before = match - 1;
        while (list < before && *before == 32)
        {
          before--;
        }
        if (*before != 44)
        {
          continue;
        }
      }
      // The item ends at the next comma or at the terminator. Only spaces may lie between the end
      // of token and the end of that item.
      sbyte* comma = FindChar(match, 44);
      uint length;
      if (comma != null)
      {
        length = (uint)(comma - match);
      }
      else
      {
        sbyte* end = match;
        while (*end != 0)
        {
          end++;
        }
        length = (uint)(end - match);
      }
      sbyte* after = match + tokenLength;
      sbyte* limit = match + length;
      while (after < limit && *after == 32)
      {
        after++;
      }
      if (after == limit)
      {
        return true;
      }
    }
    return false;
  }

  /// <summary>
  /// Checks the common header with a fixed signature, version 260 and at least two blocks. It then
  /// requires a second signature at +16, and that the 32-bit length at +20 plus 16 fits within
  /// size. Example: size 100 accepts a stored length of up to 84.
  /// </summary>
  [return: MarshalAs(UnmanagedType.U1)]
  internal static unsafe bool IsValidHeader(void* data, uint size)
  {
    if (!CheckFileHeader((FileHeader*)data, 1095648850u, 260, 2))
    {
      return false;
    }
    if (*(int*)((byte*)data + 16) != 1380404295)
    {
      return false;
    }
    return (uint)(*(int*)((byte*)data + 20) + 16) <= size;
  }

  /// <summary>
  /// Adds the bytes consumed from both segment regions to the running total at +24, then saves the
  /// unread rest. Returns 0 when the flush succeeds and 2 when the stream buffer has no room for
  /// the leftovers.
  /// </summary>
  internal static unsafe int ProcessSegment(StreamBuffer.ReadStream* stream, StreamBuffer.BufferSegment* segment, uint size)
  {
    int* parts = (int*)segment;
    *(int*)((byte*)stream + 24) = *(int*)((byte*)stream + 24) + (parts[4] - parts[3] + parts[1] - parts[0]);
    return FlushBuffer(segment, stream, size) ? 0 : 2;
  }

  /// <summary>
  /// Reads one 8-byte tag and chooses the next state from its first word. Returns 1 when the tag
  /// limit is reached. Returns 0 after a successful flush when fewer than 8 bytes are buffered, and
  /// 2 when that flush fails or the tag is unknown. Returns 3 to continue.
  /// </summary>
  internal static unsafe int ProcessNextTag(StreamBuffer.ReadStream* stream, StreamBuffer.BufferSegment* segment)
  {
    byte* fields = (byte*)stream;
    int* parts = (int*)segment;
    if (!((uint)(*(int*)(fields + 92)) < (uint)(*(int*)(fields + 88))))
    {
      return 1;
    }
    uint tail = (uint)parts[4];
    uint head = (uint)parts[1];
    // With fewer than 8 unread bytes, the consumed bytes are counted toward +24. The leftovers are
    // then saved with room for an 8-byte read once more input is assigned.
    if ((uint)(parts[5] + parts[2] - (int)head - (int)tail) < 8u)
    {
      *(int*)(fields + 24) = *(int*)(fields + 24) + ((int)head - parts[3] - parts[0] + (int)tail);
      return FlushBuffer(segment, stream, 8u) ? 0 : 2;
    }
    // The tag is copied to +16, so its second word lands at +20, where ProcessHeaderBlock reads
    // the block length.
    byte* tag = fields + 16;
    CopyIntoRingBuffer(segment, tag, 8u);
    uint kind = *(uint*)tag;
    // Five known four-byte codes map to states 2 through 6. Any other code leaves the reader in
    // state 12 and returns 2 without counting the tag.
    switch (kind)
    {
      case 1346456899u:
      {
        *(int*)(fields + 12) = 4;
        break;
      }
      case 1179535686u:
      {
        *(int*)(fields + 12) = 3;
        break;
      }
      case 1212438339u:
      {
        *(int*)(fields + 12) = 5;
        break;
      }
      case 1347176276u:
      {
        *(int*)(fields + 12) = 6;
        break;
      }
      case 1380404295u:
      {
        *(int*)(fields + 12) = 2;
        break;
      }
      default:
      {
        *(int*)(fields + 12) = 12;
        return 2;
      }
    }
    *(int*)(fields + 92) = *(int*)(fields + 92) + 1;
    *(int*)(fields + 76) = *(int*)(fields + 76) + 3 & -4;
    // Only a recognized tag counts toward the limit, and the stream position is rounded up to a
    // multiple of 4 before the handler reports that it can continue.
    return 3;
  }

  /// <summary>
  /// Needs 16 unread bytes in the segment and 16 bytes of room at the stream position. It copies
  /// them to the position without advancing it, then sets state 0. A shortage of buffered bytes
  /// causes a flush (returns 0 or 2); a shortage of room returns 2.
  /// </summary>
  internal static unsafe int ProcessLengthField(StreamBuffer.ReadStream* stream, StreamBuffer.BufferSegment* segment)
  {
    byte* fields = (byte*)stream;
    int* parts = (int*)segment;
    uint tail = (uint)parts[4];
    uint head = (uint)parts[1];
    if ((uint)(parts[5] + parts[2] - (int)head - (int)tail) < 16u)
    {
      *(int*)(fields + 24) = *(int*)(fields + 24) + ((int)head - parts[3] - parts[0] + (int)tail);
      return FlushBuffer(segment, stream, 16u) ? 0 : 2;
    }
    byte* position = *(byte**)(fields + 76);
    if ((uint)(*(byte**)(fields + 72) - position) < 16u)
    {
      return 2;
    }
    CopyIntoRingBuffer(segment, position, 16u);
    *(int*)(fields + 12) = 0;
    return 3;
  }

  internal static unsafe int ProcessHeaderBlock(StreamBuffer.ReadStream* stream, StreamBuffer.BufferSegment* segment)
  {
    byte* fields = (byte*)stream;
    // The tag's stored length includes the 8-byte tag, so 8 is subtracted; for example, a stored
    // 40 leaves 32 bytes of body. If the body does not fit between the position and the buffer
    // end, 2 is returned.
    uint length = (uint)(*(int*)(fields + 20) - 8);
    byte* position = *(byte**)(fields + 76);
    if ((uint)(*(byte**)(fields + 72) - position) < length)
    {
      return 2;
    }
    *(byte**)fields = position;
    *(int*)(fields + 84) = (int)length;
    *(int*)(fields + 12) = 9;
    *(int*)(fields + 80) = 0;
    // The current position becomes the header pointer at +0. The reader enters state 9 with the
    // body length pending and state 0 to resume, the same settings SetCopyState(stream, length, 0)
    // makes.
    return 3;
  }

  /// <summary>
  /// pending is the value AppendPending returns. Zero resumes the state saved at +80 and returns 3.
  /// Any other value is used as the flush size, after the consumed bytes are added to +24.
  /// </summary>
  internal static unsafe int ProcessDataBlock(StreamBuffer.ReadStream* stream, StreamBuffer.BufferSegment* segment)
  {
    byte* fields = (byte*)stream;
    int* parts = (int*)segment;
    uint pending = AppendPending(segment, stream);
    if (pending == 0)
    {
      *(int*)(fields + 12) = *(int*)(fields + 80);
      return 3;
    }
    *(int*)(fields + 24) = *(int*)(fields + 24) + (parts[4] - parts[3] + parts[1] - parts[0]);
    return FlushBuffer(segment, stream, pending) ? 0 : 2;
  }

  /// <summary>
  /// Discards up to the pending count of buffered bytes without copying them, taking first from the
  /// unread carry bytes (part 4 up to part 5) and then from the primary head (part 1 up to part 2).
  /// Example: pending 100 with 10 carry bytes and 50 primary bytes skips 60. Part 4 moves to the
  /// carry end, part 1 advances by 50, and 40 remain pending.
  /// </summary>
  internal static unsafe int ProcessPartialBlock(StreamBuffer.ReadStream* stream, StreamBuffer.BufferSegment* segment)
  {
    byte* fields = (byte*)stream;
    int* parts = (int*)segment;
    uint pending = (uint)(*(int*)(fields + 84));
    uint end = (uint)parts[5];
    uint tail = (uint)parts[4];
    uint tailSpace = end - tail;
    uint head = (uint)parts[1];
    uint available = (uint)parts[2] - head + tailSpace;
    uint count;
    if (pending > available)
    {
      count = available;
    }
    else
    {
      count = pending;
    }
    int tailCount = (int)tailSpace;
    if (tailCount > (int)count)
    {
      parts[4] = (int)(tail + count);
    }
    else
    {
      parts[4] = (int)end;
      parts[1] = (int)head - tailCount + (int)count;
    }
    uint remaining = (uint)(*(int*)(fields + 84));
    uint consumed;
    if (count > remaining)
    {
      consumed = remaining;
    }
    else
    {
      consumed = count;
    }
    *(int*)(fields + 84) = *(int*)(fields + 84) - (int)consumed;
    uint left = (uint)(*(int*)(fields + 84));
    // With nothing pending, the resume state from +80 takes over. Otherwise the consumed bytes are
    // totalled at +24, and the segment is flushed with room for the bytes still owed.
    if (left == 0)
    {
      *(int*)(fields + 12) = *(int*)(fields + 80);
      return 3;
    }
    *(int*)(fields + 24) = *(int*)(fields + 24) + (parts[1] - parts[3] - parts[0] + parts[4]);
    return FlushBuffer(segment, stream, left) ? 0 : 2;
  }

  /// <summary>
  /// Passes up to the pending count of bytes, starting at the primary read head, to
  /// DecodeHuffmanPiece together with the work area at +56. It advances the head by that count and
  /// reduces the pending count; the end-of-step handling matches ProcessPartialBlock. The count is
  /// capped by the unread total of both regions.
  /// </summary>
  internal static unsafe int ProcessStreamChunk(StreamBuffer.ReadStream* stream, StreamBuffer.BufferSegment* segment)
  {
    byte* fields = (byte*)stream;
    int* parts = (int*)segment;
    uint pending = (uint)(*(int*)(fields + 84));
    uint head = (uint)parts[1];
    uint available = (uint)(parts[5] + parts[2]) - head - (uint)parts[4];
    uint count;
    if (pending > available)
    {
      count = available;
    }
    else
    {
      count = pending;
    }
    void* source = (void*)head;
    parts[1] = (int)(head + count);
    DecodeHuffmanPiece(*(DecoderState**)(fields + 56), source, count);
    uint remaining = (uint)(*(int*)(fields + 84));
    uint consumed;
    if (count > remaining)
    {
      consumed = remaining;
    }
    else
    {
      consumed = count;
    }
    *(int*)(fields + 84) = *(int*)(fields + 84) - (int)consumed;
    uint left = (uint)(*(int*)(fields + 84));
    if (left == 0)
    {
      *(int*)(fields + 12) = *(int*)(fields + 80);
      return 3;
    }
    *(int*)(fields + 24) = *(int*)(fields + 24) + (parts[1] - parts[3] - parts[0] + parts[4]);
    return FlushBuffer(segment, stream, left) ? 0 : 2;
  }

  /// <summary>
  /// Puts the reader into state 12 and returns 2, the same outcome ProcessNextTag gives for an
  /// unknown tag.
  /// </summary>
  internal static unsafe int RejectBlock(StreamBuffer.ReadStream* stream, StreamBuffer.BufferSegment* segment)
  {
    *(int*)((byte*)stream + 12) = 12;
    return 2;
  }

  /// <summary>
  /// Zeroes all seven words. Parts 0 to 2 are the primary region (start, read head, end), parts 3
  /// to 5 the carry region (start, read position, end), and part 6 the size given to the last
  /// non-empty flush.
  /// </summary>
  internal static unsafe void ResetSegment(StreamBuffer.BufferSegment* segment)
  {
    int* parts = (int*)segment;
    parts[0] = 0;
    parts[1] = 0;
    parts[2] = 0;
    parts[3] = 0;
    parts[4] = 0;
    parts[5] = 0;
    parts[6] = 0;
  }

  /// <summary>
  /// Points the primary region at a new input block with the head at its start. The carry region is
  /// left as is, so bytes saved by FlushBuffer are read before the new input.
  /// </summary>
  internal static unsafe void AssignSegment(StreamBuffer.BufferSegment* segment, void* data, uint size)
  {
    byte** parts = (byte**)segment;
    parts[0] = (byte*)data;
    parts[1] = (byte*)data;
    parts[2] = (byte*)data + (int)size;
  }

  /// <summary>
  /// Unread bytes in both regions: carry end minus carry read position, plus primary end minus
  /// primary head. Example: 3 carry bytes and 20 primary bytes give 23.
  /// </summary>
  internal static unsafe uint GetAvailableBytes(StreamBuffer.BufferSegment* segment)
  {
    int* parts = (int*)segment;
    return (uint)(parts[5] - parts[4] - parts[1] + parts[2]);
  }

  /// <summary>
  /// Skips count unread bytes, emptying the carry region first. count must not exceed
  /// GetAvailableBytes. Example: 5 carry bytes and count 12 empty the carry and move the primary
  /// head by 7.
  /// </summary>
  internal static unsafe void SkipSegmentBytes(StreamBuffer.BufferSegment* segment, uint count)
  {
    int* parts = (int*)segment;
    int end = parts[5];
    int tail = parts[4];
    int tailSpace = end - tail;
    if (tailSpace > (int)count)
    {
      parts[4] = tail + (int)count;
    }
    else
    {
      parts[4] = end;
      parts[1] = parts[1] + ((int)count - tailSpace);
    }
  }

  /// <summary>
  /// Copies size bytes out of the segment to the stream position, then advances the position past
  /// them.
  /// </summary>
  internal static unsafe void AppendSegment(StreamBuffer.BufferSegment* segment, StreamBuffer.ReadStream* stream, uint size)
  {
    CopyIntoRingBuffer(segment, *(void**)((byte*)stream + 76), size);
    *(int*)((byte*)stream + 76) = *(int*)((byte*)stream + 76) + (int)size;
  }

  /// <summary>
  /// Copies size unread bytes out of the segment into target, draining the carry region before the
  /// primary one, and advances both read positions. Example: 3 carry bytes and size 10 copy those
  /// 3, then 7 from the primary head. Part 4 ends at the carry end and part 1 moves by 7. size must
  /// not exceed GetAvailableBytes.
  /// </summary>
  internal static unsafe void CopyIntoRingBuffer(StreamBuffer.BufferSegment* segment, void* target, uint size)
  {
    int* parts = (int*)segment;
    int tail = parts[4];
    int tailSpace = parts[5] - tail;
    if (tailSpace >= (int)size)
    {
      CopyBlock(target, (void*)tail, size);
      parts[4] = parts[4] + (int)size;
    }
    else
    {
      uint rest = size - (uint)tailSpace;
      CopyBlock(target, (void*)tail, (uint)tailSpace);
      CopyBlock((byte*)target + tailSpace, (void*)parts[1], rest);
      parts[4] = parts[5];
      parts[1] = parts[1] + (int)rest;
    }
  }

  /// <summary>
  /// True while the carry region still has unread bytes.
  /// </summary>
  [return: MarshalAs(UnmanagedType.U1)]
  internal static unsafe bool HasPendingBytes(StreamBuffer.BufferSegment* segment)
  {
    int* parts = (int*)segment;
    return (uint)parts[4] < (uint)parts[5];
  }

  /// <summary>
  /// Returns the primary head and advances it by size. size must fit before the primary end at part
  /// 2.
  /// </summary>
  internal static unsafe void* ReserveBytes(StreamBuffer.BufferSegment* segment, uint size)
  {
    int* parts = (int*)segment;
    int start = parts[1];
    parts[1] = start + (int)size;
    return (void*)start;
  }

  /// <summary>
  /// Saves the unread bytes so that the primary region can be replaced by the next input. With
  /// nothing unread, the carry region is cleared and true is returned. Otherwise at least twice
  /// size must be free between the stream position and the buffer end; if not, false is returned
  /// and nothing moves. The leftovers are copied to position + size and become the new carry
  /// region, with size kept in part 6. Example: 5 leftovers with size 8 need 16 free bytes.
  /// </summary>
  [return: MarshalAs(UnmanagedType.U1)]
  internal static unsafe bool FlushBuffer(StreamBuffer.BufferSegment* segment, StreamBuffer.ReadStream* stream, uint size)
  {
    int* parts = (int*)segment;
    byte* fields = (byte*)stream;
    uint buffered = (uint)(parts[5] + (parts[2] - parts[1] - parts[4]));
    if (buffered == 0)
    {
      parts[3] = 0;
      parts[4] = 0;
      parts[5] = 0;
      parts[6] = 0;
    }
    else
    {
      uint position = (uint)(*(int*)(fields + 76));
      if ((uint)(*(int*)(fields + 72) - (int)position) < size << 1)
      {
        return false;
      }
      byte* target = (byte*)(position + size);
      CopyIntoRingBuffer(segment, target, buffered);
      parts[3] = (int)target;
      parts[4] = (int)target;
      parts[5] = (int)(target + buffered);
      parts[6] = (int)size;
    }
    return true;
  }

  /// <summary>
  /// Bytes already read from both regions: carry read position minus carry start, plus primary head
  /// minus primary start. The Process handlers add the same sum to +24 before they flush.
  /// </summary>
  internal static unsafe uint GetBufferedLength(StreamBuffer.BufferSegment* segment)
  {
    int* parts = (int*)segment;
    return (uint)(parts[4] - parts[3] + parts[1] - parts[0]);
  }

  internal static unsafe void* AdvancePointer(void* pointer, uint offset)
  {
    return (byte*)pointer + (int)offset;
  }

  internal static unsafe void* RoundDownPointer(byte* pointer, uint alignment)
  {
    return (void*)((nint)pointer & (int)~(alignment - 1u));
  }

  /// <summary>
  /// Rounds an address up to a power-of-two alignment. Example: 4097 with 16 gives 4112.
  /// </summary>
  internal static unsafe void* RoundUpPointer(byte* pointer, uint alignment)
  {
    return (void*)((int)alignment + (nint)pointer - 1 & (int)~(alignment - 1u));
  }

  internal static uint Min(uint first, uint second)
  {
    uint result;
    if (first > second)
    {
      result = second;
    }
    else
    {
      result = first;
    }
    return result;
  }

  internal static uint AlignUp(uint value, uint alignment)
  {
    return alignment + value - 1u & ~(alignment - 1u);
  }

  internal static unsafe void* AdvanceByShort(void* pointer, ushort offset)
  {
    return (byte*)pointer + offset;
  }

  /// <summary>
  /// Returns the position at +76. The Peek methods below return the same address typed as the
  /// structure expected there, and none of them advances the stream.
  /// </summary>
  internal static unsafe void* GetWritePointer(StreamBuffer.ReadStream* stream)
  {
    return *(void**)((byte*)stream + 76);
  }

  internal static unsafe FileHeader* PeekFileHeader(StreamBuffer.ReadStream* stream)
  {
    return *(FileHeader**)((byte*)stream + 76);
  }

  internal static unsafe byte* PeekBytes(StreamBuffer.ReadStream* stream)
  {
    return *(byte**)((byte*)stream + 76);
  }

  internal static unsafe ushort* PeekShorts(StreamBuffer.ReadStream* stream)
  {
    return *(ushort**)((byte*)stream + 76);
  }

  /// <summary>
  /// Copies the 16-bit values from first up to last to destination with memmove_s, so overlapping
  /// ranges are handled, and returns the end of the written range. Nothing is copied when last is
  /// not after first.
  /// </summary>
  internal static unsafe ushort* CopyShorts(ushort* first, ushort* last, ushort* destination)
  {
    int count = (int)(last - first);
    int size = count * 2;
    ushort* end = destination + count;
    if (count > 0)
    {
      SafeCopy(destination, (uint)size, first, (uint)size);
    }
    return end;
  }

  internal static unsafe ImageOffset* PeekInfo(StreamBuffer.ReadStream* stream)
  {
    return *(ImageOffset**)((byte*)stream + 76);
  }

  internal static unsafe CodeMap* PeekCodeMap(StreamBuffer.ReadStream* stream)
  {
    return *(CodeMap**)((byte*)stream + 76);
  }

  internal static unsafe WidthTable* PeekWidths(StreamBuffer.ReadStream* stream)
  {
    return *(WidthTable**)((byte*)stream + 76);
  }

  internal static unsafe ImageRows* PeekImageRows(StreamBuffer.ReadStream* stream)
  {
    return *(ImageRows**)((byte*)stream + 76);
  }

  internal static unsafe ushort* UnwrapShortPointer(ushort** pointer)
  {
    return *pointer;
  }

  /// <summary>
  /// The tag methods here and below return their argument or a default tag and do no other work.
  /// Their only effect is to select among the copy and fill overloads.
  /// </summary>
  internal static unsafe RangeTag* MakeRangeTag(RangeTag* tag, ushort** first, ushort** last)
  {
    return tag;
  }

  internal static unsafe ScalarTag GetScalarTag(ushort** first, ushort** last)
  {
    return default(ScalarTag);
  }

  internal static unsafe ushort* CopyShorts(ushort* first, ushort* last, ushort* destination, RangeTag range, ScalarTag scalar, CheckTag check)
  {
    int count = (int)(last - first);
    int size = count * 2;
    ushort* end = destination + count;
    if (count > 0)
    {
      SafeCopy(destination, (uint)size, first, (uint)size);
    }
    return end;
  }

  internal static unsafe ushort* UnwrapShortPointer(ushort** pointer, UncheckedTag tag)
  {
    return *pointer;
  }

  /// <summary>
  /// Validates a header: the signature at +0, the 16-bit value 65279 at +4 and the version at +6.
  /// The 32-bit value at +8 must be at least 16 plus 8 per required block, and the 16-bit count at
  /// +14 at least minimumBlocks. Example: minimumBlocks 2 requires 32 or more at +8 and a count of
  /// 2 or more.
  /// </summary>
  [return: MarshalAs(UnmanagedType.U1)]
  internal static unsafe bool CheckFileHeader(FileHeader* header, uint signature, ushort version, ushort minimumBlocks)
  {
    byte* fields = (byte*)header;
    if (*(int*)fields != (int)signature)
    {
      return false;
    }
    if (*(ushort*)(fields + 4) != 65279)
    {
      return false;
    }
    if (*(ushort*)(fields + 6) != version)
    {
      return false;
    }
    if ((uint)(*(int*)(fields + 8)) < (uint)(minimumBlocks * 8 + 16))
    {
      return false;
    }
    return (uint)(*(ushort*)(fields + 14)) >= (uint)minimumBlocks;
  }

  /// <summary>
  /// Example: 0xABCD with shift 4 and width 8 gives 0xBC.
  /// </summary>
  internal static ushort ExtractBits(ushort value, int shift, int width)
  {
    return (ushort)((uint)value >> (ushort)shift & (ushort)((1 << width) - 1));
  }

  /// <summary>
  /// The shift is arithmetic, so for negative values copies of the sign bit enter from the top; a
  /// width below 8 masks them away. Example: -128 with shift 4 and width 4 gives 8.
  /// </summary>
  internal static sbyte ExtractBits(sbyte value, int shift, int width)
  {
    return (sbyte)(value >> (sbyte)shift & (sbyte)((1 << width) - 1));
  }

  /// <summary>
  /// True for 129 through 159 and for 224 through 255.
  /// </summary>
  [return: MarshalAs(UnmanagedType.U1)]
  internal static bool IsLeadByte(byte value)
  {
    if (129 <= value && value < 160 || value >= 224)
    {
      return true;
    }
    return false;
  }

  /// <summary>
  /// Moves the stored 32-bit position by count bytes. AdvanceByWide moves it by count two-byte
  /// characters, so 3 characters add 6.
  /// </summary>
  internal static unsafe void AdvanceBy(StringCursor* cursor, int count)
  {
    *(int*)cursor = *(int*)cursor + count;
  }

  internal static unsafe void AdvanceByWide(StringCursor* cursor, int count)
  {
    *(int*)cursor = *(int*)cursor + (count << 1);
  }

  /// <summary>
  /// Sets all four bytes to 255, which AsUInt then reads as 0xFFFFFFFF.
  /// </summary>
  internal static unsafe ValueSlot* InitializeWhite(ValueSlot* slot)
  {
    byte* bytes = (byte*)slot;
    for (int index = 0; index < 4; index++)
    {
      bytes[index] = 255;
    }
    return slot;
  }

  internal static unsafe ValueSlot* SetValue(ValueSlot* slot, uint value)
  {
    *(int*)slot = (int)value;
    return slot;
  }

  internal static unsafe void DisposeValue(ValueSlot* slot)
  {
  }

  internal static unsafe uint* AsUInt(ValueSlot* slot)
  {
    return (uint*)slot;
  }

  /// <summary>
  /// Stores red, green, blue and alpha as bytes +0 to +3. Read as a little-endian uint, alpha is
  /// the top byte: red 1, green 2, blue 3, alpha 255 give 0xFF030201.
  /// </summary>
  internal static unsafe void SetChannels(ValueSlot* slot, int red, int green, int blue, int alpha)
  {
    sbyte* bytes = (sbyte*)slot;
    bytes[0] = (sbyte)red;
    bytes[1] = (sbyte)green;
    bytes[2] = (sbyte)blue;
    bytes[3] = (sbyte)alpha;
  }

  internal static unsafe uint* AsUIntPointer(ValueSlot* slot)
  {
    return (uint*)slot;
  }

  internal static unsafe HandleBox* ClearHandle(HandleBox* box)
  {
    *(int*)box = 0;
    return box;
  }

  /// <summary>
  /// The name node is embedded 12 bytes into the named node; its text comes from GetNodeText.
  /// </summary>
  internal static unsafe sbyte* GetNodeName(NamedNode* node)
  {
    return GetNodeText((NativeNode*)((byte*)node + 12));
  }

  internal static unsafe NodeHolder* Identity(NodeHolder* holder)
  {
    return holder;
  }

  /// <summary>
  /// Writes 255 to the first 32-bit word and 0 to the second.
  /// </summary>
  internal static unsafe void InitializeAlpha(NativeVector.AlphaSetting* setting)
  {
    *(int*)setting = 255;
    *(int*)((byte*)setting + 4) = 0;
  }

  /// <summary>
  /// Sets all 8 bytes, two 4-byte colors, to 255. InitializeColorQuad does the same for 16 bytes
  /// and InitializeGradient for 8.
  /// </summary>
  internal static unsafe NativeVector.ColorPair* InitializeColorPair(NativeVector.ColorPair* colors)
  {
    byte* bytes = (byte*)colors;
    for (int index = 0; index < 8; index++)
    {
      bytes[index] = 255;
    }
    return colors;
  }

  internal static unsafe void DisposeColorPair(NativeVector.ColorPair* colors)
  {
  }

  internal static unsafe NativeVector.ColorQuad* InitializeColorQuad(NativeVector.ColorQuad* colors)
  {
    byte* bytes = (byte*)colors;
    for (int index = 0; index < 16; index++)
    {
      bytes[index] = 255;
    }
    return colors;
  }

  internal static unsafe void DisposeColorQuad(NativeVector.ColorQuad* colors)
  {
  }

  internal static unsafe NativeVector.GradientPair* InitializeGradient(NativeVector.GradientPair* colors)
  {
    byte* bytes = (byte*)colors;
    for (int index = 0; index < 8; index++)
    {
      bytes[index] = 255;
    }
    return colors;
  }

  internal static unsafe void DisposeGradient(NativeVector.GradientPair* colors)
  {
  }

  /// <summary>
  /// The writer embeds an element vector at +76, with begin, end and capacity at +80, +84 and +88.
  /// The storage is freed and all three words are zeroed, so a second call finds null and frees
  /// nothing.
  /// </summary>
  internal static unsafe void ReleaseElements(NativeVector* writer)
  {
    byte* elements = (byte*)writer + 76;
    void* begin = *(void**)(elements + 4);
    if (begin != null)
    {
      FreeNativeBlock(begin);
    }
    *(int*)(elements + 4) = 0;
    *(int*)(elements + 8) = 0;
    *(int*)(elements + 12) = 0;
  }

  internal static unsafe void SetTable(NativeVector* writer, NativeTableHandle* table)
  {
    *(NativeTableHandle**)((byte*)writer + 72) = table;
  }

  internal static unsafe NativeTableHandle* GetTable(NativeVector* writer)
  {
    return *(NativeTableHandle**)((byte*)writer + 72);
  }

  /// <summary>
  /// Alpha is one byte at +66. It is stored before UpdateVertexColors runs, so the recomputation
  /// sees the new value. SetMode follows the same order for the mode at +32.
  /// </summary>
  internal static unsafe void SetAlpha(NativeVector* writer, byte alpha)
  {
    *((byte*)writer + 66) = alpha;
    UpdateVertexColors(writer);
  }

  internal static unsafe byte GetAlpha(NativeVector* writer)
  {
    return *((byte*)writer + 66);
  }

  internal static unsafe void SetMode(NativeVector* writer, int mode)
  {
    *(int*)((byte*)writer + 32) = mode;
    UpdateVertexColors(writer);
  }

  internal static unsafe int GetMode(NativeVector* writer)
  {
    return *(int*)((byte*)writer + 32);
  }

  /// <summary>
  /// Horizontal and vertical scale are floats at +36 and +40. SetUniformScale writes one value to
  /// both.
  /// </summary>
  internal static unsafe void SetScale(NativeVector* writer, float x, float y)
  {
    *(float*)((byte*)writer + 36) = x;
    *(float*)((byte*)writer + 40) = y;
  }

  internal static unsafe void SetUniformScale(NativeVector* writer, float scale)
  {
    *(float*)((byte*)writer + 36) = scale;
    *(float*)((byte*)writer + 40) = scale;
  }

  internal static unsafe float GetScaleX(NativeVector* writer)
  {
    return *(float*)((byte*)writer + 36);
  }

  internal static unsafe float GetScaleY(NativeVector* writer)
  {
    return *(float*)((byte*)writer + 40);
  }

  /// <summary>
  /// The flags are stored as 1 or 0 in ints at +56 and +60. The getters test for exactly 1.
  /// </summary>
  internal static unsafe void SetFlags(NativeVector* writer, [MarshalAs(UnmanagedType.U1)] bool first, [MarshalAs(UnmanagedType.U1)] bool second)
  {
    *(int*)((byte*)writer + 56) = first ? 1 : 0;
    *(int*)((byte*)writer + 60) = second ? 1 : 0;
  }

  [return: MarshalAs(UnmanagedType.U1)]
  internal static unsafe bool IsFirstFlagSet(NativeVector* writer)
  {
    return *(int*)((byte*)writer + 56) == 1;
  }

  [return: MarshalAs(UnmanagedType.U1)]
  internal static unsafe bool IsSecondFlagSet(NativeVector* writer)
  {
    return *(int*)((byte*)writer + 60) == 1;
  }

  /// <summary>
  /// The byte at +67 selects fixed width. When it is set, ProcessTab uses the float at +68 as the
  /// character width instead of GetFontWidth.
  /// </summary>
  [return: MarshalAs(UnmanagedType.U1)]
  internal static unsafe bool IsFixedWidth(NativeVector* writer)
  {
    return *((byte*)writer + 67) != 0;
  }

  internal static unsafe void SetFixedWidth(NativeVector* writer, [MarshalAs(UnmanagedType.U1)] bool enabled)
  {
    *(bool*)((byte*)writer + 67) = enabled;
  }

  internal static unsafe float GetFixedWidth(NativeVector* writer)
  {
    return *(float*)((byte*)writer + 68);
  }

  internal static unsafe void SetFixedWidthValue(NativeVector* writer, float width)
  {
    *(float*)((byte*)writer + 68) = width;
  }

  /// <summary>
  /// Cursor x, y and z are floats at +44, +48 and +52. The two-argument overload leaves z
  /// untouched.
  /// </summary>
  internal static unsafe void SetCursor(NativeVector* writer, float x, float y)
  {
    *(float*)((byte*)writer + 44) = x;
    *(float*)((byte*)writer + 48) = y;
  }

  internal static unsafe void SetCursor(NativeVector* writer, float x, float y, float z)
  {
    *(float*)((byte*)writer + 44) = x;
    *(float*)((byte*)writer + 48) = y;
    *(float*)((byte*)writer + 52) = z;
  }

  /// <summary>
  /// Adds the offsets to the cursor. Example: (10, 20) moved by (5, -2) becomes (15, 18).
  /// </summary>
  internal static unsafe void MoveCursor(NativeVector* writer, float x, float y)
  {
    *(float*)((byte*)writer + 44) = x + *(float*)((byte*)writer + 44);
    *(float*)((byte*)writer + 48) = *(float*)((byte*)writer + 48) + y;
  }

  internal static unsafe void MoveCursor(NativeVector* writer, float x, float y, float z)
  {
    *(float*)((byte*)writer + 44) = x + *(float*)((byte*)writer + 44);
    *(float*)((byte*)writer + 48) = *(float*)((byte*)writer + 48) + y;
    *(float*)((byte*)writer + 52) = *(float*)((byte*)writer + 52) + z;
  }

  internal static unsafe void SetCursorX(NativeVector* writer, float x)
  {
    *(float*)((byte*)writer + 44) = x;
  }

  internal static unsafe void SetCursorY(NativeVector* writer, float y)
  {
    *(float*)((byte*)writer + 48) = y;
  }

  internal static unsafe void SetCursorZ(NativeVector* writer, float z)
  {
    *(float*)((byte*)writer + 52) = z;
  }

  internal static unsafe void MoveCursorX(NativeVector* writer, float x)
  {
    *(float*)((byte*)writer + 44) = x + *(float*)((byte*)writer + 44);
  }

  internal static unsafe void MoveCursorY(NativeVector* writer, float y)
  {
    *(float*)((byte*)writer + 48) = y + *(float*)((byte*)writer + 48);
  }

  internal static unsafe void MoveCursorZ(NativeVector* writer, float z)
  {
    *(float*)((byte*)writer + 52) = z + *(float*)((byte*)writer + 52);
  }

  internal static unsafe float GetCursorX(NativeVector* writer)
  {
    return *(float*)((byte*)writer + 44);
  }

  internal static unsafe float GetCursorY(NativeVector* writer)
  {
    return *(float*)((byte*)writer + 48);
  }

  internal static unsafe float GetCursorZ(NativeVector* writer)
  {
    return *(float*)((byte*)writer + 52);
  }

  /// <summary>
  /// Returns the vector embedded at +76, the one ReleaseElements frees.
  /// </summary>
  internal static unsafe SlotVector* GetElements(NativeVector* writer)
  {
    return (SlotVector*)((byte*)writer + 76);
  }

  internal static unsafe void DrawRecord(NativeVector* writer, RawRecord* record, int count)
  {
  }

  internal static void NoOpFirst()
  {
  }

  internal static void NoOpSecond()
  {
  }

  internal static void IgnoreValues(ValueSlot first, ValueSlot second)
  {
  }

  internal static void NoOpThird()
  {
  }

  internal static void NoOpFourth()
  {
  }

  /// <summary>
  /// Zeroes begin, end and capacity at +4, +8 and +12 without freeing anything. Use it only on a
  /// vector that has no storage; ClearVector and DestroyVector free the storage before zeroing.
  /// </summary>
  internal static unsafe SlotVector* InitializeVector(SlotVector* vector)
  {
    *(int*)((byte*)vector + 4) = 0;
    *(int*)((byte*)vector + 8) = 0;
    *(int*)((byte*)vector + 12) = 0;
    return vector;
  }

  /// <summary>
  /// Frees the storage when begin is set, then zeroes all three words, leaving an empty vector with
  /// no capacity.
  /// </summary>
  internal static unsafe void ClearVector(SlotVector* vector)
  {
    void* begin = *(void**)((byte*)vector + 4);
    if (begin != null)
    {
      FreeNativeBlock(begin);
    }
    *(int*)((byte*)vector + 4) = 0;
    *(int*)((byte*)vector + 8) = 0;
    *(int*)((byte*)vector + 12) = 0;
  }

  /// <summary>
  /// Builds an iterator as an owner pointer (+0) plus a position (+4) at begin. It aborts when
  /// begin lies after end. GetEndIterator works the same way, with the position at end.
  /// </summary>
  internal static unsafe SlotIterator* GetBeginIterator(SlotVector* vector, SlotIterator* iterator)
  {
    SlotEntry** begin = *(SlotEntry***)((byte*)vector + 4);
    *(int*)iterator = 0;
    if (!(begin <= *(SlotEntry***)((byte*)vector + 8)))
    {
      Abort();
    }
    *(SlotVector**)iterator = vector;
    *(SlotEntry***)((byte*)iterator + 4) = begin;
    return iterator;
  }

  internal static unsafe SlotIterator* GetEndIterator(SlotVector* vector, SlotIterator* iterator)
  {
    SlotEntry** end = *(SlotEntry***)((byte*)vector + 8);
    *(int*)iterator = 0;
    if (!(*(SlotEntry***)((byte*)vector + 4) <= end))
    {
      Abort();
    }
    *(SlotVector**)iterator = vector;
    *(SlotEntry***)((byte*)iterator + 4) = end;
    return iterator;
  }

  internal static unsafe SlotIterator* ResetIterator(SlotIterator* iterator)
  {
    *(int*)iterator = 0;
    *(int*)((byte*)iterator + 4) = 0;
    return iterator;
  }

  /// <summary>
  /// Aborts unless the first iterator has an owner and both iterators share it, then compares
  /// positions. IteratorsEqual is the same test with the opposite result.
  /// </summary>
  [return: MarshalAs(UnmanagedType.U1)]
  internal static unsafe bool IteratorsDiffer(ConstSlotIterator* first, ConstSlotIterator* second)
  {
    uint owner = (uint)(*(int*)first);
    if (owner == 0 || (int)owner != *(int*)second)
    {
      Abort();
    }
    return *(int*)((byte*)first + 4) != *(int*)((byte*)second + 4);
  }

  /// <summary>
  /// Capacity end (+12) minus begin, in 4-byte slots. A null begin gives 0.
  /// </summary>
  internal static unsafe uint GetCapacity(SlotVector* vector)
  {
    uint begin = (uint)(*(int*)((byte*)vector + 4));
    int capacity;
    if (begin == 0)
    {
      capacity = 0;
    }
    else
    {
      capacity = *(int*)((byte*)vector + 12) - (int)begin >> 2;
    }
    return (uint)capacity;
  }

  /// <summary>
  /// Resets the vector, then allocates count slots. Begin and end start together and the capacity
  /// end is count slots further, so the vector is empty with capacity count. Zero returns false and
  /// leaves no storage. Counts above 1073741823 would make count * 4 exceed 32 bits, so
  /// ThrowLengthError is called for them. Example: 10 slots put the capacity end 40 bytes past
  /// begin.
  /// </summary>
  [return: MarshalAs(UnmanagedType.U1)]
  internal static unsafe bool AllocateSlots(SlotVector* vector, uint count)
  {
    *(int*)((byte*)vector + 4) = 0;
    *(int*)((byte*)vector + 8) = 0;
    *(int*)((byte*)vector + 12) = 0;
    if (count == 0)
    {
      return false;
    }
    if (1073741823u < count)
    {
      ThrowLengthError();
    }
    SlotEntry** storage = Allocate((ColorBlock*)vector, count);
    *(SlotEntry***)((byte*)vector + 4) = storage;
    *(SlotEntry***)((byte*)vector + 8) = storage;
    *(SlotEntry***)((byte*)vector + 12) = storage + count;
    return true;
  }

  internal static unsafe void DestroyVector(SlotVector* vector)
  {
    void* begin = *(void**)((byte*)vector + 4);
    if (begin != null)
    {
      FreeNativeBlock(begin);
    }
    *(int*)((byte*)vector + 4) = 0;
    *(int*)((byte*)vector + 8) = 0;
    *(int*)((byte*)vector + 12) = 0;
  }

  /// <summary>
  /// Writes *value into count consecutive slots and returns target + count. The value is read again
  /// for each slot.
  /// </summary>
  internal static unsafe SlotEntry** FillSlots(SlotVector* vector, SlotEntry** target, uint count, SlotEntry** value)
  {
    SlotEntry** slot = target;
    for (uint remaining = count; remaining > 0; remaining--)
    {
      *slot = *value;
      slot++;
    }
    return target + count;
  }

  internal static unsafe AllocatorProxy* ConvertAllocator(AllocatorProxy* proxy, ColorBlock* allocator)
  {
    return proxy;
  }

  internal static unsafe ColorBlock* AllocatorSelf(ColorBlock* allocator)
  {
    return allocator;
  }

  [SpecialName]
  internal static unsafe ColorBlock* AssignAllocator(ColorBlock* allocator, ColorBlock* other)
  {
    return allocator;
  }

  /// <summary>
  /// Aborts when the container is null or when position lies outside begin through end. A position
  /// equal to end is accepted, as for an end iterator.
  /// </summary>
  internal static unsafe SlotIterator* InitializeIterator(SlotIterator* iterator, SlotEntry** position, SlotContainer* container)
  {
    *(int*)iterator = 0;
    if (container == null || *(SlotEntry***)((byte*)container + 4) > position || !(position <= *(SlotEntry***)((byte*)container + 8)))
    {
      Abort();
    }
    *(SlotContainer**)iterator = container;
    *(SlotEntry***)((byte*)iterator + 4) = position;
    return iterator;
  }

  internal static unsafe ConstSlotIterator* ResetIterator(ConstSlotIterator* iterator)
  {
    *(int*)iterator = 0;
    *(int*)((byte*)iterator + 4) = 0;
    return iterator;
  }

  [return: MarshalAs(UnmanagedType.U1)]
  internal static unsafe bool IteratorsEqual(ConstSlotIterator* first, ConstSlotIterator* second)
  {
    uint owner = (uint)(*(int*)first);
    if (owner == 0 || (int)owner != *(int*)second)
    {
      Abort();
    }
    return *(int*)((byte*)first + 4) == *(int*)((byte*)second + 4);
  }

  internal static unsafe SlotWrapper* ClearWrapper(SlotWrapper* wrapper)
  {
    *(int*)wrapper = 0;
    return wrapper;
  }

  /// <summary>
  /// Returns the same 1073741823-slot limit that AllocateSlots enforces.
  /// </summary>
  internal static unsafe uint GetMaxSize(SlotVector* vector)
  {
    return 1073741823u;
  }

  internal static unsafe void DestroyRange(SlotVector* vector, SlotEntry** first, SlotEntry** last)
  {
  }

  /// <summary>
  /// free needs no size, so only the block is passed on.
  /// </summary>
  internal static unsafe void Deallocate(ColorBlock* allocator, SlotEntry** block, uint count)
  {
    FreeNativeBlock(block);
  }

  /// <summary>
  /// Aborts on iterators from different vectors, then divides the byte distance by the 4-byte slot
  /// size. Example: positions 4120 and 4100 give 5.
  /// </summary>
  internal static unsafe int IteratorDistance(SlotIterator* first, ConstSlotIterator* second)
  {
    uint owner = (uint)(*(int*)first);
    if (owner == 0 || (int)owner != *(int*)second)
    {
      Abort();
    }
    return *(int*)((byte*)first + 4) - *(int*)((byte*)second + 4) >> 2;
  }

  internal static unsafe ConstSlotIterator* InitializeIterator(ConstSlotIterator* iterator, SlotEntry** position, SlotContainer* container)
  {
    *(int*)iterator = 0;
    if (container == null || *(SlotEntry***)((byte*)container + 4) > position || !(position <= *(SlotEntry***)((byte*)container + 8)))
    {
      Abort();
    }
    *(SlotContainer**)iterator = container;
    *(SlotEntry***)((byte*)iterator + 4) = position;
    return iterator;
  }

  internal static unsafe uint GetAllocatorMaxSize(ColorBlock* allocator)
  {
    return 1073741823u;
  }

  internal static unsafe int IteratorDistance(ConstSlotIterator* first, ConstSlotIterator* second)
  {
    uint owner = (uint)(*(int*)first);
    if (owner == 0 || (int)owner != *(int*)second)
    {
      Abort();
    }
    return *(int*)((byte*)first + 4) - *(int*)((byte*)second + 4) >> 2;
  }

  /// <summary>
  /// Copies 4 bytes per slot with memmove_s and returns the end of the destination range. Example:
  /// 3 slots copy 12 bytes.
  /// </summary>
  internal static unsafe SlotEntry** CopySlots(SlotEntry** first, SlotEntry** last, SlotEntry** destination)
  {
    int count = (int)(last - first);
    int size = count * 4;
    SlotEntry** end = (SlotEntry**)((byte*)destination + size);
    if (count > 0)
    {
      SafeCopy(destination, (uint)size, first, (uint)size);
    }
    return end;
  }

  internal static unsafe void FillN(SlotEntry** target, uint count, SlotEntry** value, ColorBlock* allocator)
  {
    SlotEntry** slot = target;
    for (uint remaining = count; remaining > 0; remaining--)
    {
      *slot = *value;
      slot++;
    }
  }

  internal static unsafe void DestroySlots(SlotEntry** first, SlotEntry** last, ColorBlock* allocator)
  {
  }

  internal static unsafe SlotEntry** CopyRange(SlotVector* vector, SlotEntry** first, SlotEntry** last, SlotEntry** destination)
  {
    uint count = (uint)(last - first);
    int size = (int)count * 4;
    SlotEntry** end = (SlotEntry**)((byte*)destination + size);
    if (count > 0)
    {
      SafeCopy(destination, (uint)size, first, (uint)size);
    }
    return end;
  }

  internal static unsafe void FillRange(SlotEntry** first, SlotEntry** last, SlotEntry** value)
  {
    for (SlotEntry** slot = first; slot != last; slot++)
    {
      *slot = *value;
    }
  }

  /// <summary>
  /// Places the copied range so that it ends at destinationEnd and returns its start. memmove_s
  /// handles overlap, so slots can shift toward the end within one vector. Example: 3 slots with
  /// destinationEnd at 4112 start at 4100.
  /// </summary>
  internal static unsafe SlotEntry** CopyBackward(SlotEntry** first, SlotEntry** last, SlotEntry** destinationEnd)
  {
    int count = (int)(last - first);
    int size = count * 4;
    SlotEntry** start = (SlotEntry**)((byte*)destinationEnd - size);
    if (count > 0)
    {
      SafeCopy(start, (uint)size, first, (uint)size);
    }
    return start;
  }

  internal static unsafe SlotEntry** UnwrapSlot(SlotEntry*** pointer)
  {
    return *pointer;
  }

  internal static unsafe RangeTag* MakeSlotRangeTag(RangeTag* tag, SlotEntry*** first, SlotEntry*** last)
  {
    return tag;
  }

  internal static unsafe ScalarTag GetSlotScalarTag(SlotEntry*** first, SlotEntry*** last)
  {
    return default(ScalarTag);
  }

  /// <summary>
  /// The tag arguments only select this overload; the copy is the same memmove_s of 4 bytes per
  /// slot.
  /// </summary>
  internal static unsafe SlotEntry** CopySlots(SlotEntry** first, SlotEntry** last, SlotEntry** destination, RangeTag range, ScalarTag scalar, CheckTag check)
  {
    int count = (int)(last - first);
    int size = count * 4;
    SlotEntry** end = (SlotEntry**)((byte*)destination + size);
    if (count > 0)
    {
      SafeCopy(destination, (uint)size, first, (uint)size);
    }
    return end;
  }

  internal static unsafe void FillN(SlotEntry** target, uint count, SlotEntry** value, ColorBlock* allocator, ScalarTag scalar, CheckTag check)
  {
    SlotEntry** slot = target;
    for (uint remaining = count; remaining > 0; remaining--)
    {
      *slot = *value;
      slot++;
    }
  }

  internal static unsafe void DestroySlots(SlotEntry** first, SlotEntry** last, ColorBlock* allocator, ScalarTag scalar)
  {
  }

  internal static unsafe SlotEntry** UninitializedCopy(SlotEntry** first, SlotEntry** last, SlotEntry** destination, ColorBlock* allocator)
  {
    uint count = (uint)(last - first);
    int size = (int)count * 4;
    SlotEntry** end = (SlotEntry**)((byte*)destination + size);
    if (count > 0)
    {
      SafeCopy(destination, (uint)size, first, (uint)size);
    }
    return end;
  }

  internal static unsafe void FillRangeInPlace(SlotEntry** first, SlotEntry** last, SlotEntry** value)
  {
    while (first != last)
    {
      *first = *value;
      first++;
    }
  }

  internal static unsafe MoveTag GetCopyTag(SlotEntry*** pointer)
  {
    return default(MoveTag);
  }

  internal static unsafe SlotEntry** CopyBackward(SlotEntry** first, SlotEntry** last, SlotEntry** destinationEnd, RangeTag range, MoveTag move, CheckTag check)
  {
    int count = (int)(last - first);
    int size = count * 4;
    SlotEntry** start = (SlotEntry**)((byte*)destinationEnd - size);
    if (count > 0)
    {
      SafeCopy(start, (uint)size, first, (uint)size);
    }
    return start;
  }

  internal static unsafe SlotEntry** UnwrapSlot(SlotEntry*** pointer, UncheckedTag tag)
  {
    return *pointer;
  }

  internal static unsafe void FillN(SlotEntry** target, uint count, SlotEntry** value)
  {
    SlotEntry** slot = target;
    for (uint remaining = count; remaining > 0; remaining--)
    {
      *slot = *value;
      slot++;
    }
  }

  internal static unsafe SlotEntry** UninitializedCopy(SlotEntry** first, SlotEntry** last, SlotEntry** destination, ColorBlock* allocator, MoveTag move, CheckTag check)
  {
    uint count = (uint)(last - first);
    int size = (int)count * 4;
    SlotEntry** end = (SlotEntry**)((byte*)destination + size);
    if (count > 0)
    {
      SafeCopy(destination, (uint)size, first, (uint)size);
    }
    return end;
  }

  internal static unsafe SlotEntry** CopyBackward(SlotEntry** first, SlotEntry** last, SlotEntry** destinationEnd, RangeTag range, ScalarTag scalar, CheckTag check)
  {
    int count = (int)(last - first);
    int size = count * 4;
    SlotEntry** start = (SlotEntry**)((byte*)destinationEnd - size);
    if (count > 0)
    {
      SafeCopy(start, (uint)size, first, (uint)size);
    }
    return start;
  }

  internal static unsafe RangeTag* MakeSingleRangeTag(RangeTag* tag, SlotEntry*** pointer)
  {
    return tag;
  }

  internal static unsafe void FillN(SlotEntry** target, uint count, SlotEntry** value, RangeTag range, CheckTag check)
  {
    SlotEntry** slot = target;
    for (uint remaining = count; remaining > 0; remaining--)
    {
      *slot = *value;
      slot++;
    }
  }

  /// <summary>
  /// Moving a slot is a plain 4-byte copy, so this matches UninitializedCopy.
  /// </summary>
  internal static unsafe SlotEntry** UninitializedMove(SlotEntry** first, SlotEntry** last, SlotEntry** destination, ColorBlock* allocator)
  {
    uint count = (uint)(last - first);
    int size = (int)count * 4;
    SlotEntry** end = (SlotEntry**)((byte*)destination + size);
    if (count > 0)
    {
      SafeCopy(destination, (uint)size, first, (uint)size);
    }
    return end;
  }

  internal static unsafe void FillN(SlotEntry** target, uint count, SlotEntry** value, CheckTag check)
  {
    while (count > 0)
    {
      *target = *value;
      count = count - 1;
      target++;
    }
  }

  internal static unsafe SlotEntry** UninitializedCopy(SlotEntry** first, SlotEntry** last, SlotEntry** destination, ColorBlock* allocator, ScalarTag scalar, CheckTag check)
  {
    uint count = (uint)(last - first);
    int size = (int)count * 4;
    SlotEntry** end = (SlotEntry**)((byte*)destination + size);
    if (count > 0)
    {
      SafeCopy(destination, (uint)size, first, (uint)size);
    }
    return end;
  }

  /// <summary>
  /// True when data is the pointer stored at +20 by AttachData.
  /// </summary>
  [return: MarshalAs(UnmanagedType.U1)]
  internal static unsafe bool OwnsData(ImageHeader* header, void* data)
  {
    return *(void**)((byte*)header + 20) == data;
  }

  /// <summary>
  /// Detaches the font's data through DetachData and returns it, so the caller holds the pointer.
  /// </summary>
  internal static unsafe void* DetachResource(ResourceFont* font)
  {
    return DetachData((ImageHeader*)font);
  }

  /// <summary>
  /// Converts an offset to an address in place, as the byte overload does, for image rows. The
  /// width-table, code-map and block overloads below work the same way.
  /// </summary>
  internal static unsafe void RelocatePointer(ImageRows** pointer, void* baseAddress)
  {
    *pointer = (ImageRows*)((nint)(*pointer) + (nint)baseAddress);
  }

  internal static unsafe void RelocatePointer(WidthTable** pointer, void* baseAddress)
  {
    *pointer = (WidthTable*)((nint)(*pointer) + (nint)baseAddress);
  }

  internal static unsafe void RelocatePointer(CodeMap** pointer, void* baseAddress)
  {
    *pointer = (CodeMap*)((nint)(*pointer) + (nint)baseAddress);
  }

  internal static unsafe void RelocateBlockPointer(byte** pointer, void* baseAddress)
  {
    *pointer = (byte*)((nint)(*pointer) + (nint)baseAddress);
  }

  /// <summary>
  /// Stores data at +20 and info at +12. Any previous values are overwritten without being
  /// released.
  /// </summary>
  internal static unsafe void AttachData(ImageHeader* header, void* data, ImageOffset* info)
  {
    *(void**)((byte*)header + 20) = data;
    *(ImageOffset**)((byte*)header + 12) = info;
  }

  /// <summary>
  /// Returns data and clears both fields, so OwnsData is false afterwards for any non-null pointer.
  /// </summary>
  internal static unsafe void* DetachData(ImageHeader* header)
  {
    void* data = *(void**)((byte*)header + 20);
    *(int*)((byte*)header + 20) = 0;
    *(int*)((byte*)header + 12) = 0;
    return data;
  }

  /// <summary>
  /// Width, height and ascent are single bytes at +8, +9 and +10.
  /// </summary>
  internal static unsafe int GetWidth(ImageHeader* header)
  {
    return *((byte*)header + 8);
  }

  internal static unsafe int GetHeight(ImageHeader* header)
  {
    return *((byte*)header + 9);
  }

  internal static unsafe int GetAscent(ImageHeader* header)
  {
    return *((byte*)header + 10);
  }

  /// <summary>
  /// Height minus ascent. Example: 16 and 12 give 4.
  /// </summary>
  internal static unsafe int GetDescent(ImageHeader* header)
  {
    return *((byte*)header + 9) - *((byte*)header + 10);
  }

  /// <summary>
  /// Returns 2 for every header.
  /// </summary>
  internal static unsafe int GetEncoding(ImageHeader* header)
  {
    return 2;
  }

  /// <summary>
  /// Maps a character code to a glyph index through one code map, using the method code at +4. The
  /// first code is at +0 and the method data starts at +12. 65535 means not found or an unknown
  /// method.
  /// </summary>
  internal static unsafe ushort FindGlyphIndex(ImageHeader* header, CodeMap* map, ushort code)
  {
    byte* fields = (byte*)map;
    ushort index = 65535;
    switch (*(ushort*)(fields + 4))
    {
      case 0:
      {
        // Method 0 is a contiguous range starting at a base index. Example: first code 32, base 5
        // and code 65 give 5 - 32 + 65 = 38.
        index = (ushort)((uint)(*(ushort*)(fields + 12)) - (uint)(*(ushort*)fields) + code);
        break;
      }
      case 1:
      {
        // Method 1 is a table of 16-bit indices indexed by code - first. The code must lie within
        // the table, since it is not checked here.
        index = *(ushort*)(fields + (code - *(ushort*)fields) * 2 + 12);
        break;
      }
      case 2:
      {
        // Method 2 is a sorted list of (code, index) pairs, searched by halving. The pair count is
        // at +12, pairs start at +14, and high starts at the last pair. Example: 3 pairs at +14,
        // +18 and +22 give low +14 and high +22.
        CodeMapScan* scan = (CodeMapScan*)(fields + 12);
        CodeMapEntry* low = (CodeMapEntry*)((byte*)scan + 2);
        CodeMapEntry* high = (CodeMapEntry*)(*(ushort*)scan * 4 + (byte*)scan - 2);
        while (low <= high)
        {
          // middle is low plus half the number of pairs between low and high, rounded down, so it
          // always stays on a pair boundary.
          CodeMapEntry* middle = (CodeMapEntry*)(((byte*)high - (byte*)low >> 2) / 2 * 4 + (byte*)low);
          ushort entryCode = *(ushort*)middle;
          if (entryCode < code)
          {
            low = (CodeMapEntry*)((byte*)middle + 4);
          }
          else if (code >= entryCode)
          {
            index = *(ushort*)((byte*)middle + 2);
            break;
          }
          else
          {
            high = (CodeMapEntry*)((byte*)middle - 4);
          }
        }
        break;
      }
    }
    return index;
  }

  /// <summary>
  /// Width records are 3 bytes each, starting 8 bytes into the table and counted from the first
  /// index stored at +0. Example: first index 10 and index 12 give table + 14.
  /// </summary>
  internal static unsafe CharWidths* GetCharWidths(ImageHeader* header, WidthTable* table, ushort index)
  {
    return (CharWidths*)((byte*)table + (index - *(ushort*)table) * 3 + 8);
  }

  /// <summary>
  /// Returns positive when condition is zero or greater. A NaN condition fails the test and gives
  /// negative.
  /// </summary>
  internal static float Select(float condition, float positive, float negative)
  {
    float result;
    if (condition >= 0)
    {
      result = positive;
    }
    else
    {
      result = negative;
    }
    return result;
  }

  /// <summary>
  /// Swaps edges so that left &lt;= right and top &lt;= bottom. Example: (10, 5, 2, 8) becomes (2,
  /// 5, 10, 8).
  /// </summary>
  internal static unsafe void Normalize(FloatRect* rect)
  {
    float* values = (float*)rect;
    float left = values[0];
    float top = values[1];
    float right = values[2];
    float bottom = values[3];
    float width = right - left;
    if (width >= 0)
    {
      values[0] = left;
      values[2] = right;
    }
    else
    {
      values[0] = right;
      values[2] = left;
    }
    float height = bottom - top;
    if (height >= 0)
    {
      values[1] = top;
      values[3] = bottom;
    }
    else
    {
      values[1] = bottom;
      values[3] = top;
    }
  }

  /// <summary>
  /// Handles control codes in text: 9 advances to the next tab stop and returns 1, 10 starts a new
  /// line and returns 3. Every other code returns 0 and leaves the cursor alone.
  /// </summary>
  internal static unsafe int ProcessTag(NarrowFontHandle* processor, ushort code, NarrowPrintContext* context)
  {
    switch (code)
    {
      case 9:
      {
        ProcessTab(processor, context);
        return 1;
      }
      case 10:
      {
        ProcessNewLine(processor, context);
        return 3;
      }
      default:
      {
        return 0;
      }
    }
  }

  /// <summary>
  /// Does the same as ProcessTag and also reports the normalized area the code covers. For a tab,
  /// the rect runs from the cursor x before the tab to the x after it and is one font height tall.
  /// For a new line, it runs from the end of the old line (old x, old y) to the start of the new
  /// line, down to the new y plus the font height.
  /// </summary>
  internal static unsafe int CalculateTagRect(NarrowFontHandle* processor, FloatRect* rect, ushort code, NarrowPrintContext* context)
  {
    float* values = (float*)rect;
    switch (code)
    {
      case 9:
      {
        NativeVector* writer = *(NativeVector**)context;
        values[0] = GetCursorX(writer);
        ProcessTab(processor, context);
        values[2] = GetCursorX(writer);
        values[1] = GetCursorY(writer);
        values[3] = GetFontHeight(writer) + values[1];
        Normalize(rect);
        return 1;
      }
      case 10:
      {
        NativeVector* writer = *(NativeVector**)context;
        values[2] = GetCursorX(writer);
        values[1] = GetCursorY(writer);
        // The line-start x kept at +8 of the print context is where the new line begins.
        float x = *(float*)((byte*)context + 8);
        float y = GetLineHeight(*(NarrowContextHandle**)context) + GetCursorY(writer);
        SetCursor(writer, x, y);
        values[0] = GetCursorX(writer);
        values[3] = GetCursorY(writer) + GetFontHeight(writer);
        Normalize(rect);
        return 3;
      }
      default:
      {
        return 0;
      }
    }
  }

  /// <summary>
  /// Returns the cursor to the line-start x at +8 of the context and moves it down by
  /// GetLineHeight. z is unchanged.
  /// </summary>
  internal static unsafe void ProcessNewLine(NarrowFontHandle* processor, NarrowPrintContext* context)
  {
    NarrowContextHandle* writer = *(NarrowContextHandle**)context;
    float x = *(float*)((byte*)context + 8);
    float y = GetLineHeight(writer) + GetCursorY((NativeVector*)writer);
    SetCursor((NativeVector*)writer, x, y);
  }

  /// <summary>
  /// Moves the cursor to the next tab stop. Stops lie every tabWidth character widths from the line
  /// start at context +8. The fixed width is used when IsFixedWidth is set, otherwise the font
  /// width. A tab width of 0 or less leaves the cursor where it is.
  /// </summary>
  internal static unsafe void ProcessTab(NarrowFontHandle* processor, NarrowPrintContext* context)
  {
    NarrowContextHandle* writer = *(NarrowContextHandle**)context;
    int tabWidth = GetTabWidth(writer);
    if (tabWidth > 0)
    {
      float charWidth;
      if (IsFixedWidth((NativeVector*)writer))
      {
        charWidth = GetFixedWidth((NativeVector*)writer);
      }
      else
      {
        charWidth = GetFontWidth((NativeVector*)writer);
      }
      float step = tabWidth * charWidth;
      float origin = *(float*)((byte*)context + 8);
      // Truncating and adding one moves past the current position, even from a point exactly on a
      // stop. Example: line start 10, char width 8 and tab width 4 give step 32. x 50 gives 40 /
      // 32 = 1, so 2 stops and x 74; x 42 also moves to 74.
      int stops = (int)((double)(GetCursorX((NativeVector*)writer) - origin) / step) + 1;
      SetCursorX((NativeVector*)writer, (float)((double)(float)stops * step + origin));
    }
  }

  /// <summary>
  /// Same control-code handling as the narrow overload, for the wide font handle and print context.
  /// </summary>
  internal static unsafe int ProcessTag(FontHandle* processor, ushort code, PrintContext* context)
  {
    switch (code)
    {
      case 9:
      {
        ProcessTab(processor, context);
        return 1;
      }
      case 10:
      {
        ProcessNewLine(processor, context);
        return 3;
      }
      default:
      {
        return 0;
      }
    }
  }

  /// <summary>
  /// Same rectangle logic as the narrow CalculateTagRect, using the wide context's line height.
  /// </summary>
  internal static unsafe int CalculateTagRect(FontHandle* processor, FloatRect* rect, ushort code, PrintContext* context)
  {
    float* values = (float*)rect;
    switch (code)
    {
      case 9:
      {
        NativeVector* writer = *(NativeVector**)context;
        values[0] = GetCursorX(writer);
        ProcessTab(processor, context);
        values[2] = GetCursorX(writer);
        values[1] = GetCursorY(writer);
        values[3] = GetFontHeight(writer) + values[1];
        Normalize(rect);
        return 1;
      }
      case 10:
      {
        NativeVector* writer = *(NativeVector**)context;
        values[2] = GetCursorX(writer);
        values[1] = GetCursorY(writer);
        float x = *(float*)((byte*)context + 8);
        float y = GetLineHeight(*(ContextHandle**)context) + GetCursorY(writer);
        SetCursor(writer, x, y);
        values[0] = GetCursorX(writer);
        values[3] = GetCursorY(writer) + GetFontHeight(writer);
        Normalize(rect);
        return 3;
      }
      default:
      {
        return 0;
      }
    }
  }

  /// <summary>
  /// Same new-line move as the narrow overload: back to the line start at +8, down by
  /// GetLineHeight.
  /// </summary>
  internal static unsafe void ProcessNewLine(FontHandle* processor, PrintContext* context)
  {
    ContextHandle* writer = *(ContextHandle**)context;
    float x = *(float*)((byte*)context + 8);
    float y = GetLineHeight(writer) + GetCursorY((NativeVector*)writer);
    SetCursor((NativeVector*)writer, x, y);
  }

  /// <summary>
  /// Same tab-stop arithmetic as the narrow ProcessTab, reading the tab width from the wide
  /// context.
  /// </summary>
  internal static unsafe void ProcessTab(FontHandle* processor, PrintContext* context)
  {
    ContextHandle* writer = *(ContextHandle**)context;
    int tabWidth = GetTabWidth(writer);
    if (tabWidth > 0)
    {
      float charWidth;
      if (IsFixedWidth((NativeVector*)writer))
      {
        charWidth = GetFixedWidth((NativeVector*)writer);
      }
      else
      {
        charWidth = GetFontWidth((NativeVector*)writer);
      }
      float step = tabWidth * charWidth;
      float origin = *(float*)((byte*)context + 8);
      int stops = (int)((double)(GetCursorX((NativeVector*)writer) - origin) / step) + 1;
      SetCursorX((NativeVector*)writer, (float)((double)(float)stops * step + origin));
    }
  }

  internal static unsafe void DisposeStringCursor(StringCursor* cursor)
  {
  }

  /// <summary>
  /// Stores the text pointer in the cursor's first word, which AdvanceBy and AdvanceByWide then
  /// move.
  /// </summary>
  internal static unsafe void SetPosition(StringCursor* cursor, sbyte* text)
  {
    *(sbyte**)cursor = text;
  }

  internal static unsafe void SetPosition(StringCursor* cursor, char* text)
  {
    *(char**)cursor = text;
  }

  internal static unsafe void* GetPosition(StringCursor* cursor)
  {
    return *(void**)cursor;
  }

  internal static unsafe FloatRect* ClearRect(FloatRect* rect)
  {
    float* values = (float*)rect;
    values[0] = 0f;
    values[1] = 0f;
    values[2] = 0f;
    values[3] = 0f;
    return rect;
  }

  internal static unsafe FloatRect* SetRect(FloatRect* rect, float left, float top, float right, float bottom)
  {
    float* values = (float*)rect;
    values[0] = left;
    values[1] = top;
    values[2] = right;
    values[3] = bottom;
    return rect;
  }

  internal static unsafe void DisposeRect(FloatRect* rect)
  {
  }

  /// <summary>
  /// Right minus left. The result is negative until Normalize orders the edges.
  /// </summary>
  internal static unsafe float GetRectWidth(FloatRect* rect)
  {
    float* values = (float*)rect;
    return values[2] - values[0];
  }

  internal static unsafe float GetRectHeight(FloatRect* rect)
  {
    float* values = (float*)rect;
    return values[3] - values[1];
  }

  /// <summary>
  /// Passes its arguments to vsnprintf unchanged and returns its result.
  /// </summary>
  internal static unsafe int FormatString(sbyte* buffer, uint size, sbyte* format, sbyte* arguments)
  {
    return PrintFormatted(buffer, size, format, arguments);
  }

  internal static unsafe int FormatString(char* buffer, uint size, char* format, sbyte* arguments)
  {
    return PrintFormatted(buffer, size, format, arguments);
  }

  /// <summary>
  /// Counts bytes before the terminator. The char overload counts 16-bit units the same way.
  /// </summary>
  internal static unsafe int GetLength(sbyte* text)
  {
    sbyte* end = text;
    while (*end != 0)
    {
      end++;
    }
    return (int)(end - text);
  }

  internal static unsafe int GetLength(char* text)
  {
    char* end = text;
    while (*(short*)end != 0)
    {
      end++;
    }
    return (int)(end - text);
  }

  /// <summary>
  /// True when the flag bits selected by mask equal value. Example: flags 6, mask 2 and value 2
  /// give true; mask 3 and value 1 give false, since 6 &amp; 3 is 2.
  /// </summary>
  [return: MarshalAs(UnmanagedType.U1)]
  internal static unsafe bool HasDrawFlags(NarrowContextHandle* writer, uint mask, uint value)
  {
    return (*(int*)((byte*)writer + 104) & (int)mask) == (int)value;
  }

  internal static unsafe int FormatText(sbyte* buffer, uint size, sbyte* format, sbyte* arguments)
  {
    return PrintFormatted(buffer, size, format, arguments);
  }

  internal static unsafe int FormatText(char* buffer, uint size, char* format, sbyte* arguments)
  {
    return PrintFormatted(buffer, size, format, arguments);
  }

  internal static unsafe int GetStringLength(sbyte* text)
  {
    sbyte* end = text;
    while (*end != 0)
    {
      end++;
    }
    return (int)(end - text);
  }

  internal static unsafe int GetStringLength(char* text)
  {
    char* end = text;
    while (*(short*)end != 0)
    {
      end++;
    }
    return (int)(end - text);
  }

  [return: MarshalAs(UnmanagedType.U1)]
  internal static unsafe bool HasDrawFlags(ContextHandle* writer, uint mask, uint value)
  {
    return (*(int*)((byte*)writer + 104) & (int)mask) == (int)value;
  }

  /// <summary>
  /// Releases only the element storage. The context block itself stays allocated.
  /// </summary>
  internal static unsafe void DestroyContext(NarrowContextHandle* writer)
  {
    ReleaseElements((NativeVector*)writer);
  }

  /// <summary>
  /// The context extends the writer layout with line space at +92, char space at +96, tab width in
  /// characters at +100, draw flags at +104 and a tag processor pointer at +108.
  /// </summary>
  internal static unsafe void SetCharSpace(NarrowContextHandle* writer, float space)
  {
    *(float*)((byte*)writer + 96) = space;
  }

  internal static unsafe void SetLineSpace(NarrowContextHandle* writer, float space)
  {
    *(float*)((byte*)writer + 92) = space;
  }

  internal static unsafe float GetCharSpace(NarrowContextHandle* writer)
  {
    return *(float*)((byte*)writer + 96);
  }

  internal static unsafe float GetLineSpace(NarrowContextHandle* writer)
  {
    return *(float*)((byte*)writer + 92);
  }

  /// <summary>
  /// ProcessTab multiplies this count by the character width, and a value of 0 or less turns tabs
  /// off.
  /// </summary>
  internal static unsafe void SetTabWidth(NarrowContextHandle* writer, int width)
  {
    *(int*)((byte*)writer + 100) = width;
  }

  internal static unsafe int GetTabWidth(NarrowContextHandle* writer)
  {
    return *(int*)((byte*)writer + 100);
  }

  internal static unsafe void SetDrawFlags(NarrowContextHandle* writer, uint flags)
  {
    *(int*)((byte*)writer + 104) = (int)flags;
  }

  internal static unsafe uint GetDrawFlags(NarrowContextHandle* writer)
  {
    return (uint)(*(int*)((byte*)writer + 104));
  }

  /// <summary>
  /// Stores the processor pointer at +108, where GetTagProcessor reads it back.
  /// </summary>
  internal static unsafe void SetTagProcessor(NarrowContextHandle* writer, NarrowFontHandle* processor)
  {
    *(NarrowFontHandle**)((byte*)writer + 108) = processor;
  }

  internal static unsafe NarrowFontHandle* GetTagProcessor(NarrowContextHandle* writer)
  {
    return *(NarrowFontHandle**)((byte*)writer + 108);
  }

  /// <summary>
  /// Finds the terminator, then measures with the length overload. MeasureHeight and MeasureRect do
  /// the same.
  /// </summary>
  internal static unsafe float MeasureWidth(NarrowContextHandle* writer, sbyte* text)
  {
    sbyte* end = text;
    while (*end != 0)
    {
      end++;
    }
    uint length = (uint)(end - text);
    return MeasureWidth(writer, text, (int)length);
  }

  internal static unsafe float MeasureHeight(NarrowContextHandle* writer, sbyte* text)
  {
    sbyte* end = text;
    while (*end != 0)
    {
      end++;
    }
    uint length = (uint)(end - text);
    return MeasureHeight(writer, text, (int)length);
  }

  internal static unsafe void MeasureRect(NarrowContextHandle* writer, FloatRect* rect, sbyte* text)
  {
    sbyte* end = text;
    while (*end != 0)
    {
      end++;
    }
    uint length = (uint)(end - text);
    MeasureRect(writer, rect, text, (int)length);
  }

  /// <summary>
  /// Clears the element list first, so only this text's elements remain. It then prints through
  /// PrintText and returns the width PrintText reports; afterwards the cursor is written back with
  /// its current x and y.
  /// </summary>
  internal static unsafe float Print(NarrowContextHandle* writer, sbyte* text)
  {
    sbyte* end = text;
    while (*end != 0)
    {
      end++;
    }
    uint length = (uint)(end - text);
    ClearElements((NativeVector*)writer);
    float width = PrintText(writer, text, (int)length);
    SetCursor((NativeVector*)writer, GetCursorX((NativeVector*)writer), GetCursorY((NativeVector*)writer));
    return width;
  }

  /// <summary>
  /// Same as the other Print overload, with an explicit byte length instead of a terminator scan.
  /// </summary>
  internal static unsafe float Print(NarrowContextHandle* writer, sbyte* text, int length)
  {
    ClearElements((NativeVector*)writer);
    float width = PrintText(writer, text, length);
    SetCursor((NativeVector*)writer, GetCursorX((NativeVector*)writer), GetCursorY((NativeVector*)writer));
    return width;
  }

  /// <summary>
  /// Detaches the shared narrow buffer, records a new size and returns the old pointer so the
  /// caller can release it. The buffer is static, so every narrow context shares it.
  /// </summary>
  internal static unsafe void* ResetNarrowBuffer(uint size)
  {
    sbyte* previous = narrowBuffer;
    narrowBuffer = null;
    narrowBufferSize = size;
    return previous;
  }

  /// <summary>
  /// Installs a new shared buffer and size and returns the one it replaces, which the caller still
  /// holds.
  /// </summary>
  internal static unsafe void* SetNarrowBuffer(sbyte* buffer, uint size)
  {
    sbyte* previous = narrowBuffer;
    narrowBuffer = buffer;
    narrowBufferSize = size;
    return previous;
  }

  internal static uint GetNarrowBufferSize()
  {
    return narrowBufferSize;
  }

  internal static unsafe void* GetNarrowBuffer()
  {
    return narrowBuffer;
  }

  internal static unsafe void DestroyContext(ContextHandle* writer)
  {
    ReleaseElements((NativeVector*)writer);
  }

  /// <summary>
  /// Same offsets as the narrow context: char space at +96, line space at +92.
  /// </summary>
  internal static unsafe void SetCharSpace(ContextHandle* writer, float space)
  {
    *(float*)((byte*)writer + 96) = space;
  }

  internal static unsafe void SetLineSpace(ContextHandle* writer, float space)
  {
    *(float*)((byte*)writer + 92) = space;
  }

  internal static unsafe float GetCharSpace(ContextHandle* writer)
  {
    return *(float*)((byte*)writer + 96);
  }

  internal static unsafe float GetLineSpace(ContextHandle* writer)
  {
    return *(float*)((byte*)writer + 92);
  }

  internal static unsafe void SetTabWidth(ContextHandle* writer, int width)
  {
    *(int*)((byte*)writer + 100) = width;
  }

  internal static unsafe int GetTabWidth(ContextHandle* writer)
  {
    return *(int*)((byte*)writer + 100);
  }

  internal static unsafe void SetDrawFlags(ContextHandle* writer, uint flags)
  {
    *(int*)((byte*)writer + 104) = (int)flags;
  }

  internal static unsafe uint GetDrawFlags(ContextHandle* writer)
  {
    return (uint)(*(int*)((byte*)writer + 104));
  }

  internal static unsafe void SetTagProcessor(ContextHandle* writer, FontHandle* processor)
  {
    *(FontHandle**)((byte*)writer + 108) = processor;
  }

  internal static unsafe FontHandle* GetTagProcessor(ContextHandle* writer)
  {
    return *(FontHandle**)((byte*)writer + 108);
  }

  internal static unsafe float MeasureWidth(ContextHandle* writer, char* text)
  {
    char* end = text;
    while (*(short*)end != 0)
    {
      end++;
    }
    uint length = (uint)(end - text);
    return MeasureWidth(writer, text, (int)length);
  }

  internal static unsafe float MeasureHeight(ContextHandle* writer, char* text)
  {
    char* end = text;
    while (*(short*)end != 0)
    {
      end++;
    }
    uint length = (uint)(end - text);
    return MeasureHeight(writer, text, (int)length);
  }

  internal static unsafe void MeasureRect(ContextHandle* writer, FloatRect* rect, char* text)
  {
    char* end = text;
    while (*(short*)end != 0)
    {
      end++;
    }
    uint length = (uint)(end - text);
    MeasureRect(writer, rect, text, (int)length);
  }

  internal static unsafe float Print(ContextHandle* writer, char* text, int length)
  {
    ClearElements((NativeVector*)writer);
    float width = PrintText(writer, text, length);
    SetCursor((NativeVector*)writer, GetCursorX((NativeVector*)writer), GetCursorY((NativeVector*)writer));
    return width;
  }

  /// <summary>
  /// Wide counterpart of ResetNarrowBuffer: it clears the pointer, records size and returns the
  /// previous buffer.
  /// </summary>
  internal static unsafe void* ResetWideBuffer(uint size)
  {
    char* previous = wideBuffer;
    wideBuffer = null;
    wideBufferSize = size;
    return previous;
  }

  internal static unsafe void* SetWideBuffer(char* buffer, uint size)
  {
    char* previous = wideBuffer;
    wideBuffer = buffer;
    wideBufferSize = size;
    return previous;
  }

  internal static uint GetWideBufferSize()
  {
    return wideBufferSize;
  }

  internal static unsafe void* GetWideBuffer()
  {
    return wideBuffer;
  }

  /// <summary>
  /// Same checks as the mutable begin iterator, filling a const iterator.
  /// </summary>
  internal static unsafe ConstSlotIterator* GetBeginIterator(SlotVector* vector, ConstSlotIterator* iterator)
  {
    SlotEntry** begin = *(SlotEntry***)((byte*)vector + 4);
    *(int*)iterator = 0;
    if (!(begin <= *(SlotEntry***)((byte*)vector + 8)))
    {
      Abort();
    }
    *(SlotVector**)iterator = vector;
    *(SlotEntry***)((byte*)iterator + 4) = begin;
    return iterator;
  }

  internal static unsafe ConstSlotIterator* GetEndIterator(SlotVector* vector, ConstSlotIterator* iterator)
  {
    SlotEntry** end = *(SlotEntry***)((byte*)vector + 8);
    *(int*)iterator = 0;
    if (!(*(SlotEntry***)((byte*)vector + 4) <= end))
    {
      Abort();
    }
    *(SlotVector**)iterator = vector;
    *(SlotEntry***)((byte*)iterator + 4) = end;
    return iterator;
  }

  internal static float Min(float first, float second)
  {
    float result;
    if (first > second)
    {
      result = second;
    }
    else
    {
      result = first;
    }
    return result;
  }

  internal static float Max(float first, float second)
  {
    float result;
    if (first < second)
    {
      result = second;
    }
    else
    {
      result = first;
    }
    return result;
  }

  /// <summary>
  /// Returns the raw position word at +4 without checking the owner.
  /// </summary>
  internal static unsafe SlotEntry** GetIteratorPointer(ConstSlotIterator* iterator)
  {
    return *(SlotEntry***)((byte*)iterator + 4);
  }

  internal static unsafe ScalarTag GetIteratorScalarTag(ConstSlotIterator* iterator, SlotEntry*** pointer)
  {
    return default(ScalarTag);
  }

  internal static unsafe SlotEntry** UninitializedCopyChecked(SlotEntry** first, SlotEntry** last, SlotEntry** destination, ColorBlock* allocator, ScalarTag scalar, CheckTag check)
  {
    uint count = (uint)(last - first);
    int size = (int)count * 4;
    SlotEntry** end = (SlotEntry**)((byte*)destination + size);
    if (count > 0)
    {
      SafeCopy(destination, (uint)size, first, (uint)size);
    }
    return end;
  }

  internal static unsafe SlotEntry** GetIteratorPointer(ConstSlotIterator* iterator, ElementTag tag)
  {
    return *(SlotEntry***)((byte*)iterator + 4);
  }

  internal static unsafe SlotEntry** GetIteratorTarget(ConstSlotIterator* iterator)
  {
    return *(SlotEntry***)((byte*)iterator + 4);
  }

  /// <summary>
  /// Reverses the byte order. Example: 0x11223344 becomes 0x44332211. DecodeHuffman uses it so that
  /// the first byte of each stream word ends up on top.
  /// </summary>
  internal static uint SwapBytes(uint value)
  {
    return (value & 65280u | value << 16) << 8 | (value & 16711680u | value >> 16) >> 8;
  }

  /// <summary>
  /// Child address: the node address rounded down to even, plus 2, plus twice the 6-bit offset in
  /// the node byte, plus direction (0 or 1). Example: node at 101 with offset 3 and direction 1
  /// gives 100 + 6 + 1 + 2 = 109.
  /// </summary>
  internal static unsafe byte* NextNode(byte* node, uint direction)
  {
    return (byte*)((*node & 63) * 2 + ((int)direction + ((nint)node & -2)) + 2);
  }

  /// <summary>
  /// Sets up incremental decoder state: source at +0, an output pointer at +8 aimed at +28 inside
  /// the state itself, counters at +4, +12 and +16 at zero, the 16-bit field at +20 at -1 and the
  /// byte at +25 at 4.
  /// </summary>
  internal static unsafe void InitializeDecoder(DecoderState* state, void* source)
  {
    byte* fields = (byte*)state;
    *(void**)fields = source;
    *(int*)(fields + 4) = 0;
    *(sbyte*)(fields + 24) = 0;
    *(short*)(fields + 20) = -1;
    *(byte**)(fields + 8) = fields + 28;
    *(int*)(fields + 16) = 0;
    *(sbyte*)(fields + 23) = 0;
    *(int*)(fields + 12) = 0;
    *(sbyte*)(fields + 22) = 0;
    *(sbyte*)(fields + 25) = 4;
  }

  /// <summary>
  /// Decodes a tree-coded bit stream into 4-byte words. The header word holds the symbol bit size
  /// in its low 4 bits and the output byte count in its upper 24 bits. The tree follows at source +
  /// 4, with its first byte giving its size. The bit stream starts tree * 2 + 2 bytes after the
  /// tree.
  /// </summary>
  internal static unsafe void DecodeHuffman(void* source, void* destination)
  {
    uint* output = (uint*)destination;
    byte* tree = (byte*)source + 4;
    byte* root = tree + 1;
    uint dataBits = *(byte*)source & 15u;
    uint value = 0;
    uint collected = 0;
    // Symbols per output word: 4-bit symbols give (4 & 7) + 4 = 8 and 8-bit symbols give (8 & 7) +
    // 4 = 4, filling 32 bits either way.
    uint symbolsPerWord = (dataBits & 7u) + 4u;
    uint header = *(uint*)source;
    int remaining = (int)(header >> 8);
    uint* bits = (uint*)(*tree * 2 + tree + 2);
    byte* node = root;
    while (remaining > 0)
    {
      // Each stream word is byte-swapped so that bits can be consumed from bit 31 down.
      uint word = SwapBytes(*bits);
      bits++;
      for (int bit = 31; bit >= 0; bit--)
      {
        uint direction = word >> 31;
        byte current = *node;
        // Shifting the node byte by direction moves that side's leaf flag into bit 7: bit 7 marks
        // the left child as a leaf and bit 6 the right. The child address is computed as in
        // NextNode.
        int flags = current << (int)direction;
        node = (byte*)((current & 63) * 2 + ((int)direction + ((nint)node & -2)) + 2);
        if ((flags & 128) != 0)
        {
          // The symbol enters at the top of value while earlier symbols move down, so a full word
          // has the first symbol in its lowest bits. The word is swapped back before it is stored,
          // and the remaining count drops by 4. Output is written in whole words, so the
          // destination must hold the byte count rounded up to 4.
          value = (uint)(*node) << 32 - (int)dataBits | value >> (int)dataBits;
          node = root;
          collected = collected + 1;
          if (collected == symbolsPerWord)
          {
            *output = SwapBytes(value);
            output++;
            remaining = remaining - 4;
            collected = 0;
          }
        }
        // Decoding stops as soon as the byte count is used up, even in the middle of a word, so
        // the rest of that stream word is never read.
        if (remaining <= 0)
        {
          return;
        }
        word = word * 2u;
      }
    }
  }

  /// <summary>
  /// width must be between 0 and 31, because C# masks the shift count and a width of 32 would give
  /// an empty mask. Example: 0xF0 with shift 4 and width 4 gives 15.
  /// </summary>
  internal static uint ExtractBits(uint value, int shift, int width)
  {
    return value >> shift & (1u << width) - 1u;
  }
}
