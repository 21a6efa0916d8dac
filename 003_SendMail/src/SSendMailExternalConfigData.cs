/*
 * Mirrors the native configuration record byte for byte. Pack = 1 removes padding, and each string
 * is an inline UTF-16 buffer of fixed length, so the struct spans 2+2+62+62+92 = 220 bytes.
 */
using System;
using System.Runtime.InteropServices;
using System.Security;

namespace SendMail
{
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode, Pack = 1)]
    public struct SSendMailExternalConfigData
    {
        [MarshalAs(UnmanagedType.U2)]
        public UInt16 wSize;
        [MarshalAs(UnmanagedType.U2)]
        public UInt16 wVersion;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 31)]
        public String wzSmtpUserName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 31)]
        public String wzSmtpPassword;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 46)]
        public String wzReplyToAddress;
    }
}
