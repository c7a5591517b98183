/*
 * Each test runs the converter through the assembly's entry point, as a user would, and captures
 * what it prints. Helpers build small RIFF AVI files in a temporary directory: avi assembles the
 * headers and a movi list, chunk frames each part, and dib lays out 24 bit pixels. After a run,
 * frames parses the written .flc back into chunk types, palette and pixels per frame. The tests
 * then check these against index332 or the source colours from pixel. The console swap in run is
 * process-wide state, which is why parallel test runs are turned off.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using Xunit;

// Main keeps static state and the tests redirect the console.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/**
 * JobTests.cs - each job run through the program's own start,
 * on small AVI files made here, the .flc read back.
 * */

public class JobTests
{
    /// <summary>
    /// Created once for the class; each test names its own .avi here and finds the output beside it
    /// as the same path plus ".flc".
    /// </summary>
    private static readonly string dir = Directory.CreateTempSubdirectory("avi2flc").FullName;

    // run the program as a user does, return what it printed
    private static string run(params string[] args)
    {
        // Console.Out is global, so the old writer is kept and put back afterwards.
        TextWriter old = Console.Out;
        StringWriter text = new StringWriter();
        Console.SetOut(text);
        try
        {
            // a parse that loses its place can loop for ever: fail instead
            Task job = Task.Run(() => typeof(Flc).Assembly.EntryPoint.Invoke(null, new object[] { args }));
            // If the wait runs out, it returns false and the assertion fails with this message
            // instead of hanging the test run.
            Assert.True(job.Wait(TimeSpan.FromSeconds(30)), "no end after 30 s");
        }
        finally
        {
            // Restored in finally, so a failed or timed-out run does not leave later tests
            // printing into this writer.
            Console.SetOut(old);
        }
        return text.ToString();
    }

    /// <summary>
    /// Writes the four-character tag, then the summed part lengths as four bytes from BitConverter,
    /// then the parts; no pad byte is added, so callers append one for odd sizes; e.g. a 56 byte
    /// avih comes out as 64 bytes.
    /// </summary>
    private static byte[] chunk(string tag, params byte[][] parts)
    {
        MemoryStream m = new MemoryStream();
        m.Write(Encoding.ASCII.GetBytes(tag));
        int size = 0;
        foreach (byte[] p in parts)
            size += p.Length;
        m.Write(BitConverter.GetBytes(size));
        foreach (byte[] p in parts)
            m.Write(p);
        return m.ToArray();
    }

    // RIFF AVI: hdrl (avih, strl with strh, strf and a stream name), movi with one chunk a frame; scale 1, rate 8
    private static string avi(string name, string handler, int width, int height, int depth, params byte[][] frames)
    {
        // Offset 16 of the main header is the total frame count; 20 and 24 in strh are scale and
        // rate; strf is a 40 byte bitmap header with width, height and bit depth at 4, 8 and 14.
        byte[] avih = new byte[56];
        BitConverter.GetBytes(frames.Length).CopyTo(avih, 16);
        byte[] strh = new byte[56];
        Encoding.ASCII.GetBytes("vids" + handler).CopyTo(strh, 0);
        BitConverter.GetBytes(1).CopyTo(strh, 20);
        BitConverter.GetBytes(8).CopyTo(strh, 24);
        byte[] strf = new byte[40];
        BitConverter.GetBytes(40).CopyTo(strf, 0);
        BitConverter.GetBytes(width).CopyTo(strf, 4);
        BitConverter.GetBytes(height).CopyTo(strf, 8);
        BitConverter.GetBytes((short)depth).CopyTo(strf, 14);
        byte[][] movi = new byte[frames.Length + 1][];
        movi[0] = Encoding.ASCII.GetBytes("movi");
        for (int i = 0; i < frames.Length; i++)
            movi[i + 1] = chunk("00db", frames[i]);
        // "video" is five bytes, so the trailing zero byte pads strn to an even size and counts
        // inside strl's size; the reader must step over it to stay in place.
        byte[] hdrl = chunk("LIST", Encoding.ASCII.GetBytes("hdrl"), chunk("avih", avih),
            chunk("LIST", Encoding.ASCII.GetBytes("strl"), chunk("strh", strh), chunk("strf", strf),
                chunk("strn", Encoding.ASCII.GetBytes("video")), new byte[1])); // odd size, padded
        string path = Path.Combine(dir, name + ".avi");
        File.WriteAllBytes(path, chunk("RIFF", Encoding.ASCII.GetBytes("AVI "), hdrl, chunk("LIST", movi)));
        return path;
    }

