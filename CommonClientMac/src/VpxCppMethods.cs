/*
 * Binds a native library that encodes frames, decodes frames and writes encoded frames into a WebM
 * file. Each Create call returns an opaque handle, which must be passed to the calls on that
 * object. The handle must be released once with the matching Destroy call.
 */
using System;
using System.Runtime.InteropServices;

namespace Common.Client.Mac
{
    public static class VpxCppMethods
    {
        /// <summary>
        /// The native side calls this with a buffer whose size is given by length. The managed
        /// delegate must stay referenced for as long as the encoder can call it, or the garbage
        /// collector may free it.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void OnEncodeCallback(
            [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 1)] byte[] data,
            Int32 length,
            bool isKeyFrame,
            Int64 timestamp);

        [DllImport("libvpxcpp.dylib")]
        internal static extern IntPtr DecoderCreate();

        [DllImport("libvpxcpp.dylib")]
        internal static extern bool DecoderDecode(IntPtr decoder, byte[] frame, int length);

        [DllImport("libvpxcpp.dylib")]
        internal static extern IntPtr DecoderDecodeNext(IntPtr decoder, out int width, out int height);

        [DllImport("libvpxcpp.dylib")]
        internal static extern void DecoderDestroy(IntPtr decoder);

        [DllImport("libvpxcpp.dylib", CallingConvention = CallingConvention.Cdecl)]
        internal static extern IntPtr EncoderCreate(Int32 width, Int32 height, Int32 bps, Int32 fps, OnEncodeCallback onEncode);

        [DllImport("libvpxcpp.dylib", CallingConvention = CallingConvention.Cdecl)]
        internal static extern Int32 EncoderEncode(IntPtr encoder, byte[] screenshot, Int32 width, Int32 height, Int64 timestamp, bool forceNextKeyFrame);

        [DllImport("libvpxcpp.dylib")]
        internal static extern void EncoderDestroy(IntPtr encoder);

		/// <summary>
		/// The path is marshaled as an 8-bit ANSI string.
		/// </summary>
		[DllImport ("libvpxcpp.dylib", CharSet = CharSet.Ansi)]
		public static extern IntPtr WebMWriterCreate(string filePath, int width, int height, int bps, int fps);

		[DllImport ("libvpxcpp.dylib")]
		public static extern void WebMWriterDestroy (IntPtr webmwriter);
       
		[DllImport ("libvpxcpp.dylib")]
		public static extern void WebMWriterAddFrame (IntPtr webmwriter, byte[] data, int length, bool isKeyFrame, long timestamp);
    }
}
