/*
 * Converts an AVI with an uncompressed DIB or MSVC video stream into an 8-bit FLC animation. Main
 * first walks the RIFF chunks up to the movi list to collect the frame count, timing, size and
 * codec. It then reads each frame chunk and turns it into palette indices in the shared frame
 * buffer, using a fixed 3:3:2 palette, a per-frame optimised palette with -best, or the Msvc
 * decoder. Flc then encodes each frame as byte-run or raw data. The fli_rgb palette and the bmp
 * and frame buffers are static state shared by these steps, so palette_set or optpalette must fill
 * fli_rgb before a frame is converted and before the colour chunk is written.
 */
using System;
using System.IO;

// Convert a simple AVI to FLIC.

class Avi2flc
{
    /// <summary>
    /// One palette entry as 8-bit red, green and blue, the same order the FLC colour chunk stores
    /// them in.
    /// </summary>
    private struct Myrgb
    {
        public byte r;
        public byte g;
        public byte b;
    };
    /// <summary>
    /// The 256-entry palette shared by the palette builders, the index lookups and the colour chunk
    /// writer in Main; the value n stored in frame refers to entry n here.
    /// </summary>
    static private Myrgb[] fli_rgb = new Myrgb[256];

    /// <summary>
    /// The next free slot for inpal to fill; it restarts at 1, so entry 0 stays black after
    /// resetpal.
    /// </summary>
    private static int nextcol = 1;

    /// <summary>
    /// One raw DIB frame as read from a movi chunk: bottom-up rows of blue, green, red bytes, sized
    /// width*height*3 in Main.
    /// </summary>
    private static byte[] bmp;
    /// <summary>
    /// The converted frame, one palette index per pixel in top-down row order, which Flc encodes.
    /// </summary>
    private static byte[] frame;

    /// <summary>
    /// Fills all 256 entries as a colour cube in the order index = r*32 + g*4 + b, which is exactly
    /// the index convert builds from the top bits of each channel. Steps of 36 spread 8 levels over
    /// 0..252, and steps of 85 spread 4 levels over 0..255; for example index 239 is r=7, g=3, b=3,
    /// giving (252, 108, 255).
    /// </summary>
    private static void palette_set()
    {
        int ctr;
        ctr = 0;

        // set the palette to 3:3:2
        for (byte r = 0; r < 8; r++)
        {
            for (byte g = 0; g < 8; g++)
            {
                for (byte b = 0; b < 4; b++)
                {
                    fli_rgb[ctr].r = (byte)(r * 36);
                    fli_rgb[ctr].g = (byte)(g * 36);
                    fli_rgb[ctr].b = (byte)(b * 85);
                    ctr++;
                }
            }
        }

    }

    /// <summary>
    /// Maps each pixel to the 3:3:2 palette by bit truncation with no search, so palette_set must
    /// have filled fli_rgb first. d is bits per pixel, so 24 gives 3 bytes per pixel. For example,
    /// B=200, G=100, R=250 gives b=3, g=3, r=7, then r2=224 and g2=12, so the index is 239, the
    /// entry palette_set built for those levels.
    /// </summary>
    private static void convert(int w, int h, int d)
    {
        int ctr = 0;

        int bytes = d >> 3;

        for (int y = 0; y < h; y++)
        {
            // DIB rows are stored bottom-up, so output row y reads source row h-1-y. Rows are
            // taken as exactly w*bytes long; for 24-bit pixels that matches the padded DIB row
            // only when w is a multiple of 4, which Main requires.
            int pos = (h - 1 - y) * (w * bytes);

            for (int x = 0; x < w; x++)
            {
                byte b = (byte)(bmp[pos + 0] >> 6);
                byte g = (byte)(bmp[pos + 1] >> 5);
                byte r = (byte)(bmp[pos + 2] >> 5);

                byte r2 = (byte)((r & 7) << 5);
                byte g2 = (byte)((g & 31) << 2);

                frame[ctr] = (byte)(r2 + g2 + b);

                pos += bytes;
                ctr++;
            }
        }
    }

