/*
 * Combines several fingerprint images into one template through a native merge context that lives
 * across calls. The first Merge creates the context, and each Merge pins one image's pixels and
 * hands the SDK a descriptor of them. GetMergedTemplate reads out the combined template, and
 * TerminateMergeProcess releases the context.
 */
using System;
using System.Runtime.InteropServices;

namespace RenneMex.DataTypes
{
    /// <summary>
    /// The fingerprint merge can be used for assembly multiple fingerprint into one single unique fingerprint
    /// </summary>
    public class FingerprintMerge
    {
        /// <summary>
        /// Zero means no merge is in progress; Merge creates a context whenever it finds zero.
        /// </summary>
        private IntPtr mergeContext = IntPtr.Zero;

        /// <summary>
        /// Merge the specified fingerprint image with the previous fingerprint images.
        /// </summary>
        public void Merge(FingerprintImage image)
        {
            if (this.mergeContext == IntPtr.Zero)
            {
                BXException.CheckError(BXProxy.BX_InitMergeProcess(ref this.mergeContext));
            }

            BXImage bXImage = new BXImage();
            bXImage.bufferSize = image.RawImage.Length;
            bXImage.width = image.Width;
            bXImage.height = image.Height;
            bXImage.resolution = image.Resolution;

            // Pinned only for the native call; the handle and the descriptor block are freed in
            // finally even when the SDK reports an error.
            GCHandle imageHandle = GCHandle.Alloc(image.RawImage, GCHandleType.Pinned);
            IntPtr imagePtr = imageHandle.AddrOfPinnedObject();
            bXImage.rawImage = imagePtr;

            IntPtr ptr = Marshal.AllocHGlobal(Marshal.SizeOf(bXImage));
            Marshal.StructureToPtr(bXImage, ptr, true);

            try
            {
                DataTypes.BXException.CheckError(BXProxy.BX_MergeImage(this.mergeContext, ptr));
            }
            catch (DataTypes.BXException exp)
            {
                throw exp;
            }
            finally
            {
                Marshal.FreeHGlobal(ptr);
                imageHandle.Free();
            }
        }

        /// <summary>
        /// Returns the current template merge
        /// </summary>
        /// <param name="templateFormat">Template format</param>
        public FingerprintTemplate GetMergedTemplate(FingerprintTemplateFormat templateFormat)
        {
            // Sized as in ExtractTemplate: 16348 bytes for FAST and 2048 otherwise, passed by ref,
            // overwritten with the written length, and then used to shrink the block. If no Merge
            // has run, the context passed is IntPtr.Zero.
            Int32 templateLength = (templateFormat == FingerprintTemplateFormat.BX_TEMPLATEFORMAT_FAST ? 16348 : 2048) * Marshal.SizeOf(typeof(Byte));
            IntPtr templatePtr = Marshal.AllocHGlobal(templateLength);

            try
            {
                DataTypes.BXException.CheckError(BXProxy.BX_GetMergedTemplate(this.mergeContext, templatePtr, ref templateLength, templateFormat));
                templatePtr = Marshal.ReAllocHGlobal(templatePtr, (IntPtr)templateLength);
                return new FingerprintTemplate(templatePtr, templateLength, templateFormat);
            }
            catch (DataTypes.BXException exp)
            {
                throw exp;
            }
            finally
            {
                Marshal.FreeHGlobal(templatePtr);
            }
        }

        /// <summary>
        /// Finalize all resources allocated on the merge operation.
        /// </summary>
        public void TerminateMergeProcess()
        {
            if (this.mergeContext != IntPtr.Zero)
            {
                // Passed by reference so the SDK can update the handle; a later Merge starts a new
                // context only if the handle now reads zero.
                DataTypes.BXException.CheckError(BXProxy.BX_TerminateMergeProcess(ref this.mergeContext));
            }
        }

    }
}
