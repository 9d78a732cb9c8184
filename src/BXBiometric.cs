/*
 * Wraps the native fingerprint SDK for managed callers. The constructor makes the native libraries
 * loadable, License and InitSDK activate the SDK and register a callback, and readers are then
 * started and stopped by ID. Native events arrive through EventFilter, which turns the SDK's
 * pointer-based structures into BiometricEventArgs before raising onBiometricEvent. SyncCapture
 * instead blocks until it has one image and returns it as a FingerprintImage. Every native return
 * code goes through BXException.CheckError, so the expected order is construct, License, InitSDK,
 * StartReader, capture, StopReader, FinalizeSDK.
 */
using System.Runtime.InteropServices;
using System;

namespace RenneMex
{
    #region internal structs
    /// <summary>
    /// Sequential with Pack = 1, so the managed layout matches the native reader record byte for
    /// byte; each field points to an ANSI string that the SDK owns.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    internal struct BXFingerprintScanner
    {
        public IntPtr readerID;
        public IntPtr serial;
        public IntPtr manufacturer;
    }

    /// <summary>
    /// Image descriptor exchanged with the SDK: rawImage points to the pixel buffer and bufferSize
    /// holds its length in bytes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    internal struct BXImage
    {
        public Int32 width;
        public Int32 height;
        public Int32 resolution;
        public Int32 imageFormat;
        public Int32 bufferSize;
        public IntPtr rawImage;
    }
    #endregion

    /// <summary>
    /// StdCall sets how native code calls EventFilter; the arguments are an event code and two
    /// pointers, to a reader record and an image descriptor, either of which may be zero.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    internal delegate void BXEventHandler(Int32 eventType, IntPtr reader, IntPtr rawImage);

    /// <summary>
    /// BIOMETRIC SDK Main Class
    /// </summary>
    public class BXBiometric
    {
        /// <summary>
        /// Keeps the callback delegate reachable while the SDK holds its function pointer; the
        /// field is static, so every BXBiometric instance shares it.
        /// </summary>
        private static GCHandle _eventDelegateGCHandle;

        /// <summary>
        /// Event triger when a event occurs within the SDK
        /// </summary>
        public event EventHandler<DataTypes.BiometricEventArgs> onBiometricEvent;

        #region Private Methods
        private void FireEvent(DataTypes.BiometricEventArgs e)
        {
            // The handler is copied into a local so that an unsubscribe between the null test and
            // the call cannot leave a null to invoke.
            EventHandler<DataTypes.BiometricEventArgs> handler = this.onBiometricEvent;

            if (handler != null)
            {
                handler(this, e);
            }
        }

        private void EventFilter(Int32 eventType, IntPtr reader, IntPtr rawImage)
        {
            // With no subscribers the native structures are never read.
            if (onBiometricEvent != null)
            {
                var eventarg = new DataTypes.BiometricEventArgs();
                eventarg.eventType = (DataTypes.BiometricEventType)eventType;
                if (reader != IntPtr.Zero)
                {
                    BXFingerprintScanner bxreader = (BXFingerprintScanner)Marshal.PtrToStructure(reader, typeof(BXFingerprintScanner));

                    // A zero string pointer becomes an empty string, so the scanner's fields are
                    // never null when the reader record exists.
                    string readerID = bxreader.readerID != IntPtr.Zero ? Marshal.PtrToStringAnsi(bxreader.readerID) : "";
                    string manufacturer = bxreader.manufacturer != IntPtr.Zero ? Marshal.PtrToStringAnsi(bxreader.manufacturer) : "";
                    string serial = bxreader.serial != IntPtr.Zero ? Marshal.PtrToStringAnsi(bxreader.serial) : "";
                    var scanner = new Data_Types.FingerprintScanner(serial, manufacturer, readerID);
                    eventarg.reader = scanner;
                }
                else
                {
                    eventarg.reader = null;
                }

                // Only BX_IMAGE_CAPTURED carries an image; for every other event bioImage stays
                // null even if rawImage is non-zero.
                if (eventType == (Int32)DataTypes.BiometricEventType.BX_IMAGE_CAPTURED)
                {
                    if (rawImage != IntPtr.Zero)
                    {
                        BXImage bxrawImage = (BXImage)Marshal.PtrToStructure(rawImage, typeof(BXImage));
                        // The FingerprintImage constructor copies width*height bytes out of the
                        // native pixel buffer during the callback, so the event arguments do not
                        // depend on that buffer afterwards.
                        var img = new DataTypes.FingerprintImage(bxrawImage.rawImage, bxrawImage.width, bxrawImage.height, bxrawImage.resolution);
                        eventarg.bioImage = img;
                    }
                    else
                    {
                        eventarg.bioImage = null;
                    }
                }
                else
                {
                    eventarg.bioImage = null;
                }

                this.FireEvent(eventarg);
            }
        }
        #endregion

