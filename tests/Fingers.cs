/*
 * Builds the synthetic fingers the tests use: Stripes computes gray ridge pixels, Image wraps them
 * as a FingerprintImage, and WriteBmp saves them as a BMP. Place writes that BMP to the temp file
 * named in BXSDK_FINGER, where the reader tests expect captures to come from, and Lift deletes it.
 */
using System;
using System.IO;
using RenneMex.DataTypes;

namespace RenneMex.Tests
{
    /// <summary>
    /// Synthetic fingers: ridge stripes at an angle, and the stand-in reader's finger file (BXSDK_FINGER).
    /// </summary>
    internal static class Fingers
    {
        internal const Int32 Width = 101;
        internal const Int32 Height = 80;
        internal const string ReaderId = "STANDIN-READER-0";
        private static readonly string fingerPath = Path.Combine(Path.GetTempPath(), "renne-mex-finger.bmp");

        /// <summary>
        /// Runs before the first access to fingerPath or any method; reading only the const fields
        /// does not trigger it.
        /// </summary>
        static Fingers()
        {
            Environment.SetEnvironmentVariable("BXSDK_FINGER", fingerPath);
        }

        /// <summary>
        /// Gray pixels of ridges 8 pixels apart, running at the given angle.
        /// </summary>
        internal static Byte[] Stripes(double degrees)
        {
            double angle = degrees * Math.PI / 180;
            var pixels = new Byte[Width * Height];
            for (Int32 i = 0; i < pixels.Length; i++)
            {
                // across is the signed distance across the ridges. At 0 degrees it is minus the
                // row, giving horizontal ridges, and at 90 degrees it is the column.
                double across = (i % Width) * Math.Sin(angle) - (i / Width) * Math.Cos(angle);
                pixels[i] = (Byte)(128 + 100 * Math.Sin(across * Math.PI / 4));
            }
            return pixels;
        }

        internal static FingerprintImage Image(double degrees)
        {
            return new FingerprintImage(Stripes(degrees), Width, Height);
        }

        /// <summary>
        /// Writes the pixels as an 8-bit grayscale BMP: gray palette, rows bottom-up and padded to 4 bytes.
        /// </summary>
        internal static string WriteBmp(string path, Byte[] pixels)
        {
            // Rows are padded to a multiple of 4 bytes: 101 pixels give a stride of 104.
            Int32 stride = (Width + 3) & ~3;
            // File header, info header and 256 four-byte palette entries make 1078 bytes before
            // the pixels, and a file of 1078 + 104 × 80 = 9398 bytes.
            Int32 offset = 14 + 40 + 256 * 4;
            using (var writer = new BinaryWriter(File.Create(path)))
            {
                writer.Write(new[] { (Byte)'B', (Byte)'M' });
                // 1 | 8 << 16 packs one plane and 8 bits per pixel into a single Int32.
                foreach (Int32 field in new[] { offset + stride * Height, 0, offset, 40, Width, Height, 1 | 8 << 16, 0, stride * Height, 0, 0, 256, 0 })
                {
                    writer.Write(field);
                }
                for (Int32 gray = 0; gray < 256; gray++)
                {
                    writer.Write(new[] { (Byte)gray, (Byte)gray, (Byte)gray, (Byte)0 });
                }
                for (Int32 row = Height - 1; row >= 0; row--)
                {
                    writer.Write(pixels, row * Width, Width);
                    writer.Write(new Byte[stride - Width]);
                }
            }
            return path;
        }

        /// <summary>
        /// Places a finger of stripes at the given angle on the stand-in reader, and returns its pixels.
        /// </summary>
        internal static Byte[] Place(double degrees)
        {
            Byte[] pixels = Stripes(degrees);
            WriteBmp(fingerPath, pixels);
            return pixels;
        }

        internal static void Lift()
        {
            // File.Delete does not throw when the file is absent, so Lift may be called twice.
            File.Delete(fingerPath);
        }
    }
}
