/*
 * Checks template extraction, verification, identification and merging on striped images. Equal
 * angles count as the same finger, while 30 degrees matches neither 75 nor 120.
 */
using System;
using System.Collections.Generic;
using RenneMex.DataTypes;
using Xunit;

namespace RenneMex.Tests
{
    public class TemplateTests
    {
        private static FingerprintTemplate Template(double degrees)
        {
            return Fingers.Image(degrees).ExtractTemplate(FingerprintTemplateFormat.BX_TEMPLATEFORMAT_ISO);
        }

        [Fact]
        public void SameFingerVerifiesAndAnotherDoesNot()
        {
            FingerprintTemplate extracted = Fingers.Image(30).ExtractTemplate(FingerprintTemplateFormat.BX_TEMPLATEFORMAT_UNKNOWN);
            Assert.Equal(FingerprintTemplateFormat.BX_TEMPLATEFORMAT_ISO, extracted.TemplateFormat);
            // Rebuilding the template from its bytes and format, as from storage, shares the
            // extracted array and must verify the same way.
            var stored = new FingerprintTemplate(extracted.Template, extracted.TemplateFormat);
            Assert.True(stored.Verify(Template(30)));
            Assert.False(stored.Verify(Template(120)));
        }

        [Fact]
        public void BlankImagesAndGarbageTemplatesFail()
        {
            // An all-zero image has no ridges, so extraction throws BX_EXTRACT_FAIL.
            var blank = new FingerprintImage(new Byte[Fingers.Width * Fingers.Height], Fingers.Width, Fingers.Height);
            var error = Assert.Throws<BXException>(() => blank.ExtractTemplate(FingerprintTemplateFormat.BX_TEMPLATEFORMAT_ISO));
            Assert.Equal(BXException.ExceptionCause.BX_EXTRACT_FAIL, error.GetErrorCause());
            var garbage = new FingerprintTemplate(new Byte[] { 1, 2, 3 }, FingerprintTemplateFormat.BX_TEMPLATEFORMAT_ISO);
            error = Assert.Throws<BXException>(() => Template(30).Verify(garbage));
            Assert.Equal(BXException.ExceptionCause.INVALID_TEMPLATE, error.GetErrorCause());
        }

        [Fact]
        public void IdentifyFindsTheMatchingCandidate()
        {
            FingerprintTemplate probe = Template(30);
            // The duplicate at index 2 is never reached, because Identify stops at the first
            // match.
            Assert.Equal(1, probe.Identify(new List<FingerprintTemplate> { Template(120), Template(30), Template(30) }));
            Assert.Equal(-1, probe.Identify(new List<FingerprintTemplate> { Template(120), Template(75) }));
        }

        [Fact]
        public void MergedTemplateVerifiesAgainstEachImage()
        {
            var merge = new FingerprintMerge();
            // Asking for a merged template before any image is merged fails with INVALID_ARGUMENT.
            var error = Assert.Throws<BXException>(() => merge.GetMergedTemplate(FingerprintTemplateFormat.BX_TEMPLATEFORMAT_ISO));
            Assert.Equal(BXException.ExceptionCause.INVALID_ARGUMENT, error.GetErrorCause());
            merge.Merge(Fingers.Image(30));
            merge.Merge(Fingers.Image(40));
            // The merged template is taken before TerminateMergeProcess is called and stays usable
            // after it.
            FingerprintTemplate merged = merge.GetMergedTemplate(FingerprintTemplateFormat.BX_TEMPLATEFORMAT_ISO);
            merge.TerminateMergeProcess();
            Assert.True(merged.Verify(Template(30)));
            Assert.True(merged.Verify(Template(40)));
        }
    }
}
