/*
 * Defines the enums shared between the managed wrapper and the native calls: image and template
 * formats, internal score thresholds, and the kinds of reader events. None of the public enums set
 * explicit values, so each member's number is its position counted from zero.
 * FingerprintTemplateFormat is passed by value to the extraction and merge imports, so inserting
 * or reordering its members changes the integer the native library receives; for example, ANSI is
 * currently 2 and FAST is 3.
 */
#region Using directives


#endregion

namespace RenneMex.DataTypes
{
	#region Fingerprint Formats

	/// <summary>
	/// Fingerprint image format.
	/// </summary>
	public enum FingerprintImageFormat
	{
		/// <summary>
		/// Unknown format.
		/// </summary>
		BX_IMAGEFORMAT_UNKNOWN,
		/// <summary>
		/// RAW format. The image has no header and only fingerprint image pixel information.
		/// </summary>
		BX_IMAGEFORMAT_RAW,
		/// <summary>
		/// BMP format. The image is a Windows device-independent bitmap.
		/// </summary>
		BX_IMAGEFORMAT_BMP,
		/// <summary>
		/// WSQ format. 
		/// </summary>
		BX_IMAGEFORMAT_WSQ
	}

	/// <summary>
	/// Fingerprint template types.
	/// </summary>
	public enum FingerprintTemplateFormat
	{
		/// <summary>
		/// Unknown format.
		/// </summary>
		BX_TEMPLATEFORMAT_UNKNOWN,
		/// <summary>
		/// ISO/IEC 19794-2:2005 Biometric data interchange formats -- Finger minutiae data.
		/// </summary>
		BX_TEMPLATEFORMAT_ISO,
		/// <summary>
		/// ANSI 378 2004 Fingerprint Template
		/// </summary>
		BX_TEMPLATEFORMAT_ANSI,
		/// <summary>
		/// Proprietary template format.
		/// </summary>
		BX_TEMPLATEFORMAT_FAST
	}

	#endregion

	#region Identification

	/// <summary>
	/// Unlike the other enums, this one gives explicit values, so its members are fixed numbers
	/// rather than positions, and being internal it is not visible outside the assembly.
	/// </summary>
	internal enum CompareThreshold
	{
		IDENTIFY_SCORE = 20,
		VERIFY_SCORE = 140,
	}

	#endregion

	#region Biometric Events

	/// <summary>
	/// Types of biometric events.
	/// </summary>
	public enum BiometricEventType
	{
		/// <summary>
		/// A fingerprint reader was plugged in. If other acquisition threads were using synchronous acquisition 
		/// functions for this reader while it was disconnected, they will work when the reader is reconnected. 
		/// You must call BX_InitReader for this reader to start receiving asynchronous acquisition events.
		/// </summary>
		BX_READER_PLUG,
		/// <summary>
		/// A fingerprint reader has been unplugged. All acquisition threads, synchronous and asynchronous, will stop working until the 
		///  reader is reconnected. Subsequent SyncCapture calls will return immediately with a TIMEOUT error.
		/// </summary>
		BX_READER_UNPLUG,
		/// <summary>
		/// A finger has been placed on the reader capture area. Only for readers that generate this event.
		/// </summary>
		BX_FINGER_PLACED,
		/// <summary>
		/// A finger has been removed from the scanner area. Only for readers that generate this event.
		/// </summary>
		BX_FINGER_REMOVED,
		/// <summary>
		/// A fingerprint image has been captured. 
		/// </summary>
		BX_IMAGE_CAPTURED
	}

	#endregion

}
