/*
 * Collects the mail settings for one run from parsed command-line arguments, and replaces each
 * missing or empty string option with an empty string so later code never sees null. The port
 * defaults to 25, and any non-empty bodyishtml value turns on the HTML flag. The encoding and
 * file-name fields get fixed values rather than command-line ones.
 */
using System;
using System.Linq;

namespace SendMail
{
    struct ProgramParameter
    {
        public String smtpServer;
        public int smtpPort;
        public String from;
        public String to;
        public String subject;
        public String body;
        public String cc;
        public String bcc;
        public String attachment;
        public String listOfRecipients;
        public String listOfAttachments;
        //recognize utf8 or ascii mail body
        public int bodyEncodingType;
        /// <summary>
        /// The constructor always sets this to 1.
        /// </summary>
        public int useOriginalFileName;
        public bool bodyIsHTML;


        public ProgramParameter(CommonTools40.CTArguments cmdLine)
        {
            String value = cmdLine["smtp"];
            smtpServer = String.IsNullOrEmpty(value) ? String.Empty : value;

            value = cmdLine["port"];
            // A non-numeric port makes Convert.ToInt32 throw FormatException, and a number outside
            // the int range throws OverflowException. In both cases construction fails instead of
            // falling back to 25.
            smtpPort = String.IsNullOrEmpty(value) ? 25 : Convert.ToInt32(value);

            value = cmdLine["from"];
            from = String.IsNullOrEmpty(value) ? String.Empty : value;

            value = cmdLine["to"];
            to = String.IsNullOrEmpty(value) ? String.Empty : value;

            value = cmdLine["subject"];
            subject = String.IsNullOrEmpty(value) ? String.Empty : value;

            value = cmdLine["body"];
            body = String.IsNullOrEmpty(value) ? String.Empty : value;

            value = cmdLine["cc"];
            cc = String.IsNullOrEmpty(value) ? String.Empty : value;

            value = cmdLine["bcc"];
            bcc = String.IsNullOrEmpty(value) ? String.Empty : value;

            value = cmdLine["attachment"];
            attachment = String.IsNullOrEmpty(value) ? String.Empty : value;

            value = cmdLine["listOfRecipients"];
            listOfRecipients = String.IsNullOrEmpty(value) ? String.Empty : value;

            value = cmdLine["listofattachments"];
            listOfAttachments = String.IsNullOrEmpty(value) ? String.Empty : value;

            value = cmdLine["bodyishtml"];
            // Any non-empty text, even "false", turns HTML on.
            if (!String.IsNullOrEmpty(value))
                bodyIsHTML = true;
            else
                bodyIsHTML = false;
 
            
            bodyEncodingType = 0;// UTF8
            useOriginalFileName =1;

        }

        public override string ToString()
        {
            return String.Format("(From:{0},To:{1},Subject:{2}", from, to, subject);
        }
    }
}
