/*
 * Runs one verification on a live reader. The event handler records the plugged reader's id,
 * InitSDK raises that plug event, and the id is then used to start the reader, capture
 * synchronously and stop it. Both images become ISO templates so the enrolled one can score the
 * capture.
 */
using System;
using RenneMex.DataTypes;

namespace RenneMex.Example
{
    /// <summary>
    /// Drives the library on a reader: prints its events, captures one image from the reader that was plugged
    /// and verifies it against the enrolled image named on the command line.
    /// </summary>
    internal static class Program
    {
        private static void Main(string[] args)
        {
            var biometric = new BXBiometric();
            string readerId = null;
            biometric.onBiometricEvent += (sender, e) =>
            {
                if (e.eventType == BiometricEventType.BX_READER_PLUG)
                {
                    // readerId stays null unless a plug event arrives, so the reader calls below
                    // depend on InitSDK having raised it.
                    readerId = e.reader.ReaderId;
                }
                Console.WriteLine("Event " + e.eventType + ", reader " + (e.reader != null ? e.reader.ReaderId : "none")
                    + (e.bioImage != null ? ", image " + e.bioImage.Width + "x" + e.bioImage.Height : ""));
            };

            // A licensed application calls biometric.License(key) first.
            biometric.InitSDK();
            biometric.StartReader(readerId);
            // Waits up to 5000 ms for a finger; with none placed, the reader tests show this
            // throwing a BXException with cause TIMEOUT.
            FingerprintImage capture = biometric.SyncCapture(readerId, 5000);
            // args[0] must name an enrolled image file; run without an argument, this line throws.
            FingerprintImage enrolled = FingerprintImage.LoadFromFile(args[0]);

            FingerprintTemplate enrolledTemplate = enrolled.ExtractTemplate(FingerprintTemplateFormat.BX_TEMPLATEFORMAT_ISO);
            bool verified = enrolledTemplate.Verify(capture.ExtractTemplate(FingerprintTemplateFormat.BX_TEMPLATEFORMAT_ISO));
            Console.WriteLine("Verify: " + (verified ? "match" : "no match"));
            Console.WriteLine("WSQ buffer: " + capture.WSQBuffer.Length + " bytes");

            biometric.StopReader(readerId);
            biometric.FinalizeSDK();
        }
    }
}
