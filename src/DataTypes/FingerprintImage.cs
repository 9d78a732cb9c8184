/*
 * Holds one fingerprint image as a managed byte array together with its width, height, resolution
 * and format, and converts it on demand. Images come from three places: the internal constructor
 * copies pixels out of native memory after a capture, LoadFromFile copies what the SDK decoded
 * from a file, and the public constructor wraps a caller's buffer. For each SDK call the pixel
 * array is pinned and described by a BXImage block in unmanaged memory, which is released in a
 * finally block. SDK-owned output is copied into managed arrays and then released with
 * BX_FreeImage, and the Image and WSQBuffer properties rerun their conversion on every read.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace RenneMex.DataTypes
{
    #region public class FingerprintImage
    /// <summary>
    /// Represents the biometric image
    /// </summary>
    public class FingerprintImage
    {
        /// <summary>
        /// One byte per pixel, row by row, when the data comes from a capture; set to null if the
        /// native copy fails.
        /// </summary>
        private byte[] rawImage;
        private Int32 width;
        private Int32 height;
        private Int32 res;
        /// <summary>
        /// Bytes reported to the GC with AddMemoryPressure; it stays zero unless the internal
        /// constructor succeeds, so the finalizer removes exactly what was added.
        /// </summary>
        private Int32 memoryPressure;
        private FingerprintImageFormat imageFormat;
        #region  private methods
        private Bitmap CreateBitmapFromRawDataBuffer()
        {
            Size size = new Size(this.width, this.height);
            PixelFormat pixelFormat = PixelFormat.Format24bppRgb;
            Bitmap bitmap = new Bitmap(size.Width, size.Height, pixelFormat);
            Rectangle rect = new Rectangle(0, 0, bitmap.Width, bitmap.Height);
            BitmapData bitmapData = bitmap.LockBits(rect, ImageLockMode.WriteOnly, pixelFormat);
            Marshal.Copy(this.rawImage, 0, bitmapData.Scan0, this.rawImage.Length);
            bitmap.UnlockBits(bitmapData);

            return bitmap;
        }

        /// <summary>
        /// Converts the RAW image to a Bitmap so it can be easy displayed
        /// </summary>
        private Bitmap ConvertRawToBitmap()
        {
            // Each gray byte becomes a four-byte B, G, R, unused group to suit Format32bppRgb, so
            // pixels 10, 20 expand to 10,10,10,0,20,20,20,0; rawImage must hold at least
            // width*height bytes.
            var rgbImage = new Byte[width * height * 4];
            int rgbIdx = 0;

            for (int i = 0; i < width * height; i++)
            {
                Byte colorVal = rawImage[i];
                rgbImage[rgbIdx++] = colorVal;
                rgbImage[rgbIdx++] = colorVal;
                rgbImage[rgbIdx++] = colorVal;
                rgbImage[rgbIdx++] = 0;
            }

            unsafe
            {
                fixed (byte* ptr = rgbImage)
                {
                    // This bitmap only borrows the pinned array, and the pin ends with the fixed
                    // block, so it is copied into a standalone Bitmap before returning; the stride
                    // of width*4 bytes matches the expansion above.
                    using (var pinnedBitmap = new Bitmap(width, height, width * 4, PixelFormat.Format32bppRgb, new IntPtr(ptr)))
                    {
                        return new Bitmap(pinnedBitmap);
                    }
                }
            }

        }

        private Byte[] ConvertRawToWSQBuffer()
        {
            Byte[] bufImage;

            // Target descriptor: only the WSQ format and a resolution of 500 are set, and the
            // converter fills in the output buffer pointer and size.
            BXImage bXImageWSQ = new BXImage();
            bXImageWSQ.resolution = 500;

            bXImageWSQ.imageFormat = (Int32)FingerprintImageFormat.BX_IMAGEFORMAT_WSQ;
            IntPtr ptrWSQImg = Marshal.AllocHGlobal(Marshal.SizeOf(bXImageWSQ));
            Marshal.StructureToPtr(bXImageWSQ, ptrWSQImg, true);

            BXImage bXImageRaw = new BXImage();
            bXImageRaw.bufferSize = this.rawImage.Length;
            bXImageRaw.width = this.width;
            bXImageRaw.height = this.height;
            bXImageRaw.resolution = this.res;
            bXImageRaw.imageFormat = (Int32)FingerprintImageFormat.BX_IMAGEFORMAT_RAW;

            // Pinning stops the GC from moving the array while the SDK reads it through the
            // pointer stored in the descriptor; the handle is freed in finally.
            GCHandle imageHandle = GCHandle.Alloc(this.rawImage, GCHandleType.Pinned);
            IntPtr imagePtr = imageHandle.AddrOfPinnedObject();
            bXImageRaw.rawImage = imagePtr;

            IntPtr ptrRawImg = Marshal.AllocHGlobal(Marshal.SizeOf(bXImageRaw));
            Marshal.StructureToPtr(bXImageRaw, ptrRawImg, true);

            try
            {
                BXException.CheckError(BXProxy.BX_ConvertImage(ptrRawImg, ptrWSQImg));

                bXImageWSQ = (BXImage)Marshal.PtrToStructure(ptrWSQImg, typeof(BXImage));
                bufImage = null;
                GC.Collect();

                // Exactly bufferSize bytes of the SDK's output are copied before BX_FreeImage
                // releases it, so the returned array is a managed copy.
                bufImage = new Byte[bXImageWSQ.bufferSize];
                Marshal.Copy(bXImageWSQ.rawImage, bufImage, 0, bXImageWSQ.bufferSize);
                BXException.CheckError(BXProxy.BX_FreeImage(ptrWSQImg));
                return bufImage;
            }
            catch (DataTypes.BXException exp)
            {
                throw exp;
            }
            finally
            {
                imageHandle.Free();
                Marshal.FreeHGlobal(ptrRawImg);
                Marshal.FreeHGlobal(ptrWSQImg);
                ptrWSQImg = IntPtr.Zero;
                GC.Collect();
                GC.WaitForPendingFinalizers();
            }
        }
        #endregion
        /// <summary>
        /// FingerprintImage constructor does an internal copy of the native image and adds memory pressure for it
        /// </summary>
        internal FingerprintImage(IntPtr rawImage, Int32 width, Int32 height, Int32 res)
        {
            // Allocates width*height bytes, one per pixel; a 300 x 400 capture copies 120000 bytes
            // and adds 120000 of memory pressure. If the copy throws, the pixels are dropped and
            // width, height and pressure all stay zero.
            this.rawImage = new Byte[width * height];
            try
            {
                Marshal.Copy(rawImage, this.rawImage, 0, width * height);

                this.width = width;
                this.height = height;
                this.res = res;

                GC.AddMemoryPressure(width * height);
                this.memoryPressure = width * height;
            }
            catch (Exception)
            {
                this.rawImage = null;
            }
        }

        /// <summary>
        /// FingerprintImage constructor with a given raw image buffer.
        /// The image format is considered to be uncompressed.
        /// </summary>
        /// <param name="rawImageBuffer">raw image pixel buffer</param>
        /// <param name="w">image width</param>
        /// <param name="h">image height</param>
        public FingerprintImage(Byte[] rawImageBuffer, Int32 w, Int32 h)
        {
            // The caller's array is stored as it is, not copied, so later changes to it show in
            // this image; no memory pressure is added, and the resolution is fixed at 500.
            this.rawImage = rawImageBuffer;
            this.width = w;
            this.height = h;
            this.res = 500;
        }

        private FingerprintImage()
        {
        }

        /// <summary>
        /// Balances the AddMemoryPressure from the internal constructor; images built any other way
        /// have zero pressure and skip the call.
        /// </summary>
        ~FingerprintImage()
        {
            if (memoryPressure > 0)
                GC.RemoveMemoryPressure(memoryPressure);
        }

        /// <summary>
        /// Loads a image from a file.
        /// </summary>
        public static FingerprintImage LoadFromFile(string filePath)
        {
            var fingerprintImage = new FingerprintImage();

            var bXImage = new BXImage();
            bXImage.resolution = 500;

            IntPtr mem = Marshal.AllocHGlobal(Marshal.SizeOf(bXImage));
            Marshal.StructureToPtr(bXImage, mem, true);
            try
            {
                BXException.CheckError(BXProxy.BX_LoadImageFromFile(filePath, mem));
                bXImage = (BXImage)Marshal.PtrToStructure(mem, typeof(BXImage));
                fingerprintImage.rawImage = null;
                GC.Collect();

                // The copy length is the SDK's bufferSize rather than width*height, and the
                // decoded format is recorded in imageFormat.
                fingerprintImage.rawImage = new byte[bXImage.bufferSize];
                Marshal.Copy(bXImage.rawImage, fingerprintImage.rawImage, 0, bXImage.bufferSize);
                fingerprintImage.width = bXImage.width;
                fingerprintImage.height = bXImage.height;
                fingerprintImage.res = bXImage.resolution;
                fingerprintImage.imageFormat = (FingerprintImageFormat)bXImage.imageFormat;
                BXException.CheckError(BXProxy.BX_FreeImage(mem));
                return fingerprintImage;
            }
            catch (BXException exp)
            {
                throw exp;
            }
            finally
            {
                Marshal.FreeHGlobal(mem);
                mem = IntPtr.Zero;
                GC.Collect();
                GC.WaitForPendingFinalizers();
            }
        }

        /// <summary>
        /// Converts the captured image into a template
        /// </summary>
        /// <param name="templateFormat">Template format</param>
        /// <returns></returns>
        public FingerprintTemplate ExtractTemplate(FingerprintTemplateFormat templateFormat)
        {
            // UNKNOWN is treated as a request for ISO.
            if (templateFormat == FingerprintTemplateFormat.BX_TEMPLATEFORMAT_UNKNOWN)
            {
                templateFormat = FingerprintTemplateFormat.BX_TEMPLATEFORMAT_ISO;
            }

            BXImage bXImage = new BXImage();
            bXImage.bufferSize = this.rawImage.Length;
            bXImage.width = this.width;
            bXImage.height = this.height;
            bXImage.resolution = this.res;

            GCHandle imageHandle = GCHandle.Alloc(this.rawImage, GCHandleType.Pinned);
            IntPtr imagePtr = imageHandle.AddrOfPinnedObject();
            bXImage.rawImage = imagePtr;

            // Capacity in bytes: 16348 for FAST and 2048 for every other format. It is passed by
            // ref, so it goes in as the buffer size and comes back as the length the SDK wrote.
            Int32 templateLength = (templateFormat == FingerprintTemplateFormat.BX_TEMPLATEFORMAT_FAST ? 16348 : 2048) * Marshal.SizeOf(typeof(Byte));
            IntPtr templatePtr = Marshal.AllocHGlobal(templateLength);

            IntPtr ptr = Marshal.AllocHGlobal(Marshal.SizeOf(bXImage));
            Marshal.StructureToPtr(bXImage, ptr, true);

            try
            {
                DataTypes.BXException.CheckError(BXProxy.BX_ExtractFeatures(ptr, templatePtr, ref templateLength, templateFormat));
                // Shrinks the block to the reported length, for example from 2048 down to 612
                // bytes; templatePtr is freed in finally as soon as the template constructor
                // returns, so the template must take what it needs during construction.
                templatePtr = Marshal.ReAllocHGlobal(templatePtr, (IntPtr)templateLength);
                return new FingerprintTemplate(templatePtr, templateLength, templateFormat);
            }
            catch (DataTypes.BXException exp)
            {
                throw exp;
            }
            finally
            {
                imageHandle.Free();
                Marshal.FreeHGlobal(ptr);
                Marshal.FreeHGlobal(templatePtr);
            }
        }

        /// <summary>
        /// Gets the image compressed as a WSQ buffer. The source image is considered to be uncompressed.
        /// </summary>
        public Byte[] WSQBuffer { get => this.ConvertRawToWSQBuffer(); private set { } }

        /// <summary>
        /// Gets a byte[] representation of the image. The image format is considered to be uncompressed.
        /// </summary>
        public byte[] RawImage => rawImage;

        /// <summary>
        /// Gets a Bitmap of the image. The image format is considered to be uncompressed.
        /// </summary>
        public Bitmap Image { get => this.ConvertRawToBitmap(); private set { } }

        /// <summary>
        /// Gets the image width
        /// </summary>
        public int Width => width;

        /// <summary>
        /// Gets the image height
        /// </summary>
        public int Height => height;

        /// <summary>
        /// Gets the image resolution in DPI
        /// </summary>
        public int Resolution => res;

        /// <summary>
        /// Gets this image format upon capture.
        /// </summary>
        public FingerprintImageFormat ImageFormat { get => imageFormat;
            internal set => imageFormat = value;
        }
    }
    #endregion
}
