using System;

namespace RenneMex.DataTypes
{
    #region public class BiometricEventArgs
    /// <summary>
    /// Provides data for biometric events
    /// </summary>
    public class BiometricEventArgs : EventArgs
    {

        /// <summary>
        /// Represents a Fingerprint Reader.
        /// </summary>
        public Data_Types.FingerprintScanner reader { get; set; }

        /// <summary>
        /// Represents the biometric event triggered by the SDK.
        /// </summary>
        public BiometricEventType eventType { get; set; }

        /// <summary>
        /// Represents the captured biometric image. Only available with BX_IMAGE_CAPTURED.
        /// </summary>
        public FingerprintImage bioImage { get; set; }
    }
    #endregion
}