        /// <summary>
        /// Default Constructor
        /// </summary>
        /// <param name="manualLoad">Set true prevent automatic load of depent dll's before BXSDK.dll. </param>
        public BXBiometric(bool manualLoad = false)
        {
            HelperMethods.LoadBinaries(manualLoad);
        }

        /// <summary>
        /// License the SDK. This should be called one time to activate the SDK
        /// </summary>
        /// <param name="Key">the license key</param>
        /// <returns></returns>
        public void License(string Key)
        {
            DataTypes.BXException.CheckError(BXProxy.BX_License(Key));
        }

        /// <summary>
        /// Initialize the SDK to starts receiving events, detecting readers and capturing image. Must be called for all other methods to work properly.
        /// </summary>
        /// <returns></returns>
        public void InitSDK()
        {
            BXEventHandler eventDelegate = new BXEventHandler(EventFilter);
            DataTypes.BXException.CheckError(BXProxy.BX_Init(eventDelegate));
            // The handle is taken only after BX_Init succeeds, so a failed init leaves no handle
            // behind; without the handle the delegate could be collected while the SDK still holds
            // its pointer.
            _eventDelegateGCHandle = GCHandle.Alloc(eventDelegate, GCHandleType.Normal);
        }

        /// <summary>
        /// Release all resources. InitSDK must be called before using the SDK functionality again.
        /// </summary>
        /// <returns></returns>
        public void FinalizeSDK()
        {
            // Terminate runs before the handle is released, so the delegate stays alive for as
            // long as the SDK is active; a failing BX_Terminate throws before Free and leaves the
            // handle allocated.
            DataTypes.BXException.CheckError(BXProxy.BX_Terminate());
            _eventDelegateGCHandle.Free();
        }

        /// <summary>
        /// Start the reader
        /// </summary>
        /// <param name="readerID">Reader ID</param>
        /// <returns></returns>
        public void StartReader(string readerID)
        {
            DataTypes.BXException.CheckError(BXProxy.BX_InitReader(readerID));
        }

        /// <summary>
        /// Stop the reader.
        /// </summary>
        /// <param name="readerID">Reader ID</param>
        /// <returns></returns>
        public void StopReader(string readerID)
        {
            DataTypes.BXException.CheckError(BXProxy.BX_TerminateReader(readerID));
        }

        /// <summary>
        /// Synchronous acquisition of the biometric image
        /// </summary>
        /// <param name="readerID">Reader ID</param>
        /// <param name="timeout">Milliseconds</param>
        /// <returns></returns>
        public DataTypes.FingerprintImage SyncCapture(string readerID, int timeout)
        {
            var bXImage = new BXImage();
            // The descriptor is given a resolution of 500 before the SDK fills it, and the
            // returned image also gets 500 whatever resolution the SDK wrote back.
            bXImage.resolution = 500;

            IntPtr mem = Marshal.AllocHGlobal(Marshal.SizeOf(bXImage));
            try
            {
                Marshal.StructureToPtr(bXImage, mem, true);
                DataTypes.BXException.CheckError(BXProxy.BX_SyncCapture(readerID, timeout, mem));

                bXImage = (BXImage)Marshal.PtrToStructure(mem, typeof(BXImage));
                DataTypes.FingerprintImage bXFingerprintImage = new DataTypes.FingerprintImage(bXImage.rawImage, bXImage.width, bXImage.height, 500);

                GC.Collect();
                GC.WaitForPendingFinalizers();
                // The pixels are already in the managed image, so BX_FreeImage can release the
                // SDK's buffer; the descriptor block itself is freed in finally on both success
                // and failure.
                DataTypes.BXException.CheckError(BXProxy.BX_FreeImage(mem));
                return bXFingerprintImage;
            }
            catch (DataTypes.BXException exp)
            {
                throw exp;
            }
            finally
            { 
                Marshal.FreeHGlobal(mem);
                GC.Collect();
                GC.WaitForPendingFinalizers();
            }
        }
    }
}
