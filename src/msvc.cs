using System;

/**
 * Msvc.cs - Microsoft Video 1 (MSVC) decode routines, 16 bit
 * RGB555 frames into 3:3:2 palette indices.
 * */

public class Msvc
{

    /**
     * Decode one frame of 4x4 blocks, stored bottom up, into the frame.
     * Skipped blocks and a short or empty frame keep what the frame held.
     *
     * @param data = byte array of the frame's chunk data
     * @param frame = byte array of width x height 3:3:2 indices, top row first
     * @param the video width
     * @param the video height
     */
    public void decode(byte[] data, byte[] frame, int width, int height)
    {
        int pos = 0;
        int skip = 0;
        int[] cols = new int[8];

        for (int by = 0; by < height / 4; by++)
        {
            for (int bx = 0; bx < width / 4; bx++)
            {
                if (skip > 0)
                {
                    skip--;
                    continue;
                }

                if (pos + 2 > data.Length)
                    return;
                byte a = data[pos++];
                byte b = data[pos++];
                int flags = 0xFFFF;
                bool quarters = false;

                if ((b & 0xFC) == 0x84)
                {
                    // skip this block and the ones after it
                    skip = ((b - 0x84) << 8) + a - 1;
                    continue;
                }
                else if (b < 0x80)
                {
                    flags = (b << 8) | a;
                    if (pos + 4 > data.Length)
                        return;
                    quarters = (data[pos + 1] & 0x80) != 0;
                    int count = quarters ? 8 : 2;
                    if (pos + count * 2 > data.Length)
                        return;
                    for (int n = 0; n < count; n++)
                    {
                        cols[n] = data[pos] | (data[pos + 1] << 8);
                        pos += 2;
                    }
                }
                else
                {
                    // one colour for the whole block
                    cols[0] = (b << 8) | a;
                }

                // bit 0 is the bottom left pixel, bit 15 the top right
                for (int n = 0; n < 16; n++)
                {
                    int px = n & 3;
                    int py = n >> 2;
                    int pair = quarters ? ((py >> 1) << 1) + (px >> 1) : 0;
                    int c = ((flags >> n) & 1) != 0 ? cols[pair * 2] : cols[pair * 2 + 1];
                    int y = height - 1 - (by * 4 + py);
                    frame[y * width + bx * 4 + px] = topal(c);
                }
            }
        }
    }

    // RGB555 to 3:3:2: top 3 bits of red and green, top 2 of blue
    private byte topal(int c)
    {
        int r = (c >> 12) & 7;
        int g = (c >> 7) & 7;
        int b = (c >> 3) & 3;
        return (byte)((r << 5) | (g << 2) | b);
    }

}
