namespace CommonTools40
{
    using System;
    using System.Text;

    //-----------------------------------------------------------------------
    /// <summary>
    ///     <para>Ini file, read through the profile API of KERNEL32.DLL</para>
    ///     <para>Usage:</para>
    ///     <para>  - Define the ini file --> new CTIniFile(path)</para>
    ///     <para>  - Read values --> IniReadValue(section, key, default)</para>
    /// </summary>
    //-----------------------------------------------------------------------
    public class CTIniFile
    {
        private const int MaxValueLength = 1024;
        private string m_IniFileName;

        public CTIniFile(string iniFileName)
        {
            m_IniFileName = iniFileName;
        }

        //---------------------------------------------------------
        /// <summary>Returns the value of the key in the section, or the default
        ///     when the file, the section or the key is missing</summary>
        //---------------------------------------------------------
        public string IniReadValue(string section, string key, string defaultValue)
        {
            // The buffer counts the terminating null, so longer values are cut to MaxValueLength -
            // 1 characters.
            StringBuilder value = new StringBuilder(MaxValueLength);
            // The return value is not checked. A missing file, section or key leaves the default
            // in the buffer, as the profile API does.
            NativeMethods.GetPrivateProfileString(section, key, defaultValue, value, value.Capacity, m_IniFileName);
            return value.ToString();
        }
    }
}
