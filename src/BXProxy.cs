/*
 * Declares the managed entry points into the native BXSDK.dll library, plus a struct for the
 * reader properties it returns. Every import returns an int status and uses default marshaling, so
 * string arguments cross as ANSI text and enum arguments as their integer values. Context handles
 * are passed by ref so the native side can write them back, and each has a matching free or
 * terminate import that takes the same ref.
 */
using System;
using System.Runtime.InteropServices;
using RenneMex.DataTypes;

namespace RenneMex
{
	#region BXProxy

	/// <summary>
	/// Laid out sequentially by default, so the order and count of these three pointer-sized fields
	/// must match what the native side writes through BX_GetReaderProperties.
	/// </summary>
	internal struct BXReaderPropertiesInternal
	{
		public IntPtr serial;
		public IntPtr reserved_1;
		public IntPtr reserved_2;
	}

	internal static class BXProxy
	{
		#region Core

		[DllImport("BXSDK.dll")]
		public static extern int BX_License(string key);
		/// <summary>
		/// The delegate is marshaled to a native function pointer, so the managed delegate object
		/// must stay referenced while native code may still call it, or the garbage collector can
		/// reclaim it.
		/// </summary>
		[DllImport("BXSDK.dll")]
		public static extern int BX_Init(BXEventHandler eventsHandler);
		[DllImport("BXSDK.dll")]
		public static extern int BX_Terminate();

		#endregion

		#region Sync capture

		[DllImport("BXSDK.dll")]
		public static extern int BX_InitReader(string readerID);
		[DllImport("BXSDK.dll")]
		public static extern int BX_TerminateReader(string readerID);
		[DllImport("BXSDK.dll")]
		public static extern int BX_SyncCapture(string readerID, int timeout, IntPtr outImage);
		[DllImport("BXSDK.dll")]
		public static extern int BX_GetReaderProperties(string readerID, IntPtr readerPropertiesInt);

		#endregion

		#region Utils

		[DllImport("BXSDK.dll")]
		public static extern int BX_LoadImageFromFile(string fileName, IntPtr outImage);
		[DllImport("BXSDK.dll")]
		public static extern int BX_ConvertImage(IntPtr inImage, IntPtr outImage);

		#endregion

		#region Template processing

		/// <summary>
		/// tptSize is passed by ref so the native call can report the template's byte count back to
		/// the caller.
		/// </summary>
		[DllImport("BXSDK.dll")]
		public static extern int BX_ExtractFeatures(IntPtr rawImage, IntPtr tpt, ref int tptSize, FingerprintTemplateFormat templateFormat);
		[DllImport("BXSDK.dll")]
		public static extern int BX_Verify(IntPtr rTpt, int rTptSize, IntPtr qTpt, int qTptSize);
		[DllImport("BXSDK.dll")]
		public static extern int BX_SetIdentificationTemplate(ref IntPtr context, IntPtr tpt, int tptSize);
		[DllImport("BXSDK.dll")]
		public static extern int BX_Identify(IntPtr context, IntPtr tpt, int tptSize);
		[DllImport("BXSDK.dll")]
		public static extern int BX_FreeIdentificationContext(ref IntPtr context);

		[DllImport("BXSDK.dll")]
		public static extern int BX_InitMergeProcess(ref IntPtr mergeContext);
		[DllImport("BXSDK.dll")]
		public static extern int BX_MergeImage(IntPtr mergeContext, IntPtr rawImage);
		[DllImport("BXSDK.dll")]
		public static extern int BX_GetMergedTemplate(IntPtr mergeContext, IntPtr tpt, ref int tptSize, FingerprintTemplateFormat templateFormat);
		[DllImport("BXSDK.dll")]
		public static extern int BX_TerminateMergeProcess(ref IntPtr mergeContext);

		#endregion

		#region Image and reader properties

		[DllImport("BXSDK.dll")]
		public static extern int BX_FreeImage(IntPtr image);
		[DllImport("BXSDK.dll")]
		public static extern int BX_FreeReaderProperties(IntPtr readerProperties);

		#endregion
	}

	#endregion
}
