// Stands in for Imazen.WebP (libwebp behind a native DLL), which no registry serves. Only the member
// LorraRex calls, SimpleDecoder.DecodeFromBytes; it hands on to the served managed decoder Sdcb.SimdCodecs.Webp.
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using Sdcb.SimdCodecs.Webp;

namespace Imazen.WebP
{
    public class SimpleDecoder
    {
        public Bitmap DecodeFromBytes(byte[] data, long length)
        {
            WebpImage image = WebpDecoder.Decode(new ReadOnlySpan<byte>(data, 0, (int)length), default);
            byte[] rgba = image.Rgba;
            // GDI+ keeps 32-bit pixels as B, G, R, A
            byte[] bgra = new byte[rgba.Length];
            for (int i = 0; i < rgba.Length; i += 4)
            {
                bgra[i] = rgba[i + 2];
                bgra[i + 1] = rgba[i + 1];
                bgra[i + 2] = rgba[i];
                bgra[i + 3] = rgba[i + 3];
            }
            Bitmap bitmap = new Bitmap(image.Width, image.Height, PixelFormat.Format32bppArgb);
            BitmapData bits = bitmap.LockBits(new Rectangle(0, 0, image.Width, image.Height), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
            for (int y = 0; y < image.Height; y++)
            {
                Marshal.Copy(bgra, y * image.Width * 4, bits.Scan0 + y * bits.Stride, image.Width * 4);
            }
            bitmap.UnlockBits(bits);
            return bitmap;
        }
    }
}
