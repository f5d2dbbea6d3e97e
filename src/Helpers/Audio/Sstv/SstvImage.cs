/*
 * Builds a new 24-bit RGB bitmap in which each channel value is the median of its 3x3
 * neighbourhood, with edges repeated by clamping; pixels are copied into a byte array, filtered
 * into another, then copied back row by row.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace ShackAssistant.Helpers.Audio.Sstv;

public static class SstvImage
{
    /// <summary>
    /// 3x3 per-channel median: removes the impulse/sync-glitch pixels of a noisy decode.
    /// </summary>
    public static Bitmap Median3(Bitmap src)
    {
        int w = src.Width, h = src.Height, bpp = 3;
        var rect = new Rectangle(0, 0, w, h);
        // Locking as 24bppRgb gives three bytes per pixel whatever the source format, which the x
        // * 3 indexing relies on.
        var bd = src.LockBits(rect, ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
        byte[] src0 = new byte[bd.Stride * h];
        Marshal.Copy(bd.Scan0, src0, 0, src0.Length);
        int st = bd.Stride;
        src.UnlockBits(bd);

        byte[] dst = new byte[src0.Length];
        Span<byte> win = stackalloc byte[9];
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
                for (int ch = 0; ch < bpp; ch++)
                {
                    int n = 0;
                    for (int dy = -1; dy <= 1; dy++)
                    {
                        int yy = Math.Clamp(y + dy, 0, h - 1);
                        for (int dx = -1; dx <= 1; dx++)
                        {
                            int xx = Math.Clamp(x + dx, 0, w - 1);
                            win[n++] = src0[yy * st + xx * 3 + ch];
                        }
                    }
                    // Sorting the nine samples leaves the median at index 4: a lone 255 among
                    // eight 10s yields 10.
                    win.Sort();
                    dst[y * st + x * 3 + ch] = win[4];
                }

        var res = new Bitmap(w, h, PixelFormat.Format24bppRgb);
        var bd2 = res.LockBits(rect, ImageLockMode.WriteOnly, PixelFormat.Format24bppRgb);
        // The two bitmaps' strides may differ, so rows are copied one by one using the smaller
        // length.
        for (int y = 0; y < h; y++) Marshal.Copy(dst, y * st, bd2.Scan0 + y * bd2.Stride, Math.Min(st, bd2.Stride));
        res.UnlockBits(bd2);
        return res;
    }
}