    // a 24 bit DIB frame, stored bottom up in BGR order
    private static byte[] dib(int width, int height, Func<int, int, int[]> rgb)
    {
        byte[] data = new byte[width * height * 3];
        for (int y = 0; y < height; y++)
        {
            for (int x = 0; x < width; x++)
            {
                int[] c = rgb(x, y);
                // Row y = 0 is stored last; e.g. at 16x16, pixel (0,0) starts at byte (15 * 16 +
                // 0) * 3 = 720, blue first.
                int pos = ((height - 1 - y) * width + x) * 3;
                data[pos] = (byte)c[2];
                data[pos + 1] = (byte)c[1];
                data[pos + 2] = (byte)c[0];
            }
        }
        return data;
    }

    private static int index332(int[] c)
    {
        // Top three bits of red and green, top two of blue; e.g. {130, 70, 200} gives 128 | 8 | 3
        // = 139.
        return ((c[0] >> 5) << 5) | ((c[1] >> 5) << 2) | (c[2] >> 6);
    }

    /// <summary>
    /// chunks lists the chunk types in order; size is the data size of the frame's last chunk, its
    /// length minus the 6 byte chunk header.
    /// </summary>
    private class Frame
    {
        public List<int> chunks = new List<int>();
        public byte[] palette;
        public byte[] pixels;
        public int size;
    }

    // read the frames of a .flc back: chunk types, palette and pixels after each frame
    private static List<Frame> frames(byte[] flc, int width, int height)
    {
        List<Frame> list = new List<Frame>();
        // Palette and pixels carry over between frames, so a frame with no palette chunk keeps the
        // previous colours.
        byte[] palette = new byte[768];
        byte[] pixels = new byte[width * height];
        // Frames start after the 128 byte file header; each frame holds its size at 0, chunk count
        // at 6 and first chunk at 16.
        int pos = 128;
        while (pos < flc.Length)
        {
            Frame f = new Frame();
            int count = BitConverter.ToUInt16(flc, pos + 6);
            int c = pos + 16;
            // pos moves to the next frame now, while c walks the chunks inside this one.
            pos += BitConverter.ToInt32(flc, pos);
            for (int n = 0; n < count; n++)
            {
                int type = BitConverter.ToUInt16(flc, c + 4);
                f.chunks.Add(type);
                f.size = BitConverter.ToInt32(flc, c) - 6;
                // Type 4 is read as a single packet for all 256 colours: the 6 byte chunk header,
                // a 2 byte packet count, then skip and count bytes, so 768 RGB bytes start at 10.
                if (type == 4)
                    Array.Copy(flc, c + 10, palette, 0, 768);
                if (type == 16)
                    Array.Copy(flc, c + 6, pixels, 0, pixels.Length);
                if (type == 15)
                {
                    int p = c + 6;
                    for (int y = 0; y < height; y++)
                    {
                        // The inner loop stops only when x reaches width, so a row's run lengths
                        // must add up to exactly the width.
                        p++; // packet count, unused in FLC
                        // encode_rle writes repeat packets only: count, value
                        for (int x = 0; x < width; p += 2)
                        {
                            for (int k = 0; k < flc[p]; k++)
                                pixels[y * width + x++] = flc[p + 1];
                        }
                    }
                }
                c += BitConverter.ToInt32(flc, c);
            }
            // Cloned so that later frames do not change the snapshot of this one.
            f.palette = (byte[])palette.Clone();
            f.pixels = (byte[])pixels.Clone();
            list.Add(f);
        }
        return list;
    }

    private static readonly int[][] colours =
    {
        new[] { 255, 0, 0 }, new[] { 0, 255, 0 }, new[] { 0, 0, 255 },
        new[] { 130, 70, 200 }, new[] { 10, 200, 30 }, new[] { 0, 0, 0 }
    };