    /// <summary>
    /// Clears the palette to black and restarts slot filling at 1, so each optpalette attempt
    /// starts from an empty palette.
    /// </summary>
    private static void resetpal()
    {

        nextcol = 1;

        for (int n = 0; n < 256; n++)
        {
            fli_rgb[n].r = 0;
            fli_rgb[n].g = 0;
            fli_rgb[n].b = 0;
        }
    }
    /// <summary>
    /// Returns the index with the smallest sum of absolute channel differences. The largest
    /// possible sum is 3*255=765, below the starting 999, so some entry is always chosen. On ties
    /// the strict less-than keeps the lowest index, and all 256 entries are scanned, including
    /// unused black ones.
    /// </summary>
    private static byte getcol(byte r, byte g, byte b)
    {
        int col = 0;
        int coldist;
        int dist = 999;

        for (int n = 0; n < 256; n++)
        {
            coldist = System.Math.Abs(fli_rgb[n].r - r);
            coldist += System.Math.Abs(fli_rgb[n].g - g);
            coldist += System.Math.Abs(fli_rgb[n].b - b);
            if (coldist < dist)
            {
                dist = coldist;
                col = n;
            }
        }

        return (byte)col;
    }

    /// <summary>
    /// Uses the same row walk as convert, but finds each index by a nearest-colour search against
    /// the palette optpalette built, at 256 comparisons per pixel.
    /// </summary>
    private static void convert2(int w, int h, int d)
    {
        int ctr = 0;

        int bytes = d >> 3;

        for (int y = 0; y < h; y++)
        {
            int pos = (h - 1 - y) * (w * bytes);

            for (int x = 0; x < w; x++)
            {
                // bmp holds blue, green, red, so the local called r is really blue and b is really
                // red; the reversed call therefore passes red, green, blue in the order getcol
                // expects.
                byte r = bmp[pos + 0];
                byte g = bmp[pos + 1];
                byte b = bmp[pos + 2];
                frame[ctr] = getcol(b, g, r);

                pos += bytes;
                ctr++;
            }
        }
    }

    /// <summary>
    /// Returns true if some entry lies within distance e of the colour; otherwise it stores the
    /// colour in the next free slot. It returns false only when slots 1..255 are all used. With e=0
    /// only exact matches are reused, and pure black matches slot 0 or any unfilled slot.
    /// </summary>
    private static bool inpal(byte r, byte g, byte b, int e)
    {
        int coldist = 999;

        for (int n = 0; n < 256; n++)
        {
            coldist = System.Math.Abs(fli_rgb[n].r - r);
            coldist += System.Math.Abs(fli_rgb[n].g - g);
            coldist += System.Math.Abs(fli_rgb[n].b - b);
            if (coldist <= e)
            {
                return true; //There is already a near colour available
            }
        }

        if (nextcol <= 255)
        {
            fli_rgb[nextcol].r = r;
            fli_rgb[nextcol].g = g;
            fli_rgb[nextcol].b = b;
            nextcol++;
            return true;
        }
        else
        {
            return false; // no room at the inn
        }

    }

