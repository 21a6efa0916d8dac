/*
 * Declares the trace levels passed to CTTrace and the Unicode KERNEL32 imports for writing and
 * reading private profile (INI-style) strings. Each import sets SetLastError, so after a failing
 * call Marshal.GetLastWin32Error returns that call's error code.
 */
namespace CommonTools40
{
    using System.Runtime.InteropServices;
    using System.Text;

    /// <summary>
    /// The trace levels.
    /// </summary>
    public enum CTTraceLevel
    {
        /// <summary>
        /// Each level has its own bit, so the values can be OR-ed into a mask without overlapping.
        /// </summary>
        Error = 0x01,
        Warn = 0x02,
        Event = 0x04,
        Info = 0x08,
        Data = 0x10
    }

    /// <summary>
    /// The native structures, constants and functions
    /// </summary>
    internal static class NativeMethods
    {
        [DllImport(@"KERNEL32.DLL", CallingConvention = CallingConvention.StdCall, ExactSpelling = true, SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "WritePrivateProfileStringW")]
        internal static extern int WritePrivateProfileString(string lpSection, string lpKeyName, string lpString, string lpFileName);

        [DllImport(@"KERNEL32.DLL", CallingConvention = CallingConvention.StdCall, ExactSpelling = true, SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "GetPrivateProfileStringW")]
        internal static extern int GetPrivateProfileString(string lpSection, string lpKeyName, string lpDefault, StringBuilder lpReturnString, int nSize, string lpFileName);

        /// <summary>
        /// This overload takes a plain char buffer because the API can return several
        /// null-separated names in one call, and a StringBuilder would cut that text at the first
        /// null.
        /// </summary>
        [DllImport(@"KERNEL32.DLL", CallingConvention = CallingConvention.StdCall, ExactSpelling = true, SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "GetPrivateProfileStringW")]
        internal static extern int GetPrivateProfileString(string lpSection, string lpKeyName, string lpDefault, [Out] char[] lpReturnString, int nSize, string lpFileName);
    }
}
