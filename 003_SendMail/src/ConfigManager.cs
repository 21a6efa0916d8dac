/*
 * Reads switch values from the "Options" section of an INI file passed in at construction, turns
 * each into a bool or a small int code, and traces both the result and the raw text. Each reader
 * trims the value and upper-cases it before comparing, so " true " counts as TRUE. A null INI file
 * or an empty value falls through to the default.
 */
using System;

namespace SendMail
{
    class ConfigManager
    {

        /// <summary>
        /// Set once by the constructor; when null, every reader skips the lookup and returns its
        /// default.
        /// </summary>
        private CommonTools40.CTIniFile m_IniFile = null; 

        public ConfigManager(CommonTools40.CTIniFile iniFile)
        {
            m_IniFile = iniFile;
        }

        /// <summary>
        /// Returns true only for the word TRUE, in any case and with any surrounding spaces; any
        /// other text, such as YES or 1, gives false.
        /// </summary>
        public bool EnableSSL()
        {
            bool returnValue = false;

            String iniValue = String.Empty;
            if (m_IniFile != null)
            {
                iniValue = m_IniFile.IniReadValue("Options", "EnableSSL", "");
                if (!String.IsNullOrEmpty(iniValue))
                {
                    iniValue = iniValue.Trim();
                    if (String.Compare(iniValue.ToUpper(), "TRUE") == 0)
                    {
                        returnValue = true;
                    }
                }
            }

            CommonTools40.CTTrace.WriteLine(CommonTools40.CTTraceLevel.Info, 1,
                String.Format("Config.Manager.EnableSSL()={0}, value:{1}", returnValue.ToString(), iniValue.ToString()));

            return returnValue;
        }


        /// <summary>
        /// Parsed the same way as EnableSSL, but from the ConvertASCIIToUTF8 key.
        /// </summary>
        public bool ConvertASCIIToUTF8()
        {
            bool returnValue = false;

            String iniValue = String.Empty;
            if (m_IniFile != null)
            {
                iniValue = m_IniFile.IniReadValue("Options", "ConvertASCIIToUTF8", "");
                if (!String.IsNullOrEmpty(iniValue))
                {
                    iniValue = iniValue.Trim();
                    if (String.Compare(iniValue.ToUpper(), "TRUE") == 0)
                    {
                        returnValue = true;
                    }
                }
            }

            CommonTools40.CTTrace.WriteLine(CommonTools40.CTTraceLevel.Info, 1,
                String.Format("Config.Manager.ConvertASCIIToUTF8()={0}, value:{1}", returnValue.ToString(), iniValue.ToString()));

            return returnValue;
        }

        /// <summary>
        /// Returns one of three codes: 1 for TRUE, 0 for FALSE, and -1 when the file is null, the
        /// key is empty, or it holds any other text. This lets a caller tell a missing setting from
        /// an explicit false.
        /// </summary>
        public int UseDefaultCredentials()
        {
            int returnValue = -1;

            String iniValue = String.Empty;
            if (m_IniFile != null)
            {
                iniValue = m_IniFile.IniReadValue("Options", "UseDefaultCredentials", "");
                if (!String.IsNullOrEmpty(iniValue))
                {
                    iniValue = iniValue.Trim();
                    // The two checks are independent, and a value cannot match both words, so at
                    // most one assignment runs.
                    if (String.Compare(iniValue.ToUpper(), "FALSE") == 0)
                    {
                        returnValue = 0;
                    }
                    if (String.Compare(iniValue.ToUpper(), "TRUE") == 0)
                    {
                        returnValue = 1;
                    }
                }
            }

            CommonTools40.CTTrace.WriteLine(CommonTools40.CTTraceLevel.Info, 1,
                String.Format("Config.Manager.UseDefaultCredentials()={0}, value:{1}", returnValue.ToString(), iniValue.ToString()));

            return returnValue;
        }

        /// <summary>
        /// Has only two results: 0 for DEFAULT in any case, and -1 for everything else. No value
        /// maps to 1.
        /// </summary>
        public int SetNetworkCredentials()
        {
            int returnValue = -1;

            String iniValue = String.Empty;
            if (m_IniFile != null)
            {
                iniValue = m_IniFile.IniReadValue("Options", "SetNetworkCredentials", "");
                if (!String.IsNullOrEmpty(iniValue))
                {
                    iniValue = iniValue.Trim();
                    if (String.Compare(iniValue.ToUpper(), "DEFAULT") == 0)
                    {
                        returnValue = 0;
                    }
                }
            }

            CommonTools40.CTTrace.WriteLine(CommonTools40.CTTraceLevel.Info, 1,
                String.Format("Config.Manager.SetNetworkCredentials()={0}, value:{1}", returnValue.ToString(), iniValue.ToString()));

            return returnValue;
        }
    }
}