    // frame k: two runs a row, the colours moving each row and frame
    private static int[] pixel(int x, int y, int k)
    {
        // x / 10 splits a 16 wide row into two runs, columns 0-9 and 10-15; e.g. pixel(12, 1, 0)
        // is colours[(1 + 1 + 0) % 6], blue.
        return colours[(x / 10 + y + k) % colours.Length];
    }

    [Fact]
    public void no_arguments_prints_usage()
    {
        Assert.Contains("Usage: avi2flc [option] myfile.avi", run());
    }

    [Fact]
    public void dib_converts_with_the_332_palette()
    {
        int w = 16, h = 16;
        string file = avi("dib", "DIB ", w, h, 24,
            dib(w, h, (x, y) => pixel(x, y, 0)), dib(w, h, (x, y) => pixel(x, y, 1)), dib(w, h, (x, y) => pixel(x, y, 2)));
        run(file);

        byte[] flc = File.ReadAllBytes(file + ".flc");
        // The header holds the file length, the FLC magic, 3 frames, width, height, depth 8, and
        // the speed as scale * 1000 / rate = 125 ms.
        Assert.Equal(flc.Length, BitConverter.ToInt32(flc, 0));
        Assert.Equal(0xAF12, BitConverter.ToUInt16(flc, 4));
        Assert.Equal(3, BitConverter.ToUInt16(flc, 6));
        Assert.Equal(w, BitConverter.ToUInt16(flc, 8));
        Assert.Equal(h, BitConverter.ToUInt16(flc, 10));
        Assert.Equal(8, BitConverter.ToUInt16(flc, 12));
        Assert.Equal(1 * 1000 / 8, BitConverter.ToInt32(flc, 16));

        List<Frame> f = frames(flc, w, h);
        // One frame more than the input: the ring frame, which repeats frame 0, so pixels are
        // compared with k % 3.
        Assert.Equal(4, f.Count);
        Assert.Equal(new List<int> { 4, 16 }, f[0].chunks);
        // Entry i spreads its 3:3:2 fields over 0-255; e.g. i = 255 gives 7 * 36 = 252, 252 and 3
        // * 85 = 255.
        for (int i = 0; i < 256; i++)
            Assert.Equal(new byte[] { (byte)((i >> 5) * 36), (byte)(((i >> 2) & 7) * 36), (byte)((i & 3) * 85) },
                f[0].palette[(i * 3)..(i * 3 + 3)]);
        for (int k = 0; k < 4; k++)
        {
            if (k > 0)
                Assert.Equal(new List<int> { 15 }, f[k].chunks);
            for (int i = 0; i < w * h; i++)
                Assert.Equal(index332(pixel(i % w, i / w, k % 3)), f[k].pixels[i]);
        }
    }

    [Fact]
    public void best_gives_each_frame_its_own_colours()
    {
        int w = 16, h = 16;
        // Shifting by 3 gives the second frame a different set of colours, so a shared palette
        // could not serve both.
        string file = avi("best", "DIB ", w, h, 24,
            dib(w, h, (x, y) => pixel(x, y, 0)), dib(w, h, (x, y) => pixel(x, y, 3)));
        run("-best", file);

        List<Frame> f = frames(File.ReadAllBytes(file + ".flc"), w, h);
        Assert.Equal(3, f.Count);
        for (int k = 0; k < 3; k++)
        {
            Assert.Equal(4, f[k].chunks[0]);
            for (int i = 0; i < w * h; i++)
            {
                int p = f[k].pixels[i] * 3;
                // Each pixel's palette entry must be the exact source colour; the ring frame, k =
                // 2, is compared with frame 0.
                Assert.Equal(pixel(i % w, i / w, k == 1 ? 3 : 0), new int[] { f[k].palette[p], f[k].palette[p + 1], f[k].palette[p + 2] });
            }
        }
    }

    [Fact]
    public void debug_lists_each_frame_method_and_size()
    {
        int w = 16, h = 16;
        string file = avi("debug", "DIB ", w, h, 24,
            dib(w, h, (x, y) => pixel(x, y, 0)), dib(w, h, (x, y) => pixel(x, y, 1)));
        string text = run("-debug", file);

        List<Frame> f = frames(File.ReadAllBytes(file + ".flc"), w, h);
        Assert.Contains("0. Copy 256", text);
        Assert.Contains("1. RLE  " + f[1].size, text);
        // Carriage returns are removed so the check holds with either newline style.
        Assert.Contains("Ring/Loop Frame:\n2. RLE  " + f[2].size, text.Replace("\r", ""));
    }