    /// <summary>
    /// Builds a per-frame palette by trying tolerances 0, 10, 20 and so on. Each attempt clears the
    /// palette and feeds every pixel to inpal, and the first tolerance at which every pixel fits
    /// ends the loop. For example, a frame with 300 distinct non-black colours fails at 0 and is
    /// retried at 10, where near colours merge. Pixel order does not matter here, so the bytes are
    /// read straight through with no row flip.
    /// </summary>
    private static void optpalette(int width, int height, int depth)
    {
        int error = 0;
        bool ok = true;
        int bypp = depth >> 3;

        do
        {
            resetpal();

            int ctr = 0;

            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {

                    // The red byte is at offset 2 and blue at offset 0 because DIB pixels are
                    // stored blue, green, red.
                    ok = inpal(bmp[ctr + 2], bmp[ctr + 1], bmp[ctr], error);
                    if (ok == false)
                        break;
                    ctr += bypp;
                }
                // Leaves the row loop too, so an attempt ends as soon as the palette is full.
                if (ok == false)
                    break;
            }
            if (ok == false)
            {
                // A larger tolerance lets more pixels reuse existing entries; the do loop repeats
                // only after a failed attempt.
                error += 10;
            }

        } while (ok == false);


    }

    /// <summary>
    /// Assembles a little-endian 32-bit value, lowest byte first; for example 0x10, 0x27, 0, 0
    /// gives 10000. A high byte of 0x80 or more makes the result negative.
    /// </summary>
    private static int swp(byte a, byte b, byte c, byte d)
    {
        return a + (b << 8) + (c << 16) + (d << 24);
    }

    /// <summary>
    /// Assembles a little-endian 16-bit value, lowest byte first; for example 24, 0 gives 24.
    /// </summary>
    private static int byte_swap(byte a, byte b)
    {
        return a + (b << 8);
    }

    private static void Main(string[] args)
    {
        string file = "";
        bool best = false;
        bool debug = false;

        Console.WriteLine("Avi2Flc v0.5 C# (27/05/23) by quatatra (http://quatatra.example)");
        Console.WriteLine("------------------------------------------------------");

        if (args.Length > 0)
        {
            // Arguments starting with '-' are options, and unknown options are ignored. When
            // several other arguments are given, the last one becomes the input file.
            foreach (string a in args)
            {
                if (a[0] == '-')
                {
                    if (a == "-best")
                        best = true;
                    if (a == "-debug")
                        debug = true;
                }
                else
                {
                    file = a;
                }
            }
        }
        else
        {
            Console.WriteLine("Usage: avi2flc [option] myfile.avi");
            Console.WriteLine("Options:");
            Console.WriteLine("\t-best  : Optimised palette per frame. Slow!");
            Console.WriteLine("\t-debug : Lists frame method and sizes");
            Console.WriteLine("\nAvi should be uncompressed or MSVC encoded and the width divisble by 4.");
            return;
        }

        if (File.Exists(file))
        {
            // Appends ".flc" to the full input name, so movie.avi becomes movie.avi.flc.
            string outfile = file + ".flc";
            Console.WriteLine("File:\t{0}", file);

            // get the framecount and speed
            try
            {
                // list_hdr receives the size and list type after a LIST tag, and sub_hdr the size
                // after any other tag. avih and strh are read as fixed 56-byte blocks.
                byte[] list_hdr = new byte[8];
                byte[] sub_hdr = new byte[4];
                byte[] avih = new byte[56];
                byte[] strh = new byte[56];
                byte[] strf;
                int frames = 0;
                int scale = 0;
                int rate = 0;
                int speed = 0;
                int width = 0;
                int height = 0;
                int depth = 0;

                using Stream input = File.OpenRead(file);

                bool iamdone = false;
                int sz = 0;
                string tag = "";
                string format = "";
                string streamtype = "";
                byte[] tmp = new byte[4];

                // Skips the 12-byte RIFF header (tag, size, form type), so the first read lands on
                // the first chunk tag.
                input.Seek(12, SeekOrigin.Current);

                // A LIST is entered rather than skipped, because only its size and 4-byte type are
                // consumed, so the loop steps straight into the hdrl and strl children. Reaching
                // the movi list stops the loop with the stream at the first data chunk, which the
                // frame loop reads next.
                do
                {
                    input.Read(tmp, 0, tmp.Length);
                    tag = "" + (char)tmp[0] + (char)tmp[1] + (char)tmp[2] + (char)tmp[3];

                    if (tag.Equals("LIST"))
                    {
                        input.Read(list_hdr, 0, list_hdr.Length);
                        sz = swp(list_hdr[0], list_hdr[1], list_hdr[2], list_hdr[3]);
                        tag = "" + (char)list_hdr[4] + (char)list_hdr[5] + (char)list_hdr[6] + (char)list_hdr[7];

                        switch (tag)
                        {
                            case "hdrl":
                                break;
                            case "strl":
                                break;
                            case "movi":
                                iamdone = true;
                                break;
                            default:
                                break;
                        }
                    }
                    else
                    {
                        input.Read(sub_hdr, 0, sub_hdr.Length);
                        sz = swp(sub_hdr[0], sub_hdr[1], sub_hdr[2], sub_hdr[3]);

                        switch (tag)
                        {
                            case "avih":
                                input.Read(avih, 0, avih.Length);
                                // Offset 16 of the main AVI header is the total frame count.
                                frames = swp(avih[16], avih[17], avih[18], avih[19]);
                                Console.WriteLine("Frames:\t{0}", frames);
                                break;
                            case "strh":
                                input.Read(strh, 0, strh.Length);
                                // Only the video stream header is used; other streams read their
                                // 56 bytes and break.
                                streamtype = "" + (char)strh[0] + (char)strh[1] + (char)strh[2] + (char)strh[3];
                                if (!streamtype.Equals("vids"))
                                    break;
                                // The handler code at offset 4 names the codec, such as "DIB " or
                                // "MSVC"; upper-casing lets lower-case codes match the checks
                                // below.
                                format = "" + (char)strh[4] + (char)strh[5] + (char)strh[6] + (char)strh[7];

                                // make sure is all upper case
                                format = format.ToUpper();

                                Console.WriteLine("Format:\t[" + format + "]");

                                // Offsets 20 and 24 hold scale and rate, and frames per second is
                                // rate/scale.
                                scale = swp(strh[20], strh[21], strh[22], strh[23]);
                                rate = swp(strh[24], strh[25], strh[26], strh[27]);

                                speed = rate / scale;
                                Console.WriteLine("Rate:\t" + rate + " / " + scale + " [" + speed + "]");

                                // Converts to milliseconds per frame, the FLC delay unit; rate 15
                                // and scale 1 give 1000/15 = 66 with integer division.
                                speed = (scale * 1000) / rate;

                                Console.WriteLine("Speed:\t{0}", speed);

                                break;
                            case "strf":
                                // Checks the declared size against the remaining input before
                                // allocating, so a corrupt size throws to the outer catch instead
                                // of allocating a negative or oversized array.
                                if (sz < 0 || sz > input.Length - input.Position)
                                    throw new InvalidDataException("Invalid strf chunk size " + sz);
                                strf = new byte[sz];
                                input.Read(strf, 0, strf.Length);
                                // The chunk is read in full for every stream to keep the position
                                // aligned, but only the video stream's bitmap header is decoded.
                                if (!streamtype.Equals("vids"))
                                    break;
                                if (strf.Length < 16)
                                    throw new InvalidDataException("Invalid strf chunk size " + sz);
                                // Bitmap info header fields: width at offset 4, height at 8, and
                                // bits per pixel as a 16-bit value at 14, which is why 16 bytes
                                // are needed.
                                width = swp(strf[4], strf[5], strf[6], strf[7]);
                                height = swp(strf[8], strf[9], strf[10], strf[11]);
                                depth = byte_swap(strf[14], strf[15]);
                                Console.WriteLine("Size:\t{0} x {1} x {2}", width, height, depth);
                                break;
                            case "JUNK":
                                input.Seek(sz, SeekOrigin.Current);
                                break;
                            default:
                                input.Seek(sz, SeekOrigin.Current);
                                break;
                        }

                        // chunks of odd size are padded to an even length
                        if (sz % 2 == 1)
                            input.Seek(1, SeekOrigin.Current);
                    }

                    // A zero size cannot advance the walk, so the loop ends here; iamdone is then
                    // true, and the code after the loop continues with whatever fields were found.
                    if (sz == 0)
                    {
                        Console.WriteLine("Panic Exit!");
                        iamdone = true;
                    }

                } while (iamdone == false);

                // exit early
                if (format != "DIB " && format != "MSVC")
                {
                    // Only "DIB " and "MSVC" have a path to palette indices in the frame loop, so
                    // any other handler ends the program before an output file is created.
                    Console.WriteLine("Unsupported compression [" + format + "], video must be uncompressed DIB or MSVC.");
                    return;
                }

                if (width % 4 > 0)
                {
                    
                    Console.WriteLine("AVI width must be divisible by 4");
                    return;
                }

                if (iamdone)
                {
                    // head is the 128-byte FLC file header, and its bytes from 20 on stay zero.
                    // framehead is the 16-byte frame header, and chunkhead is a 6-byte chunk
                    // header reused for both the colour and pixel chunks.
                    byte[] head = new byte[128];
                    byte[] framehead = new byte[16];
                    byte[] chunkhead = new byte[6];
                    byte[] ploop = new byte[4];
                    byte[] palette = new byte[768];

                    try
                    {
                        int imagesize = width * height;

                        if (format == "MSVC")
                        {
                            // The per-frame palette needs raw pixels, so MSVC input always uses
                            // the palette palette_set fills.
                            if (best) Console.WriteLine("Best colour mode only works with uncompressed 24bit AVI files");
                            best = false;
                        }

                        // Without -best the fixed cube is filled once and written only with the
                        // first frame; with -best, optpalette refills it for every frame.
                        if (!best)
                        {
                            palette_set();
                        }

                        // Empty FLI file Header
                        head[0] = 0;
                        // The first four bytes later hold the total file size, known only after
                        // all frames are written, so they start at zero and are patched at the
                        // end.
                        head[1] = 0;
                        head[2] = 0;
                        head[3] = 0;

                        // MAGIC
                        head[4] = 0x12;
                        // Bytes 4-5 hold 0xAF12 in little-endian order, the FLC file type.
                        head[5] = 0xAF;

                        // Stored as a 16-bit word, so counts above 32767 wrap in the cast to
                        // short. The count excludes the extra ring frame written after the last
                        // frame.
                        short framecount = (short)frames;
                        head[6] = (byte)(framecount & 0xFF);
                        head[7] = (byte)((framecount >> 8) & 0xFF);  //frames (word)
                        head[8] = (byte)(width & 0xFF);
                        head[9] = (byte)((width >> 8) & 0xFF);    //width
                        head[10] = (byte)(height & 0xFF);
                        head[11] = (byte)((height >> 8) & 0xFF);    //height
                        // Depth is 8 bits because every pixel is a palette index.
                        head[12] = 8;
                        head[13] = 0;  //8bpp
                        head[14] = 0;  //flags
                        head[15] = 0;

                        // SPEED
                        head[16] = (byte)(speed & 0xFF);
                        head[17] = (byte)((speed >> 8) & 0xFF);
                        head[18] = (byte)((speed >> 16) & 0xFF);
                        head[19] = (byte)((speed >> 24) & 0xFF);

                        // palette chunk: one packet, no skip, 256 colours
                        ploop[0] = 1;
                        ploop[1] = 0;
                        ploop[2] = 0;
                        ploop[3] = 0;

                        // SAVE FILE
                        using Stream output = File.Create(outfile);
                        Console.WriteLine("Saving as {0}", outfile);
                        output.Write(head, 0, head.Length);

                        // BUFFERS
                        byte[] encoded = new byte[width * height];
                        // firstframe keeps the raw bytes of the first frame chunk for the final
                        // ring frame.
                        byte[] firstframe = new byte[1];

                        // ENCODERS
                        Msvc msvc = new Msvc();
                        Flc flc = new Flc();
                        Utils util = new Utils();

                        byte[] frhead = new byte[8];
                        byte[] data = new byte[1];

                        // bmp holds 3 bytes per pixel; chunks of a different length are cut to fit
                        // by the Math.Min copy below.
                        bmp = new byte[width * height * 3];
                        frame = new byte[width * height];

                        // Runs framecount+1 times; the extra last pass converts and encodes a copy
                        // of the first frame as the ring frame.
                        for (int i = 0; i < framecount + 1; i++)
                        {
                            // read frame from input
                            if (i != framecount)
                            {
                                // Each 8-byte header read here is treated as a frame chunk: the
                                // first four tag bytes are ignored and the size comes from the
                                // last four.
                                input.Read(frhead, 0, frhead.Length);
                                sz = swp(frhead[4], frhead[5], frhead[6], frhead[7]);
                                if (sz < 0 || sz > input.Length - input.Position)
                                    throw new InvalidDataException("Invalid frame chunk size " + sz);

                                // frame data buffer
                                if (sz != data.Length)
                                {
                                    // Reallocated only when the size changes, so equal-sized
                                    // uncompressed frames reuse one array.
                                    data = new byte[sz];
                                }
                                input.Read(data, 0, data.Length);

                                // buffer first frame, if we have 1 less in the file
                                if (i == 0)
                                {
                                    // A separate copy is kept because data is reused and
                                    // overwritten by later frames.
                                    firstframe = new byte[data.Length];
                                    Array.Copy(data, firstframe, data.Length);
                                }
                            }
                            else
                            {

                                // the last frame is frame0 for the loop
                                if (debug) Console.WriteLine("Ring/Loop Frame:");
                                data = new byte[firstframe.Length];
                                Array.Copy(firstframe, data, firstframe.Length);
                            }

                            // TO FRAME
                            switch (format)
                            {
                                case "DIB ":
                                    Array.Copy(data, bmp, Math.Min(data.Length, bmp.Length));
                                    if (best)
                                    {
                                        // With -best each frame gets its own palette before
                                        // conversion, and that palette is written with the frame
                                        // below.
                                        optpalette(width, height, depth);
                                        convert2(width, height, depth);
                                    }
                                    else
                                        convert(width, height, depth);
                                    break;
                                case "MSVC":
                                    msvc.decode(data, frame, width, height);
                                    break;
                                default:
                                    break;
                            }

                            // TO FLC
                            int encsz;
                            byte hdrID;
                            // The first frame is always stored raw as chunk type 16. Later frames
                            // try byte-run coding as type 15, and fall back to raw when encode_rle
                            // returns -1 because its output grew past width*height-100 bytes.
                            if (i > 0)
                            {
                                encsz = flc.encode_rle(frame, encoded, width, height);
                                hdrID = 15; // RLE
                                if (encsz < 0)
                                {
                                    flc.encode_copy(frame, encoded);
                                    encsz = width * height;
                                    hdrID = 16; // COPY
                                }
                            }
                            else
                            {
                                flc.encode_copy(frame, encoded);
                                encsz = width * height;
                                hdrID = 16; // COPY
                            }

                            if (debug)
                            {
                                if (hdrID == 15) Console.WriteLine("{0}. RLE  {1}", i, encsz);
                                if (hdrID == 16) Console.WriteLine("{0}. Copy {1}", i, encsz);
                            }

                            // A colour chunk goes with the first frame and, in -best mode, with
                            // every frame, since each such frame has its own palette.
                            if (best || i == 0)
                            {

                                // FLC frame header
                                sz = 26 + palette.Length + chunkhead.Length + encsz; //HDR + PAL HDR + PAL + FRAME
                                // The frame size counts the 16-byte frame header, the 6-byte
                                // colour chunk header, the 4-byte packet header, the 768 palette
                                // bytes, the 6-byte pixel chunk header and the data. The 26 covers
                                // 16+4+6, so encsz 1000 gives 1800.
                                framehead[3] = (byte)((sz >> 24) & 0xFF);
                                framehead[2] = (byte)((sz >> 16) & 0xFF);
                                framehead[1] = (byte)((sz >> 8) & 0xFF);
                                framehead[0] = (byte)(sz & 0xFF);

                                // 0xF1FA in little-endian order marks a frame header; bytes 6-7
                                // give the number of chunks that follow, here 2, and bytes 8-15
                                // stay zero.
                                framehead[4] = 0xFA;
                                framehead[5] = 0xF1;
                                framehead[6] = 2;
                                framehead[7] = 0;

                                output.Write(framehead, 0, framehead.Length);

                                // COL CHUNK
                                sz = 10 + palette.Length;
                                // Colour chunk size is 6 header bytes + 4 packet bytes + 768
                                // palette bytes = 778.
                                chunkhead[0] = (byte)(sz & 0xFF);
                                chunkhead[1] = (byte)((sz >> 8) & 0xFF);
                                chunkhead[2] = (byte)((sz >> 16) & 0xFF);
                                chunkhead[3] = (byte)((sz >> 24) & 0xFF);

                                // Chunk type 4 is the 256-level colour chunk, so the 0-255 palette
                                // values are written unscaled.
                                chunkhead[4] = 4;
                                chunkhead[5] = 0;

                                // Flattens fli_rgb into 768 bytes in red, green, blue order.
                                int ptr = 0;
                                for (int p = 0; p < 256; p++)
                                {
                                    palette[ptr] = fli_rgb[p].r;
                                    palette[ptr + 1] = fli_rgb[p].g;
                                    palette[ptr + 2] = fli_rgb[p].b;
                                    ptr += 3;
                                }

                                output.Write(chunkhead, 0, chunkhead.Length);
                                output.Write(ploop, 0, ploop.Length);
                                output.Write(palette, 0, palette.Length);
                            }
                            else
                            {

                                // FLC frame header
                                sz = 22 + encsz; //HDR + FRAME
                                // Without a palette the frame is 16 header bytes + 6 chunk header
                                // bytes + data, hence 22 + encsz and a chunk count of 1.
                                framehead[3] = (byte)((sz >> 24) & 0xFF);
                                framehead[2] = (byte)((sz >> 16) & 0xFF);
                                framehead[1] = (byte)((sz >> 8) & 0xFF);
                                framehead[0] = (byte)(sz & 0xFF);

                                framehead[4] = 0xFA;
                                framehead[5] = 0xF1;
                                framehead[6] = 1;
                                framehead[7] = 0;

                                output.Write(framehead, 0, framehead.Length);
                            }

                            // FRAME CHUNK
                            sz = 6 + encsz;
                            // The pixel chunk size includes its own 6-byte header, and its type is
                            // hdrID (15 or 16).
                            chunkhead[0] = (byte)(sz & 0xFF);
                            chunkhead[1] = (byte)((sz >> 8) & 0xFF);
                            chunkhead[2] = (byte)((sz >> 16) & 0xFF);
                            chunkhead[3] = (byte)((sz >> 24) & 0xFF);

                            chunkhead[4] = hdrID;
                            chunkhead[5] = 0;

                            output.Write(chunkhead, 0, chunkhead.Length);
                            output.Write(encoded, 0, encsz);
                        }

                        // Closing here flushes the data so FileInfo sees the final length, and
                        // releases the file so it can be opened again for the size patch.
                        output.Close();

                    
                        // store the file size in little endian byte order
                        FileInfo info = new FileInfo(outfile);  
                        UInt32 fsize = (uint)info.Length;                        

                        // Define the DWORD 
                        byte[] dword = new Byte[4];

                        // store in array in little endian order
                        dword[0] = (byte)(fsize & 0x000000ff);
                        // Splits the size into little-endian bytes; for example 70000 (0x11170)
                        // becomes 0x70, 0x11, 0x01, 0x00.
                        dword[1] = (byte)((fsize >> 8) & 0x000000ff);
                        dword[2] = (byte)((fsize >> 16) & 0x000000ff);
                        dword[3] = (byte)((fsize >> 24) & 0x000000ff);

                        // write the DWORD
                        using (FileStream fs = new FileStream(outfile, FileMode.Open))
                        {
                            // A stream opened with FileMode.Open starts at position 0, so these
                            // four bytes overwrite the zero placeholder without changing the file
                            // length.
                            int ctr;
                            for (ctr = 0; ctr < dword.Length; ctr++)
                            {
                                fs.WriteByte(dword[ctr]);
                            }
                        }


                    }
                    catch (Exception oops)
                    {
                        // Errors while converting or writing end here, including an invalid frame
                        // chunk size; any partly written output file is left in place.
                        Console.WriteLine("Exception caught creating output file!");
                        Console.WriteLine(oops);
                    }
                }
            }
            catch (Exception oops)
            {
                // Errors while opening or walking the input header end here, including an invalid
                // strf chunk size.
                Console.WriteLine("Exception caught opening input file!");
                Console.WriteLine(oops);
            }
        }
        else
        {
            Console.WriteLine("Could not find the file {0}", file);
        }
    }
}
