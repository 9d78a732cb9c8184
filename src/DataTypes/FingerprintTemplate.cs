/*
 * Holds template bytes and their format, and compares them through native calls. Verify scores one
 * pair, and Identify loads this template into a native identification context once and then scores
 * the candidates against it in order. Each managed array is pinned with a GCHandle only while the
 * native call reads it. The handle is released in a finally block, so it is freed even when
 * CheckError throws.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace RenneMex.DataTypes
{
    #region public class FingerprintTemplate
    /// <summary>
    /// Represents a fingerprint template, extracted from an image or merged from several
    /// </summary>
    public class FingerprintTemplate
    {
        private Byte[] template;
        private FingerprintTemplateFormat templateFormat;

        /// <summary>
        /// FingerprintTemplate constructor does an internal copy of the native template
        /// </summary>
        internal FingerprintTemplate(IntPtr template, Int32 length, FingerprintTemplateFormat templateFormat)
        {
            // Copies the native bytes into a managed array, so the template no longer depends on
            // the native buffer once constructed.
            this.template = new Byte[length];
            Marshal.Copy(template, this.template, 0, length);
            this.templateFormat = templateFormat;
        }

        /// <summary>
        /// FingerprintTemplate constructor with a given template buffer, such as a stored one.
        /// </summary>
        /// <param name="templateBuffer">template buffer</param>
        /// <param name="templateFormat">template format</param>
        public FingerprintTemplate(Byte[] templateBuffer, FingerprintTemplateFormat templateFormat)
        {
            // Keeps the caller's array itself, not a copy: later changes to that array change this
            // template, and Template hands the same array back.
            this.template = templateBuffer;
            this.templateFormat = templateFormat;
        }

        /// <summary>
        /// Verifies the given template against this one.
        /// </summary>
        /// <param name="query">template to verify</param>
        /// <returns>true when both come from the same finger</returns>
        public bool Verify(FingerprintTemplate query)
        {
            GCHandle referenceHandle = GCHandle.Alloc(this.template, GCHandleType.Pinned);
            GCHandle queryHandle = GCHandle.Alloc(query.template, GCHandleType.Pinned);
            try
            {
                // The value CheckError passes back is taken as the score; a malformed template
                // such as three arbitrary bytes makes this throw INVALID_TEMPLATE instead.
                Int32 score = BXException.CheckError(BXProxy.BX_Verify(referenceHandle.AddrOfPinnedObject(), this.template.Length, queryHandle.AddrOfPinnedObject(), query.template.Length));
                return score >= (Int32)CompareThreshold.VERIFY_SCORE;
            }
            finally
            {
                referenceHandle.Free();
                queryHandle.Free();
            }
        }

        /// <summary>
        /// Identifies this template among the candidates.
        /// </summary>
        /// <param name="candidates">templates to search</param>
        /// <returns>the index of the first candidate that matches, or -1</returns>
        public Int32 Identify(IList<FingerprintTemplate> candidates)
        {
            IntPtr context = IntPtr.Zero;
            GCHandle referenceHandle = GCHandle.Alloc(this.template, GCHandleType.Pinned);
            try
            {
                // Native code fills context here; if this fails before setting it, context stays
                // zero and the finally block frees nothing.
                BXException.CheckError(BXProxy.BX_SetIdentificationTemplate(ref context, referenceHandle.AddrOfPinnedObject(), this.template.Length));
                for (Int32 i = 0; i < candidates.Count; i++)
                {
                    // Only one candidate is pinned at a time, and its handle is freed before the
                    // next one is pinned or an index is returned.
                    GCHandle candidateHandle = GCHandle.Alloc(candidates[i].template, GCHandleType.Pinned);
                    try
                    {
                        if (BXException.CheckError(BXProxy.BX_Identify(context, candidateHandle.AddrOfPinnedObject(), candidates[i].template.Length)) >= (Int32)CompareThreshold.IDENTIFY_SCORE)
                        {
                            // The first candidate reaching the threshold wins, so candidates at
                            // 120, 30 and 30 degrees against a 30 degree probe give 1. An empty
                            // list returns -1, after the context has still been set up.
                            return i;
                        }
                    }
                    finally
                    {
                        candidateHandle.Free();
                    }
                }
                return -1;
            }
            finally
            {
                if (context != IntPtr.Zero)
                {
                    BXProxy.BX_FreeIdentificationContext(ref context);
                }
                referenceHandle.Free();
            }
        }

        /// <summary>
        /// Gets the template buffer
        /// </summary>
        public Byte[] Template => template;

        /// <summary>
        /// Gets the template format
        /// </summary>
        public FingerprintTemplateFormat TemplateFormat => templateFormat;
    }
    #endregion
}
