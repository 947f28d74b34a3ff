/*
 * Turns a bitmap into one ESC/POS print job. Document puts the output of Raster between setup
 * bytes and a feed-and-cut tail. Raster converts the pixels to gray, dithers them to one bit per
 * dot and packs the result into raster commands. The bitmap's width in pixels becomes its dot
 * width on paper.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace WelbeRix;

/// ESC/POS のコマンド列を作る。
/// ラスター命令（GS v 0）で画像を印刷する。文字コードに頼らないので、
/// どの機種でも崩れない。
public static class EscPos
{
    /// 必要なものをすべて含んだ命令列。1 枚分として送る。
    public static byte[] Document(Bitmap image)
    {
        var body = new List<byte>();
        body.AddRange(new byte[] { 0x1B, 0x40 });          // 初期化
        body.AddRange(new byte[] { 0x1B, 0x61, 0x01 });    // 中央揃え
        body.AddRange(Raster(image));
        body.AddRange(new byte[] { 0x1B, 0x64, 0x03 });    // 3 行送る
        body.AddRange(new byte[] { 0x1D, 0x56, 0x42, 0x00 }); // 用紙を送って切る
        return body.ToArray();
    }

    /// 画像をラスター命令に変える。
    /// 濃度の勾配を保つため、誤差拡散で白黒にする。モアレ模様を避ける。
    public static byte[] Raster(Bitmap image)
    {
        int width = image.Width, height = image.Height;
        // 白と透明は印刷しない。
        var gray = new int[width * height];
        var rect = new Rectangle(0, 0, width, height);
        // ARGB の並びを保ったまま取る。
        using (var bmp = image.Clone(rect, PixelFormat.Format32bppArgb))
        {
            var data = bmp.LockBits(rect, ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
            try
            {
                var row = new byte[data.Stride];
                for (int y = 0; y < height; y++)
                {
                    // Rows are read by Stride, which can be larger than width × 4 because of row
                    // padding. Pixel x sits at byte x × 4, in B, G, R, A order.
                    Marshal.Copy(data.Scan0 + y * data.Stride, row, 0, data.Stride);
                    for (int x = 0; x < width; x++)
                    {
                        int b = row[x * 4], g = row[x * 4 + 1], r = row[x * 4 + 2], a = row[x * 4 + 3];
                        int lum = (r * 299 + g * 587 + b * 114) / 1000;
                        // 透明な部分は白として扱う。
                        gray[y * width + x] = (lum * a + 255 * (255 - a)) / 255;
                    }
                }
            }
            finally { bmp.UnlockBits(data); }
        }
        // Each row is padded to whole bytes: 576 dots give 72 bytes, and 385 dots give 49 bytes
        // with the last seven bits left white.
        int bytesPerRow = (width + 7) / 8;
        var bits = new byte[bytesPerRow * height];
        for (int y = 0; y < height; y++)
        {
            for (int x = 0; x < width; x++)
            {
                int index = y * width + x;
                int v = gray[index];
                bool black = v < 128;
                if (black)
                {
                    // The leftmost dot is the high bit, so x = 10 sets bit 0x20 of the row's
                    // second byte.
                    bits[y * bytesPerRow + x / 8] |= (byte)(0x80 >> (x % 8));
                }
                // The error is the gray value minus the printed level, so 100 printed black passes
                // +100 on and lightens its neighbours. Only pixels to the right and below get a
                // share, and these are not yet processed.
                int error = v - (black ? 0 : 255);
                // Floyd-Steinberg の誤差拡散。
                if (x + 1 < width) gray[index + 1] += error * 7 / 16;
                if (y + 1 < height)
                {
                    if (x > 0) gray[index + width - 1] += error * 3 / 16;
                    gray[index + width] += error * 5 / 16;
                    if (x + 1 < width) gray[index + width + 1] += error / 16;
                }
            }
        }
        var result = new List<byte>();
        // 帯ごとに送る（1 命令で送れる高さに上限がある機種が多い）。
        for (int y = 0; y < height; y += 256)
        {
            // A height of 600 gives bands of 256, 256 and 88 rows.
            int band = Math.Min(256, height - y);
            // GS v 0 header: the width in bytes, then the band height in dots, each written low
            // byte first.
            result.AddRange(new byte[] { 0x1D, 0x76, 0x30, 0x00, (byte)(bytesPerRow & 0xFF), (byte)(bytesPerRow >> 8), (byte)(band & 0xFF), (byte)(band >> 8) });
            result.AddRange(new ArraySegment<byte>(bits, y * bytesPerRow, band * bytesPerRow));
        }
        return result.ToArray();
    }
}
