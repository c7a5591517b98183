using System;

/**
 * Flc.cs - Fli encode routines, because Fli's are nice.
 * */

public class Flc
{

    /// <summary>
    /// Copies the whole frame. outdata must be at least as long as pix.
    /// </summary>
    public void encode_copy(byte[] pix, byte[] outdata)
    {
        System.Array.Copy(pix, outdata, pix.Length);
    }

    /**
     * Encode the array as RLE data, Cheppar than hard
     * disc space.
     *
     * @param pix = byte array of original, width x height Indexed 0 - 255
	 * @param outdata = byte array of RLE data
	 * @param the video width
	 * @param the video height
     * @return the end of file position in rle data, or -1 if the data is too big
     */
    public int encode_rle(byte[] pix, byte[] outdata, int width, int height)
    {
        // Each row starts with a packet-count byte, followed by (count, value) pairs. Runs never
        // cross a row, and each row's first pixel is always read, so the width must be at least 1.
        int outpos = 0;
        int inpos = 0;

        for (int y = 0; y < height; y++)
        {
            int scount = 0;
            // Reserves the packet-count byte, which is filled in once the row is done.
            int spos = outpos;
            outpos++;
            byte cbyte = pix[inpos++];
            byte bcount = 1;
            for (int xi = 1; xi < width; xi++)
            {
                // Runs stop at 126, so the count byte stays a positive replicate count.
                if (pix[inpos] == cbyte && bcount < 126)
                {
                    bcount++;
                }
                else
                {
                    outdata[outpos++] = bcount;
                    outdata[outpos++] = cbyte;
                    scount++;
                    cbyte = pix[inpos];
                    bcount = 1;
                }

                // Gives up once the output nears a full frame. This keeps writes inside outdata,
                // which is width*height long, and the caller then stores a plain copy instead.
                if (outpos > (((width * height) - 100) ))
                {
                    return -1; // bail out if too big
                }

                inpos++;

            }
            // last block in line
            outdata[outpos++] = bcount;
            outdata[outpos++] = cbyte;
            scount++;

            // some viewers cant cope with 255 in len
            if (scount > 255)
                scount = 0;
            // pos
            outdata[spos] = (byte)scount;
        }

        return outpos;

    }

}
