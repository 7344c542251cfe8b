/*
 * Produces a smaller copy of a frame container by passing its image bytes through a native
 * minifier library. The two classes are identical except that one binds the x86 build of the
 * library and the other the x64 build; a process can load only the build that matches its own
 * bitness. ExtractMinifiedContainer first asks the library for the output size, then allocates a
 * buffer of that size and has the library fill it.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using Jalterex.Firmware.Core;

namespace Jalterex.Firmware
{
    public class XimMinificator32
    {
        [DllImport("xim-minifier-x86",
          CharSet = CharSet.Auto,
          CallingConvention = CallingConvention.Cdecl)]
        private static extern uint M2M_XIM_MinificatorVer();

        [DllImport("xim-minifier-x86",
            CharSet = CharSet.Auto,
            CallingConvention = CallingConvention.Cdecl)]
        private static extern int M2M_XIM_GetMinifiedSize(byte[] originalXimBuffer, int originalXimBufferSize);

        [DllImport("xim-minifier-x86",
            CharSet = CharSet.Auto,
            CallingConvention = CallingConvention.Cdecl)]
        private static extern int M2M_XIM_Minificator(byte[] originalXimBuffer, int originalXimBufferSize, [Out]byte[] minifiedXimBuffer, int minifiedXimBufferSize);

        public static FrameContainer ExtractMinifiedContainer(FrameContainer fullContainer)
        {
            var arr = fullContainer.Image.Array;
            var offset = fullContainer.Image.Offset;
            // Copies just the image's slice into a standalone array, because the native call takes
            // a plain array starting at index 0; for example, Offset 16 and Count 1000 give a
            // 1000-byte array holding source bytes 16 to 1015.
            var xim = arr.Skip(offset).Take(fullContainer.Image.Count).ToArray();

            // A negative size here makes the array allocation below throw.
            var size = M2M_XIM_GetMinifiedSize(xim, xim.Length);

            var mxim = new byte[size];
            // [Out] on the destination parameter makes the marshaller copy the filled native
            // buffer back into mxim.
            M2M_XIM_Minificator(xim, xim.Length, mxim, mxim.Length);
            var result = new ArraySegment<byte>(mxim, 0, size);

            // All other container parts pass through unchanged; only the image is replaced by the
            // minified bytes.
            return new FrameContainer(
                fullContainer.Version, fullContainer.DeviceId, fullContainer.SpecId, 
                result, fullContainer.Devices, fullContainer.Firmwares, fullContainer.Properties, fullContainer.Frames);
        }
    }

    public class XimMinificator64
    {
        [DllImport("xim-minifier-x64",
          CharSet = CharSet.Auto,
          CallingConvention = CallingConvention.Cdecl)]
        private static extern uint M2M_XIM_MinificatorVer();

        [DllImport("xim-minifier-x64",
            CharSet = CharSet.Auto,
            CallingConvention = CallingConvention.Cdecl)]
        private static extern int M2M_XIM_GetMinifiedSize(byte[] originalXimBuffer, int originalXimBufferSize);

        [DllImport("xim-minifier-x64",
            CharSet = CharSet.Auto,
            CallingConvention = CallingConvention.Cdecl)]
        private static extern int M2M_XIM_Minificator(byte[] originalXimBuffer, int originalXimBufferSize, [Out]byte[] minifiedXimBuffer, int minifiedXimBufferSize);

        public static FrameContainer ExtractMinifiedContainer(FrameContainer fullContainer)
        {
            var arr = fullContainer.Image.Array;
            var offset = fullContainer.Image.Offset;
            var xim = arr.Skip(offset).Take(fullContainer.Image.Count).ToArray();

            var size = M2M_XIM_GetMinifiedSize(xim, xim.Length);

            var mxim = new byte[size];
            M2M_XIM_Minificator(xim, xim.Length, mxim, mxim.Length);
            var result = new ArraySegment<byte>(mxim, 0, size);

            return new FrameContainer(
                fullContainer.Version, fullContainer.DeviceId, fullContainer.SpecId,
                result, fullContainer.Devices, fullContainer.Firmwares, fullContainer.Properties, fullContainer.Frames);
        }
    }
}
