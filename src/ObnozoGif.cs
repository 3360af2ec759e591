/*
 * Writes GIF89a files byte by byte through C runtime calls on a FILE handle, and owns a list of
 * images held in unmanaged buffers. OpenFile writes the signature, the logical screen and, for
 * animation, a looping application block; WriteImage then writes each frame's optional graphic
 * control block, descriptor, local color table and LZW data; WriteComment adds comment blocks;
 * CloseFile writes the trailer and closes the handle. The handle f and the WritingFile flag carry
 * this order between calls, and Dispose frees the image list before closing the file. Nested types
 * model the GIF blocks with their packed bit fields and the LZW string table, and helpers reorder
 * rows for interlacing and flipping.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

    class ObnozoGIFFile : IDisposable
    {
         /// <summary>
         /// Set by OpenFile from IsAnimated and reset by CloseFile.
         /// </summary>
         private bool Animated;
        /// <summary>
        /// C runtime FILE handle; IntPtr.Zero whenever no file is open. OpenFile sets it and
        /// CloseFile resets it.
        /// </summary>
        private IntPtr f;
        private unsafe sbyte* g_Comment;
        /// <summary>
        /// True from a successful OpenFile until CloseFile; WriteImage refuses to write without it,
        /// and CloseFile writes the trailer only while it is set.
        /// </summary>
        private bool WritingFile;
        /// <summary>
        /// Holds the reason for the last OpenFile failure; it starts as a generic message.
        /// </summary>
        public string errormsg;

        /// <summary>
        /// File output and unmanaged memory both go through msvcrt.dll, so any buffer released here
        /// with free has to come from this same malloc.
        /// </summary>
        [DllImport("msvcrt.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern unsafe void* malloc(uint size);

        [DllImport("msvcrt.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern unsafe void free(void* memblock);

        [DllImport("msvcrt.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern unsafe void* memset(void* dest, int c, uint count);

        [DllImport("msvcrt.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern unsafe void* memcpy(void* dest, void* src, uint count);

        [DllImport("msvcrt.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int putc(int c, IntPtr stream);

        [DllImport("msvcrt.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int fclose(IntPtr stream);

        [DllImport("msvcrt.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern unsafe uint fwrite(void* buffer, uint size, uint count, IntPtr stream);

        [DllImport("msvcrt.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern unsafe uint strlen(sbyte* str);

        [DllImport("msvcrt.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern unsafe IntPtr fopen(sbyte* filename, sbyte* mode);


    /// <summary>
    /// Logical screen descriptor, written by OpenFile in this field order right after the
    /// signature.
    /// </summary>
    public class ScreenDescriptor
    {
        public ushort ScreenWidth;			// These only apply to the initial GIF file.
														// They define the logical screen that the individual images use.
        public ushort ScreenHeight;
        public byte PackedFields;
        public byte Background;
        public byte PixelAspectRatio;

        public ScreenDescriptor()
        {
		ScreenWidth = 0;
		ScreenHeight = 0;
		PackedFields = 0;
		Background = 0;
		PixelAspectRatio = 0;
        }

        /// <summary>
        /// Bits 0-2 store the count minus one, so a stored 7 reads back as 8.
        /// </summary>
        public int GetBitsPerPixel()
        {
            int bpp = PackedFields & 7;
            bpp += 1;
            return bpp;
        }

        public bool HasColorTable()
        {
            return (PackedFields & 128) != 0;
        }

        public void SetBitsPerPixel(int bpp)
        {
            // The mask 136 keeps only bit 7, the color table flag, and bit 3, so bits 0-2 and 4-6
            // get fresh values instead of being ORed onto old ones.
            bpp -= 1;
            // For example, bpp 8 stores 7 in bits 0-2 and 7<<4 = 0x70 in bits 4-6.
            PackedFields &= 136;
            PackedFields |= (byte)bpp;
            bpp <<= 4;
            PackedFields |= (byte)bpp;
        }
    };

    /// <summary>
    /// PackedFields bit 7 flags a local color table and bit 6 interlacing; bits 0-2 hold the table
    /// size as bits per pixel minus one, which WriteImage ORs in directly.
    /// </summary>
    public class ImageDescriptor
    {
        public ushort xPos;
        public ushort yPos;
        public ushort Width;
        public ushort Height;
        public byte PackedFields;

        public ImageDescriptor()
        {
		xPos = 0;
		yPos = 0;
		Width = 0;
		Height = 0;
		PackedFields = 0;
        }

        public bool Interlaced()
        {
            return (PackedFields & 64) != 0;
        }

        public void Interlaced(bool SetInterlaced)
        {
            if (SetInterlaced)
            {
                PackedFields |= 64;
            }
            else
            {
                PackedFields &= unchecked((byte)(~64));
            }
        }

        public void LocalColorTable(bool SetHasLCT)
        {
            if (SetHasLCT)
            {
                PackedFields |= 128;
            }
            else
            {
                PackedFields &= unchecked((byte)(~128));
            }
        }

        public bool LocalColorTable()
        {
            return (PackedFields & 128) != 0;
        }

    }

    /// <summary>
    /// BlockSize 4 counts the bytes after it in the block: the packed byte, the two-byte Delay and
    /// the Transparent color index.
    /// </summary>
    public class GraphicControlExtension
    {
        public byte BlockSize;
        public byte PackedFields;
        /// <summary>
        /// In hundredths of a second, as GIF defines it, written little-endian by WriteShort.
        /// </summary>
        public ushort Delay;
        public byte Transparent;

        public GraphicControlExtension()
        {
		BlockSize = 4;
		PackedFields = 0;
		Delay = 0;
		Transparent = 0;
        }

        /// <summary>
        /// The disposal method sits in bits 2-4 (mask 28); PackedFields 9 gives (9 &amp; 28)
        /// &gt;&gt; 2 = 2.
        /// </summary>
        public int GetDisposalMethod()
        {
            return (PackedFields & 28) >> 2;
        }

        public bool HasTransparency()
        {
            return ((PackedFields & 1) != 0);
        }

        /// <summary>
        /// The method is cut to three bits before shifting, so method 2 becomes 8, and bits outside
        /// 2-4 keep their values.
        /// </summary>
        public void SetDisposalMethod(int method)
        {
            PackedFields &= unchecked((byte)(~28));
            PackedFields |= (byte)((method & 7) << 2);
        }

        public void SetTransparency(bool HasTransparency)
        {
            if (HasTransparency)
                PackedFields |= 1;
            else
                PackedFields &= unchecked((byte)(~1));
        }
    };

    /// <summary>
    /// Maps a (prefix code, next byte) pair to its code through a flat array of 1048576 shorts, one
    /// slot per possible pair, with -1 meaning absent.
    /// </summary>
    public class LZWCompressionTable : IDisposable
    {
        private unsafe short* indices;
        private int ClearCode;
        private int EOICode;
        private short size;

        private void Clear()
        {
            unsafe
            {
                // memset fills every byte with 0xFF, so each short reads back as -1.
                memset(indices, -1, 1048576 * sizeof(short));
            }

            size = 0;
        }

        int Hash(int PrefixIndex, byte K)
        {
            // The byte sits above the 12-bit prefix, so every prefix below 4096 paired with any
            // byte gets its own slot; the largest, byte 255 with prefix 4095, is 1048575, and the
            // modulo leaves it unchanged.
            int hash = K << 12;
            hash |= PrefixIndex;

            hash %= 1048576;

            return hash;
        }

        public unsafe LZWCompressionTable(int BitsPerPixel)
        {
            indices = (short*)malloc(1048576 * sizeof(short));

            Init(BitsPerPixel);
        }

        public void Init(int BitsPerPixel)
        {
            // Root codes 0 to 2^BitsPerPixel - 1 are added under prefix 4095, then size skips two
            // places for the clear and end codes; with 8 bits the first free code is 258.
            Clear();

            int InitPixel = 1 << BitsPerPixel;
            ClearCode = 1 << BitsPerPixel;
            EOICode = ClearCode + 1;

            size = 0;

            // Add in the default colors indices
            for (int i = 0; i < InitPixel; ++i)
                Add(4095, (byte)(i));

            size = (short)(InitPixel + 2);
        }

        public unsafe bool IsItemInTable(int PrefixIndex, byte K, int* OutIndex)
        {
            // Prefix 4095 stands for the empty string, so a single byte is found as its own root
            // code without a lookup.
            if (PrefixIndex == 4095)
            {
                *OutIndex = K;
                return true;
            }
            int hash = Hash(PrefixIndex, K);

            if (indices[hash] != -1)
            {
                *OutIndex = indices[hash];
                return true;
            }

            return false;
        }

        public unsafe int Add(int PrefixIndex, byte K)
        {
            // Stores the current size as the pair's code and returns the size after incrementing,
            // which is the next free code rather than the code just assigned.
            int CurIndex = Hash(PrefixIndex, K);
            indices[CurIndex] = size;
            size = (short)(size + 1);

            return size;
        }

        private unsafe void FreeIndices()
        {
            free(indices);

            size = 0;
        }

        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            if (disposing)
            {
                this.FreeIndices();
            }
        }

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }
    };

    /// <summary>
    /// FreeImage releases bits, palette and Comment with free, so each must be null or come from
    /// malloc.
    /// </summary>
    public class Image
    {
        public int Width, Height;
        public unsafe byte* bits;
        public unsafe uint* palette;
        public ushort xPos, yPos;
        public GraphicControlExtension GCE;
        public unsafe sbyte* Comment;

        public unsafe Image()
        {
    	    Width = 0;
    	    Height = 0;
    	    bits = null;
    	    xPos = 0;
    	    yPos = 0;
    	    GCE = null;
    	    Comment = null;
        }
    };

    public class TableItem
    {
        public unsafe sbyte* Data;
	    public int Length;

        public unsafe TableItem()
        {
    	    Data = null;
    	    Length = 0;
        }
    };

    /// <summary>
    /// Images owned by this object; FreeImage and FreeImages free their buffers and remove them.
    /// </summary>
    public readonly List<Image> Images = new List<Image>();

     public AddImageCallback AddImage = null;
     public ProgressCallback ProgressUpdate = null;

    public unsafe delegate void AddImageCallback([In] int w, [In] int h, [In] byte* bits, [In] int* palette, [In] ushort xPos, [In] ushort yPos, [In, Out ] sbyte* Comment);
    public delegate void ProgressCallback(int NumImgsLoaded);

     private unsafe void DeInterlace([In, Out] byte* imgbits, [In] int w, [In] int h)
    {
        int i;

        // We need a memory copy of the image because otherwise the copy to 
        // the deinterlaced position will overwrite different parts of the
        // same image on destination bytes...
        byte * img = (byte*)malloc((uint)(w * h));

        // If the copy buffer can't be allocated, the image is left as it was, still interlaced.
        if (img == null) return;

        memset(img, 0, ((uint)w * (uint)h));
        // Source rows come in GIF pass order: every 8th row from 0, every 8th from 4, every 4th
        // from 2, then every 2nd from 1. idx1st, idx2nd and idx3rd are the last source indices of
        // the first three passes; for h = 10 they are 1, 2 and 4, and source rows 0-9 land on rows
        // 0, 8, 4, 2, 6, 1, 3, 5, 7, 9.
        int idx1st = (h - 1) / 8;

        int idx2nd = idx1st + (h + 3) / 8;
        int idx3rd = idx2nd + (h + 1) / 4;

        for (i = 0; i < h; ++i)
        {
            int dest;
            if (i <= idx1st)
            {
                dest = i * 8;
            }
            else
            {
                if (i <= idx2nd)
                {
                    dest = (i - idx1st - 1) * 8 + 4;
                }
                else
                {
                    if (i <= idx3rd)
                    {
                        dest = (i - idx2nd - 1) * 4 + 2;
                    }
                    else
                    {
                        dest = (i - idx3rd - 1) * 2 + 1;
                    }
                }
            }

            // Any target past the last row is skipped.
            if (dest < h)
            {
                memcpy(img + dest * w, imgbits + i * w, (uint)w);
            }
        }

        memcpy(imgbits, img, ((uint)w * (uint)h));

        free(img);
    }

    // Reads the next code value from the current image.
    private unsafe short GetNextCode([In] byte* compbits, [In, Out] int* BitPosition, [In] int CodeSize)
    {
        // Codes are packed least significant bit first, as GIF stores them. With BitPosition 13
        // and CodeSize 9 it reads from byte 1, shifts right by 5, keeps 9 bits with mask 511 and
        // moves BitPosition to 22.
        int BitMask = (1 << CodeSize) - 1;
        int ByteIndex = *BitPosition / 8;

        // I hope I'm reading 32-bits at a time, or we might be overflowing the buffer;
        int rval = *(int*)(compbits + ByteIndex);

        // Shift out any bits we have already read;
        rval = rval >> (*BitPosition % 8);

        // Mask off the bits we want
        rval = rval & BitMask;

        *BitPosition = *BitPosition + CodeSize;
        // An offset of at most 7 bits plus a code of at most 12 spans 19 bits, so the four bytes
        // read hold the whole code, and the mask drops any bits the signed shift carried in.
        return (short)rval;
    }

    // We need a memory copy of the image because otherwise the copy to
    // the deinterlaced position will overwrite different parts of the
    // same image on destination bytes...
    private unsafe void Interlace([In, Out] byte* imgbits, [In] int w, [In] int h)
    {
        // Rows are copied in pass order to consecutive output rows; each row falls in exactly one
        // pass, so idxout ends at h. For h = 10 the output holds source rows 0, 8, 4, 2, 6, 1, 3,
        // 5, 7, 9.
        int i;
        byte * interlaced = (byte*)malloc((uint)(w * h));
        // When allocation fails the image keeps its row order.
        if (interlaced == null) return;
        memset(interlaced, 0, ((uint)w * (uint)h));
        int idxout = 0;

        // Every 8th row starting from 0
        for (i = 0; i < h; i += 8)
        {
            memcpy(interlaced + idxout * w, imgbits + i * w, (uint)w);
            ++idxout;
        }

        // Every 8th row starting from 4
        for (i = 4; i < h; i += 8)
        {
            memcpy(interlaced + idxout * w, imgbits + i * w, (uint)w);
            ++idxout;
        }

        // Every 4th row starting from 2
        for (i = 2; i < h; i += 4)
        {
            memcpy(interlaced + idxout * w, imgbits + i * w, (uint)w);
            ++idxout;
        }

        // Every other row starting from 1
        for (i = 1; i < h; i += 2)
        {
            memcpy(interlaced + idxout * w, imgbits + i * w, (uint)w);
            ++idxout;
        }

        memcpy(imgbits, interlaced, ((uint)w * (uint)h));

        free(interlaced);
    }

    public unsafe ObnozoGIFFile()
    {
        f = IntPtr.Zero;
        WritingFile = false;
        AddImage = null;
        ProgressUpdate = null;
        g_Comment = null;
        Animated = false;
        errormsg = "An unspecified error has occured";
    }




    void ReleaseImages()
    {
        this.FreeImages();
    }

    /// <summary>
    /// The ';' trailer ends the GIF stream. After one call both flags are cleared, so a second call
    /// only resets Animated.
    /// </summary>
    public unsafe void CloseFile()
    {
        if (WritingFile)
        {
            putc(';', f);
            WritingFile = false;
        }

        if (f != IntPtr.Zero)
        {
            fclose(f);
            f = IntPtr.Zero;
        }
        Animated = false;
    }

    // Creates the file and writes the GIF89a header and the logical screen, with no global color
    // table. An animated file also gets the application extension that loops it forever.
    public unsafe bool OpenFile([In] sbyte* FileName, [In] int Width, [In] int Height, [In] bool IsAnimated)
    {
        // The mode "wb" opens in binary, so the C runtime doesn't translate bytes equal to a
        // newline inside the image data.
        sbyte* mode = stackalloc sbyte[3];
        mode[0] = (sbyte)'w';
        mode[1] = (sbyte)'b';
        mode[2] = 0;

        // Any file already open here is finished with its trailer and closed before the handle is
        // replaced.
        CloseFile();
        f = fopen(FileName, mode);
        if (f == IntPtr.Zero)
        {
            errormsg = "Could not create the file " + new string(FileName);
            return false;
        }
        WritingFile = true;
        Animated = IsAnimated;

        // SetBitsPerPixel(8) makes PackedFields 0x77; bit 7 stays clear, so each image has to
        // bring its own color table.
        ScreenDescriptor Screen = new ScreenDescriptor();
        Screen.ScreenWidth = (ushort)Width;
        Screen.ScreenHeight = (ushort)Height;
        Screen.SetBitsPerPixel(8);

        // Width and height follow the six-byte signature as little-endian 16-bit values, then the
        // packed byte, background index and aspect ratio.
        WriteString("GIF89a");
        WriteShort(Screen.ScreenWidth);
        WriteShort(Screen.ScreenHeight);
        putc(Screen.PackedFields, f);
        putc(Screen.Background, f);
        putc(Screen.PixelAspectRatio, f);

        if (Animated)
        {
            // The application extension: 11 bytes of name, then a 3-byte sub-block holding 1 and
            // a loop count of 0, which means forever.
            putc('!', f);
            putc(255, f);
            putc(11, f);
            WriteString("NETSCAPE2.0");
            putc(3, f);
            putc(1, f);
            WriteShort(0);
            putc(0, f);
        }
        return true;
    }

    // Writes one image: its graphic control block when GCE is given, its descriptor, a local color
    // table of 2^BitsPerPixel entries (the first three bytes of each palette entry: R, G, B), and
    // its LZW data in sub-blocks of at most 255 bytes.
    public unsafe bool WriteImage([In] byte* bits, [In] uint* palette, [In] int Width, [In] int Height, [In] int BitsPerPixel, [In] GraphicControlExtension GCE)
    {
        // Without a file opened by OpenFile nothing is written and the call returns false.
        if (!WritingFile)
        {
            return false;
        }

        if (GCE != null)
        {
            // 0x21 then 249 introduce the graphic control block; the closing 0 ends its
            // sub-blocks.
            putc('!', f);
            putc(249, f);
            putc(GCE.BlockSize, f);
            putc(GCE.PackedFields, f);
            WriteShort(GCE.Delay);
            putc(GCE.Transparent, f);
            putc(0, f);
        }

        ImageDescriptor Descriptor = new ImageDescriptor();
        Descriptor.Width = (ushort)Width;
        Descriptor.Height = (ushort)Height;
        Descriptor.LocalColorTable(true);
        // With BitsPerPixel 8 this gives 0x80 | 7 = 0x87, a 256-entry local table. xPos and yPos
        // stay 0, so every image sits at the screen's top left.
        Descriptor.PackedFields |= (byte)(BitsPerPixel - 1);

        putc(',', f);
        WriteShort(Descriptor.xPos);
        WriteShort(Descriptor.yPos);
        WriteShort(Descriptor.Width);
        WriteShort(Descriptor.Height);
        putc(Descriptor.PackedFields, f);

        for (int i = 0; i < (1 << BitsPerPixel); ++i)
        {
            fwrite(palette + i, 3, 1, f);
        }

        // This byte is the LZW minimum code size the decoder starts from, and WriteLZW gets the
        // same value.
        putc(BitsPerPixel, f);
        WriteLZW(bits, Width * Height, BitsPerPixel);
        // The zero-length sub-block ends the image data.
        putc(0, f);

        return true;
    }

    // Codes start one bit wider than the pixels, after a clear code. Each code added that needs
    // another bit widens the codes after it, as a decoder reading them does, and a full table
    // (4096 codes) is cleared and started again.
    private unsafe void WriteLZW([In] byte* bits, [In] int count, [In] int BitsPerPixel)
    {
        LZWCompressionTable Table = new LZWCompressionTable(BitsPerPixel);
        ObnozoBitVector Vector;
        int ClearCode = 1 << BitsPerPixel;
        int CodeSize = BitsPerPixel + 1;
        int NextCode = ClearCode + 2;
        // Prefix holds the code of the string matched so far; 4095 marks it empty, so the first
        // pixel is always found as its root code.
        int Prefix = 4095;
        int Index;

        Module1.InitBitVector(&Vector, count * 2 + 16);
        Module1.AppendBitVectorCode(&Vector, ClearCode, CodeSize);

        for (int i = 0; i < count; ++i)
        {
            // While the match plus this pixel is in the table, the match grows and nothing is
            // written.
            if (Table.IsItemInTable(Prefix, bits[i], &Index))
            {
                Prefix = Index;
                continue;
            }

            // On a miss the code of the match is written, the extended string takes the next code,
            // and the pixel alone starts the next match, since its root code equals its value.
            Module1.AppendBitVectorCode(&Vector, Prefix, CodeSize);
            NextCode = Table.Add(Prefix, bits[i]);
            // NextCode - 1 is the code just added. With 8-bit pixels, adding code 512 returns 513,
            // so CodeSize goes from 9 to 10.
            if (NextCode - 1 == (1 << CodeSize))
            {
                ++CodeSize;
            }
            // After code 4095 the table is full at 12 bits; the clear code goes out at that width
            // before the table and widths are reset.
            if (NextCode == 4096)
            {
                Module1.AppendBitVectorCode(&Vector, ClearCode, CodeSize);
                Table.Init(BitsPerPixel);
                CodeSize = BitsPerPixel + 1;
                NextCode = ClearCode + 2;
            }
            Prefix = bits[i];
        }

        // Flushes the last pending match.
        Module1.AppendBitVectorCode(&Vector, Prefix, CodeSize);
        // The decoder adds a code on reading the last one, so the end code may be a bit wider.
        if (NextCode == (1 << CodeSize) && CodeSize < 12)
        {
            ++CodeSize;
        }
        // ClearCode + 1 is the end-of-information code.
        Module1.AppendBitVectorCode(&Vector, ClearCode + 1, CodeSize);

        byte* data;
        int size;
        Module1.CopyBitVectorBytes(&Vector, &data, &size);
        // Each sub-block is led by its length byte; 600 bytes of data go out as blocks of 255, 255
        // and 90.
        for (int offset = 0; offset < size; offset += 255)
        {
            int Length = Math.Min(255, size - offset);
            putc(Length, f);
            fwrite(data + offset, 1, (uint)Length, f);
        }

        // The copied bytes, the bit vector and the table's array are each released once output is
        // done.
        Module1.delete(data);
        Module1.FreeBitVector(&Vector);
        Table.Dispose();
    }

    /// <summary>
    /// Little-endian, low byte first: 300 goes out as 44 then 1.
    /// </summary>
    private void WriteShort(int value)
    {
        putc(value & 255, f);
        putc((value >> 8) & 255, f);
    }

    /// <summary>
    /// putc writes each char as one byte, so only characters below 256 come out as themselves.
    /// </summary>
    private void WriteString(string text)
    {
        foreach (char c in text)
        {
            putc(c, f);
        }
    }

    /// <summary>
    /// Output row i gets input row h - 1 - i. Rows are copied one at a time, so passing the same
    /// buffer for both would overwrite top rows before they are copied down.
    /// </summary>
    public static unsafe void FlipImg([In] byte* inbits, [In, Out] byte* outbits, [In] int w, [In] int h)
    {
        for (int i = 0; i < h; ++i)
        {
            byte * outrow = outbits + i * w;
            byte * inrow = inbits + (h - i - 1) * w;
            memcpy(outrow, inrow, (uint)w);
        }
    }

    /// <summary>
    /// Frees the image's malloc'd buffers, disposes GCE and the Image when they implement
    /// IDisposable, then removes the entry, which shifts later images down one index.
    /// </summary>
    public unsafe void FreeImage(int Index)
    {
        System.IDisposable disposable1;
        System.IDisposable disposable2;
        if (Images[ Index ].bits != null)
        {
            free(Images[ Index ].bits);
        }

        if (Images[ Index ].palette != null)
        {
            free(Images[ Index ].palette);
        }

        if (Images[ Index ].GCE != null)
        {
            disposable1 = Images[ Index ].GCE as System.IDisposable;
            if (disposable1 != null)
            {
                disposable1.Dispose();
            }
        }

        if (Images[ Index ].Comment != null)
        {
            free(Images[ Index ].Comment);
        }

        disposable2 = Images[ Index ] as System.IDisposable;
        if (disposable2 != null)
        {
            disposable2.Dispose();
        }

        Images.RemoveAt(Index);
    }

    public void FreeImages()
    {
        // Removing index 0 shifts the rest down, so the loop ends once the list is empty.
        while (Images.Count != 0)
        {
            this.FreeImage(0);
        }
    }

    [return: System.Runtime.InteropServices.MarshalAs(UnmanagedType.U1)]
    public unsafe bool WriteComment([In, Out] sbyte * comment)
    {
        // An open file and a non-empty null-terminated string are required; otherwise nothing is
        // written and the call returns false.
        if (f == IntPtr.Zero || comment == null || *comment == 0)
        {
            return false;
        }

        // 0x21 then 254 start a comment block.
        putc('!', f);
        putc(254, f);

        byte Length;
        // The text goes in a single sub-block, so a 300-byte comment writes only its first 255
        // bytes.
        if ( strlen(comment) > 255 )
        {
            Length = 255;
        }
        else
        {
            Length = (byte)strlen( comment );
        }

        putc(Length, f);
        fwrite(comment, Length, 1, f);
        // The zero-length sub-block ends the comment block.
        putc(0, f);

        return true;
    }

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Images are freed first, then CloseFile writes the trailer if a file is still being
        /// written and closes it.
        /// </summary>
        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            if (disposing)
            {
                this.ReleaseImages();
                this.CloseFile();
            }
        }
    }