    [Fact]
    public void msvc_decodes_every_block_kind()
    {
        // 8x8: blocks bottom-left, bottom-right, top-left, top-right
        byte[] first =
        {
            0x00, 0xFC,                         // one colour: red
            0x33, 0x00, 0xE0, 0x03, 0x1F, 0x00, // two colours: green on the two bottom rows' left half, blue
            0x55, 0x55, 0x00, 0x80, 0x00, 0x10, 0x00, 0x20, 0x00, 0x30,
            0x00, 0x40, 0x00, 0x50, 0x00, 0x60, 0x00, 0x70, // eight colours: red levels 0-7, a pair a quarter
            0xFF, 0xFF                          // one colour: white
        };
        byte[] second =
        {
            0x02, 0x84, // skip the two bottom blocks
            0xE0, 0x83  // top-left green, then the data ends: top-right kept
        };
        string file = avi("msvc", "msvc", 8, 8, 16, first, second);
        // The .flc read below comes from this same run, so after the message the conversion still
        // goes on.
        Assert.Contains("Best colour mode only works with uncompressed 24bit AVI files", run("-best", file));

        // 3:3:2 indices, eight to a row, top row first. Top-left uses eight colours in pairs; bits
        // 0x5555 pick the first of a pair on even columns, e.g. its bottom row is 0, 32, 64, 96.
        // 0x8000 gives 0 because topal drops bit 15.
        byte[] top1 = { 128, 160, 192, 224, 255, 255, 255, 255, 128, 160, 192, 224, 255, 255, 255, 255,
            0, 32, 64, 96, 255, 255, 255, 255, 0, 32, 64, 96, 255, 255, 255, 255 };
        // Frame two's skip code is 0x8402: skip = 2 - 1 = 1 more block, so both bottom blocks
        // stay. 0x83E0 maps to green 7, index 28; top-right keeps 255.
        byte[] top2 = { 28, 28, 28, 28, 255, 255, 255, 255, 28, 28, 28, 28, 255, 255, 255, 255,
            28, 28, 28, 28, 255, 255, 255, 255, 28, 28, 28, 28, 255, 255, 255, 255 };
        byte[] bottom = { 224, 224, 224, 224, 3, 3, 3, 3, 224, 224, 224, 224, 3, 3, 3, 3,
            224, 224, 224, 224, 28, 28, 3, 3, 224, 224, 224, 224, 28, 28, 3, 3 };

        List<Frame> f = frames(File.ReadAllBytes(file + ".flc"), 8, 8);
        Assert.Equal(3, f.Count);
        Assert.Equal([.. top1, .. bottom], f[0].pixels);
        Assert.Equal([.. top2, .. bottom], f[1].pixels);
        // The ring frame matches frame 0 again.
        Assert.Equal([.. top1, .. bottom], f[2].pixels);
    }

    [Fact]
    public void errors_are_reported()
    {
        Assert.Contains("Could not find the file", run(Path.Combine(dir, "none.avi")));

        string other = avi("xvid", "XVID", 16, 16, 24, new byte[16 * 16 * 3]);
        Assert.Contains("Unsupported compression [XVID]", run(other));
        // A rejected input leaves no .flc behind.
        Assert.False(File.Exists(other + ".flc"));

        string narrow = avi("narrow", "DIB ", 6, 4, 24, new byte[6 * 4 * 3]);
        Assert.Contains("AVI width must be divisible by 4", run(narrow));
        Assert.False(File.Exists(narrow + ".flc"));

        string cut = avi("cut", "DIB ", 16, 16, 24, new byte[16 * 16 * 3]);
        byte[] data = File.ReadAllBytes(cut);
        // Dropping the last 10 bytes leaves the final frame chunk declaring more data than the
        // file holds.
        File.WriteAllBytes(cut, data[..^10]);
        Assert.Contains("Invalid frame chunk size", run(cut));
    }
}
