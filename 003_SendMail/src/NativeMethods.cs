/*
 * Declares the three entry points of the native SendMailExtConfig library that
 * CSendMailExternalConfigData calls: an init call, a done call, and a call that fills a
 * caller-supplied configuration struct. All three use the cdecl convention and Unicode strings,
 * and each returns a 32-bit status code.
 */
using System;
using System.Runtime.InteropServices;
using System.Security;

namespace SendMail
{
    internal static class NativeMethods
    {
        /// <summary>
        /// The runtime loads this library when one of the methods is first called. If the DLL or
        /// the export is not found, it throws DllNotFoundException or EntryPointNotFoundException,
        /// and the wrapper's catch blocks turn these into RC_EXCEPTION.
        /// </summary>
        private const String OEBSENDMAIL_DLL = "SendMailExtConfig.DLL";

        [DllImport(OEBSENDMAIL_DLL, ExactSpelling = false,
                                  CallingConvention = CallingConvention.Cdecl,
                                  SetLastError = true,
                                  CharSet = CharSet.Unicode,
                                  EntryPoint = "SendMailExtConfigInit")]
        [return: MarshalAsAttribute(UnmanagedType.I4)]
        internal static extern int OebSendMailInit();

        [DllImport(OEBSENDMAIL_DLL, ExactSpelling = false,
                                  CallingConvention = CallingConvention.Cdecl,
                                  SetLastError = true,
                                  CharSet = CharSet.Unicode,
                                  EntryPoint = "SendMailExtConfigDone")]
        [return: MarshalAsAttribute(UnmanagedType.I4)]
        internal static extern int OebSendMailDone();

        [DllImport(OEBSENDMAIL_DLL, ExactSpelling = false,
                                  CallingConvention = CallingConvention.Cdecl,
                                  SetLastError = true,
                                  CharSet = CharSet.Unicode,
                                  EntryPoint = "SendMailExtConfigGetConfigData")]
        [return: MarshalAsAttribute(UnmanagedType.I4)]
        internal static extern int OebSendMailGetConfigData(
            [In, Out]ref SSendMailExternalConfigData precConfigData);
    }
}
