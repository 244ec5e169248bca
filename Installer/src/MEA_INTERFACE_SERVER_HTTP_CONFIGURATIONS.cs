/*
 * Defines the managed layout of a native HTTP configuration record so it can be passed to
 * unmanaged code, with each string marshaled at the width the native side expects.
 */
using System.Runtime.InteropServices;

namespace Installer
{
    /// <summary>
    /// Fields stay in declared order; by default the bool is marshaled as a 4-byte Win32 BOOL.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    public struct MEA_INTERFACE_SERVER_HTTP_CONFIGURATIONS
    {
        // narrow const char*
        [MarshalAs(UnmanagedType.LPStr)]
        public string shc_configID;

        // wide const wchar_t*
        [MarshalAs(UnmanagedType.LPWStr)]
        public string shc_headerParamJson;

        // wide const wchar_t*
        [MarshalAs(UnmanagedType.LPWStr)]
        public string shc_queryParamJson;

        // bool
        public bool shc_override_server_certificate_validation;
    }
}
