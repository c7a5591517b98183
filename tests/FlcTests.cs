using System;
using Xunit;

/**
 * FlcTests.cs - the BYTE_RUN rules the frames rest on.
 * */

public class FlcTests
{
    [Fact]
    public void encode_rle_splits_long_runs_and_gives_up_when_too_big()
    {
        Flc flc = new Flc();
        byte[] outdata = new byte[1200];

        // one line of 300: runs of 126, 126 and 48
        Assert.Equal(7, flc.encode_rle(new byte[300], outdata, 300, 1));
        Assert.Equal(new byte[] { 3, 126, 0, 126, 0, 48, 0 }, outdata[..7]);

        // a line of more than 255 packets gets packet count 0
        byte[] pix = new byte[512 * 4];
        for (int x = 0; x < 512; x++)
            pix[x] = (byte)(x & 1);
        byte[] rows = new byte[2048];
        Assert.Equal(1 + 1024 + 3 * 11, flc.encode_rle(pix, rows, 512, 4));
        Assert.Equal(0, rows[0]);

        // no runs: would not shrink
        byte[] noise = new byte[16 * 16];
        for (int i = 0; i < noise.Length; i++)
            noise[i] = (byte)i;
        Assert.Equal(-1, flc.encode_rle(noise, outdata, 16, 16));
    }
}
