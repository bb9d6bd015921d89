/*
 * Wraps two stdcall exports of a native library that read and write a one-byte radio power status,
 * and offers them as three boolean helpers. Every helper catches any exception, such as a missing
 * library or entry point, and returns false, so callers can probe for the platform without their
 * own guards.
 */
using System;
using System.Runtime.InteropServices;

namespace Brimeto.Zenlelix.IO.Internal
{
    internal static class BrimetoRt71GApi
    {
        internal enum BRIMETO_ERROR_CODE
        {
            BRIMETO_ERROR_SUCCESS=0,
            BRIMETO_ERROR_SERVICE_NOT_READY,
            BRIMETO_ERROR_BIOS_NOT_SUPPORTED,
            BRIMETO_ERROR_INVALID_PARAMETER,
            BRIMETO_ERROR_UNEXPECTED,
            BRIMETO_ERROR_DEVICE_FAILED
        }

        [DllImport("Yuma2Api.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern BRIMETO_ERROR_CODE QueryXBayStatus(out byte byteStatus);

        [DllImport("Yuma2Api.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern BRIMETO_ERROR_CODE SetXBayStatus(byte byteStatus);

        internal static bool IsRunningOnYuma2()
        {
            try
            {
                byte dummy;
                // Only the return code matters here; a successful read is taken to mean the
                // platform's native interface is present.
                var errorCode = QueryXBayStatus(out dummy);
                return errorCode == BRIMETO_ERROR_CODE.BRIMETO_ERROR_SUCCESS;
            }
            catch (Exception)
            {
                return false;
            }
        }

        internal static bool IsRadioOn()
        {
            try
            {
                byte value;
                var errorCode = QueryXBayStatus(out value);
                // Status byte 1 means on; any other byte, or any non-success code, gives false.
                return errorCode == BRIMETO_ERROR_CODE.BRIMETO_ERROR_SUCCESS && value == 1;
            }
            catch (Exception)
            {
                return false;
            }
        }

        internal static bool ActivateRadio(bool active)
        {
            try
            {
                // true is written as 1 and false as 0, the same value IsRadioOn reads back as on.
                var errorCode = SetXBayStatus((byte)(active?1:0));
                return errorCode == BRIMETO_ERROR_CODE.BRIMETO_ERROR_SUCCESS;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
