/*
 * Wraps the native configuration library behind Init, Done and GetConfigData. Each of these calls
 * one native function, stores its status as the last error code and traces it. An exception from
 * the call, such as a missing DLL, becomes RC_EXCEPTION, and the exception text is kept as the
 * last error text. All fields are static, so every instance shares the same credentials and error
 * state, and the latest call on any instance overwrites them.
 */
using System;
using System.Security;

namespace SendMail
{
    /// <summary>
    /// LastErrorCode holds the native return value unchanged as an int, so its value is not limited
    /// to these names.
    /// </summary>
    public enum ESendMailReturnCode
    {
        RC_OK = 0,
        RC_INVALID_ARGUMENT = 1,
        RC_EXCEPTION = 2
    }

    public class CSendMailExternalConfigData
    {
        private static String m_SmtpUsername = String.Empty;
        private static String m_SmtpPassword = String.Empty;
        private static String m_ReplyToAddress = String.Empty;
        private static String m_LastErrorText = String.Empty;
        private static int m_LastErrorCode = (int)ESendMailReturnCode.RC_OK;
    
        public String SmtpUserName
        {
            get { return m_SmtpUsername; }
        }

        public String SmtpPassword
        {
            get { return m_SmtpPassword; }
        }

        public String ReplyToAddress
        {
            get { return m_ReplyToAddress; }
        }

        

        public String LastErrorText
        {
            get { return m_LastErrorText; }
        }

        public int LastErrorCode
        {
            get { return m_LastErrorCode; }
        }

        public int Init()
        {
            try
            {
                // Cleared before each call, so the text only describes an exception raised by this
                // call.
                m_LastErrorText = String.Empty;
                m_LastErrorCode = NativeMethods.OebSendMailInit();
            }
            catch (Exception e)
            {
                m_LastErrorCode = (int)ESendMailReturnCode.RC_EXCEPTION;
                m_LastErrorText = e.ToString();
            }

            CommonTools40.CTTrace.WriteLine(CommonTools40.CTTraceLevel.Info, 1,
                    String.Format("CSendMailExternalConfigData.Init()={0} (Exception:{1})", m_LastErrorCode, m_LastErrorText));
            return m_LastErrorCode;
        }

        public int Done()
        {
            try
            {
                m_LastErrorText = String.Empty;
                m_LastErrorCode = NativeMethods.OebSendMailDone();
            }
            catch (Exception e)
            {
                m_LastErrorCode = (int)ESendMailReturnCode.RC_EXCEPTION;
                m_LastErrorText = e.ToString();
            }
            CommonTools40.CTTrace.WriteLine(CommonTools40.CTTraceLevel.Info, 1,
                    String.Format("CSendMailExternalConfigData.Done()={0} (Exception:{1})", m_LastErrorCode, m_LastErrorText));
            return m_LastErrorCode;
        }

        public int GetConfigData()
        {
            try
            {
                // A new struct starts with wSize and wVersion at zero and null strings. It is
                // passed by reference, and its contents are copied back after the native call.
                SSendMailExternalConfigData extData;
                extData = new SSendMailExternalConfigData();

                m_LastErrorText = String.Empty;
                m_LastErrorCode = NativeMethods.OebSendMailGetConfigData(ref extData);
                // On any non-zero status the earlier credential values stay in place; before the
                // first successful call these are empty strings.
                if (m_LastErrorCode == (int)ESendMailReturnCode.RC_OK)
                {
                    m_SmtpUsername = extData.wzSmtpUserName;
                    m_SmtpPassword = extData.wzSmtpPassword;
                    m_ReplyToAddress = extData.wzReplyToAddress;
                }
            }
            catch (Exception e)
            {
                m_LastErrorCode = (int)ESendMailReturnCode.RC_EXCEPTION;
                m_LastErrorText = e.ToString();
            }
            CommonTools40.CTTrace.WriteLine(CommonTools40.CTTraceLevel.Info, 1,
                String.Format("CSendMailExternalConfigData.GetConfigData()={0} (Exception:{1})", m_LastErrorCode, m_LastErrorText));
            return m_LastErrorCode;
        }

    }
}
