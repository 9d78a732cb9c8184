/*
 * Checks FingerprintImage's conversions: to a Bitmap, from a BMP file, the failure on a missing
 * file together with its finalizer, and WSQ encoding.
 */
using System;
using System.Drawing;
using System.IO;
using System.Reflection;
using RenneMex.DataTypes;
using Xunit;

namespace RenneMex.Tests
{
    public class ImageTests
    {
        [Fact]
        public void ImageIsABitmapOfTheBuffersGrayValues()
        {
            Byte[] pixels = Fingers.Stripes(30);
            using (Bitmap bitmap = new FingerprintImage(pixels, Fingers.Width, Fingers.Height).Image)
            {
                Assert.Equal(new Size(Fingers.Width, Fingers.Height), bitmap.Size);
                // Pixel i sits at column i % Width and row i / Width, so the raw buffer is read
                // top row first.
                for (Int32 i = 0; i < pixels.Length; i++)
                {
                    Color color = bitmap.GetPixel(i % Fingers.Width, i / Fingers.Width);
                    Assert.Equal(new[] { pixels[i], pixels[i], pixels[i] }, new[] { color.R, color.G, color.B });
                }
            }
        }

        [Fact]
        public void LoadFromFileReadsTheBmpsPixels()
        {
            Byte[] pixels = Fingers.Stripes(30);
            string path = Fingers.WriteBmp(Path.GetTempFileName(), pixels);
            try
            {
                FingerprintImage image = FingerprintImage.LoadFromFile(path);
                Assert.Equal(new[] { Fingers.Width, Fingers.Height }, new[] { image.Width, image.Height });
                Assert.Equal(FingerprintImageFormat.BX_IMAGEFORMAT_BMP, image.ImageFormat);
                // RawImage comes back top row first, although WriteBmp stores the rows bottom-up.
                Assert.Equal(pixels, image.RawImage);
            }
            finally
            {
                File.Delete(path);
            }
        }

        [Fact]
        public void LoadFromFileOfAMissingFileFailsAndLeavesNoFaultyFinalizer()
        {
            // Two failed loads, then a collection that waits for finalizers, so any finalizer left
            // by a failed load runs while the test is still running.
            for (Int32 i = 0; i < 2; i++)
            {
                var error = Assert.Throws<BXException>(() => FingerprintImage.LoadFromFile("/nonexistent.bmp"));
                Assert.Equal(BXException.ExceptionCause.ERROR_FILE_OPEN, error.GetErrorCause());
            }
            GC.Collect();
            GC.WaitForPendingFinalizers();
            // The test host swallows what a finalizer throws: run the finalizer of an image that never got a size here.
            typeof(FingerprintImage).GetMethod("Finalize", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(new FingerprintImage(new Byte[0], 0, 0), null);
        }

        [Fact]
        public void WSQBufferIsComputedFromThePixels()
        {
            Byte[] first = Fingers.Image(30).WSQBuffer;
            Assert.NotEmpty(first);
            // A different stripe angle must give different WSQ bytes.
            Assert.NotEqual(first, Fingers.Image(120).WSQBuffer);
        }
    }
}
