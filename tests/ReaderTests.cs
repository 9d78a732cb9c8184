/*
 * Exercises the BXBiometric lifecycle against the reader named by Fingers.ReaderId: licensing,
 * InitSDK and its plug event, asynchronous capture through events, and synchronous capture with a
 * timeout. Each test that calls InitSDK calls FinalizeSDK in a finally block. The capture tests
 * also lift the finger there, so later tests start without a running SDK or a placed finger.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using RenneMex.DataTypes;
using Xunit;

namespace RenneMex.Tests
{
    public class ReaderTests
    {
        [Fact]
        public void LicenseIsRefused()
        {
            // Any key is refused, with cause INVALID_LICENSE.
            var error = Assert.Throws<BXException>(() => new BXBiometric().License("any key"));
            Assert.Equal(BXException.ExceptionCause.INVALID_LICENSE, error.GetErrorCause());
        }

        [Fact]
        public void InitSDKPlugsTheReaderOnce()
        {
            var biometric = new BXBiometric();
            var events = new List<BiometricEventArgs>();
            biometric.onBiometricEvent += (sender, e) => events.Add(e);
            biometric.InitSDK();
            try
            {
                // The plug event is raised during InitSDK itself, exactly once, so the list can be
                // checked right after the call.
                BiometricEventArgs plug = Assert.Single(events);
                Assert.Equal(BiometricEventType.BX_READER_PLUG, plug.eventType);
                Assert.Equal(new[] { Fingers.ReaderId, "STANDIN-0001", "BXSDK stand-in" }, new[] { plug.reader.ReaderId, plug.reader.Serial, plug.reader.Manufacturer });
                // A second InitSDK without a FinalizeSDK in between fails with ALREADY_STARTED.
                var error = Assert.Throws<BXException>(() => biometric.InitSDK());
                Assert.Equal(BXException.ExceptionCause.ALREADY_STARTED, error.GetErrorCause());
            }
            finally
            {
                biometric.FinalizeSDK();
            }
        }

        [Fact]
        public void StartedReaderDeliversTheFingersImage()
        {
            // The finger is placed before InitSDK, so the image is on file when the reader starts.
            Byte[] pixels = Fingers.Place(30);
            var biometric = new BXBiometric();
            BiometricEventArgs capture = null;
            var captured = new ManualResetEventSlim();
            biometric.onBiometricEvent += (sender, e) =>
            {
                if (e.eventType == BiometricEventType.BX_IMAGE_CAPTURED)
                {
                    // capture is assigned before Set, so the thread that returns from Wait sees
                    // it.
                    capture = e;
                    captured.Set();
                }
            };
            biometric.InitSDK();
            try
            {
                var error = Assert.Throws<BXException>(() => biometric.StartReader("unknown reader"));
                Assert.Equal(BXException.ExceptionCause.INVALID_READER_NAME, error.GetErrorCause());
                biometric.StartReader(Fingers.ReaderId);
                // Fails the test if no image arrives within 5000 ms.
                Assert.True(captured.Wait(5000));
                biometric.StopReader(Fingers.ReaderId);
            }
            finally
            {
                biometric.FinalizeSDK();
                Fingers.Lift();
            }
            // These checks run after the finally block has stopped the reader and lifted the
            // finger, using the image held in capture.
            Assert.Equal(new[] { Fingers.Width, Fingers.Height }, new[] { capture.bioImage.Width, capture.bioImage.Height });
            Assert.Equal(pixels, capture.bioImage.RawImage);
        }

        [Fact]
        public void SyncCaptureReturnsTheFingerOrTimesOut()
        {
            Byte[] pixels = Fingers.Place(30);
            var biometric = new BXBiometric();
            biometric.InitSDK();
            try
            {
                FingerprintImage image = biometric.SyncCapture(Fingers.ReaderId, 1000);
                Assert.Equal(new[] { Fingers.Width, Fingers.Height }, new[] { image.Width, image.Height });
                Assert.Equal(pixels, image.RawImage);
                Fingers.Lift();
                // With the finger lifted no image comes, so a 50 ms wait throws TIMEOUT.
                var error = Assert.Throws<BXException>(() => biometric.SyncCapture(Fingers.ReaderId, 50));
                Assert.Equal(BXException.ExceptionCause.TIMEOUT, error.GetErrorCause());
            }
            finally
            {
                biometric.FinalizeSDK();
                Fingers.Lift();
            }
        }
    }
}
