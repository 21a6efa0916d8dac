/*
 * A command-line mail sender that reads its settings from SendMail.ini in the working directory
 * and its options from the arguments, builds one MailMessage, and sends it over SMTP. Main opens
 * the trace, checks that a sender, an SMTP server and at least one recipient source are present,
 * loads extra settings (login, password, reply-to) from CSendMailExternalConfigData, and hands
 * everything to SendMail. SendMail fills the message from the arguments, a body that may be text
 * or a file, optional recipient and attachment list files, and then applies credential and SSL
 * settings before sending. The helper methods pick the body encoding and rebuild attachment
 * display names, and all steps write to the shared CTTrace log, which Main opens first and closes
 * last. The process exit code tells the outcome: 0 sent, -2 failure during sending or an exception
 * in Main, -3 bad arguments, -6 a failure while the message was being built.
 */
using System;
using System.IO;
using System.Text;
using System.Net;
using System.Net.Mail;
using System.Security.Cryptography.X509Certificates;
using System.Net.Security;
using CommonTools40;

namespace SendMail
{
    class Program
    {
        //-smtp:<smtpserver> [-port:<smtpport>] -from:<from> -to:<to> [-cc:<cc>] [-bcc:<bcc>] -subject:<subject> -body:<body>
        private static void ShowUsage()
        {
            // Prints the syntax line and one example; Main calls it only when the required
            // arguments are missing and then returns -3.
            Console.WriteLine("SendMail.exe -smtp:<SmtpServer> [-port:<SmtpPort; def.:25>] -from:<Address> -to:<Address> [-cc:<CC>] [-bcc:<BCC>] [-subject:<Subject>] [-body:<BodyText|BodyFileName>] [-bodyishtml:<value; 0=false, 1=true, def:0>] [-attachment:<FileName>]");
            Console.WriteLine("");
            Console.WriteLine(@"   SendMail.exe -smtp:smtp.example -from:user@mail.example -to:user@mail.example -subject:Test -body:C:\Temp\Body.txt -attachment:C:\Temp\Attachment.txt");
        }

        private static String GetParameterLine(String [] args)
        {
            // Joins the raw arguments for the start-up log line, with a space after each one, so
            // ["-to:a", "-b"] gives "-to:a -b ". A null array gives an empty string.
            String commandLine = String.Empty;

            if (args != null)
            {
                for (int i = 0; i < args.Length; i++)
                {
                    String arg = args[i];
                    commandLine += arg + " ";
                }
            }

            return commandLine;
        }

        private static Byte[] GetBytes(String str)
        {
            // Copies the string's UTF-16 code units straight into a byte array, two bytes per char
            // and in memory order, with no encoding or byte order mark, so "AB" gives four bytes.
            Byte[] bytes = new Byte[str.Length * 2];
            Buffer.BlockCopy(str.ToCharArray(), 0, bytes, 0, bytes.Length);
            return bytes;
        }

        private static String GetString(Byte[] bytes)
        {
            // Reverses GetBytes: each pair of bytes becomes one char, so an even-length array from
            // GetBytes gives back the same string.
            Char[] chars = new Char[bytes.Length / 2];
            Buffer.BlockCopy(bytes, 0, chars, 0, bytes.Length);
            return new String(chars);
        }

        private static String GetOriginalFileName(String fileName, Boolean fileFromList)
        {
            // Falls back to the full path passed in, which is also what comes back when the marker
            // is absent or any step throws.
            String originalFileName = fileName;

            try
            {
                // Expects file name in following format:
                // C:\temp\blabla.MAIL.ATTACHMENT.OriginalFileName.ext

                String pattern = (".MAIL.ATTACHMENT.");
                // The marker is searched in an upper-cased copy of the file name only, so the
                // directory part cannot match and the marker is found in any letter case, but the
                // text after it keeps its original case.
                int posAttachmentMarker = System.IO.Path.GetFileName(fileName.ToUpper()).IndexOf(pattern);
                if (posAttachmentMarker > -1)
                {
                    // Got it!
                    String fileNameOrig = System.IO.Path.GetFileName(fileName);
                    // Takes everything after the 17-character marker, e.g.
                    // "abc.MAIL.ATTACHMENT.report.pdf" has the marker at 3 and yields
                    // "report.pdf".
                    String attachMarkerSubstring = fileNameOrig.Substring(posAttachmentMarker + pattern.Length, fileNameOrig.Length - posAttachmentMarker - pattern.Length);

                    // Names from the attachment list file carry one more dot-separated part after
                    // the marker, which is dropped here: "abc.MAIL.ATTACHMENT.7.report.pdf" gives
                    // "7.report.pdf", the first dot is at 1, and the result is "report.pdf". This
                    // is done only when the marker does not start the file name.
                    if (fileFromList)
                    {
                        int dotPos = attachMarkerSubstring.IndexOf(".");
                        if (posAttachmentMarker > 0)

                            originalFileName = attachMarkerSubstring.Substring(dotPos + 1, attachMarkerSubstring.Length - dotPos - 1);
                    }
                    else
                        originalFileName = attachMarkerSubstring;
                }
                // Logged at trace level 2 so that name mapping only shows up in the more detailed
                // trace.
                CommonTools40.CTTrace.WriteLine(CommonTools40.CTTraceLevel.Info, 2,
                    String.Format("GetOriginalFileName(filename:{0},fromList:{1})={2}", fileName, fileFromList.ToString(), originalFileName));
            }
            catch (Exception e)
            {
                CommonTools40.CTTrace.WriteLine(CommonTools40.CTTraceLevel.Info, 2,
                    String.Format("GetOriginalFileName faild: {0}", e.ToString()));
            }
            return originalFileName;
        }


        public static System.Text.Encoding DetectFileEncoding(System.IO.Stream fileStream)
        {

            // A UTF-8 decoder with an exception fallback throws on the first invalid byte sequence
            // instead of inserting a replacement char, so a clean read to the end shows the data
            // is valid UTF-8.
            System.Text.Encoding utf8Encoding = Encoding.GetEncoding("utf-8", new EncoderExceptionFallback(), new DecoderExceptionFallback());
            // With BOM detection on, the reader switches to UTF-16, UTF-32 or UTF-8 when the
            // stream starts with a matching byte order mark, and CurrentEncoding reports that
            // choice once reading has begun.
            System.IO.StreamReader reader = new StreamReader(fileStream, utf8Encoding, true, 1024); // net40 has no leaveOpen: the reader is not disposed, so the stream stays open
            {
                try
                {
                    // The whole stream is read, because a bad sequence can sit anywhere and only
                    // decoding every line proves the encoding.
                    while (!reader.EndOfStream)
                    { reader.ReadLine(); }

                    return reader.CurrentEncoding;
                }
                catch (Exception ex)
                {
                    CommonTools40.CTTrace.WriteLine(CommonTools40.CTTraceLevel.Info, 1,
                        String.Format("DetectFileEncoding(), to:{0}", ex.ToString()));
                    // Any decode error, or any other read error, is reported as ASCII, so callers
                    // treat an unreadable or non-UTF-8 stream as plain ASCII.
                    return System.Text.Encoding.ASCII;
                }
                finally
                {
                    // Runs on both return paths, so the caller always gets the stream back at
                    // position 0 and can read it again from the start.
                    fileStream.Seek(0, System.IO.SeekOrigin.Begin);
                }
            }
        }

        private static System.Text.Encoding GetEncodingByParsing(String filename, System.Text.Encoding encoding)
        {
            // Builds a copy of the given encoding, looked up by its body name, that throws on
            // invalid bytes, so decoding the whole file tests whether it really is in that
            // encoding. SendMail passes UTF-8.
            System.Text.Encoding utf8Encoding = Encoding.GetEncoding(encoding.BodyName, new EncoderExceptionFallback(), new DecoderExceptionFallback());
            try
            {
                // Parse the file line by line to detect its encoding.
                using (System.IO.StreamReader reader = new StreamReader(filename, utf8Encoding, true))
                {
                    while (!reader.EndOfStream)
                    {
                        reader.ReadLine();
                    }
                    // CurrentEncoding is taken only after the full read, so it reflects any byte
                    // order mark the reader found and also that every line decoded without error.
                    return reader.CurrentEncoding;  //<--- VERY IMPORTANT ONE!
                }
            }
            catch (Exception ex)
            {
                // The error is logged and the method falls through to ASCII, which SendMail treats
                // as "not UTF-8".
                CommonTools40.CTTrace.WriteLine(CommonTools40.CTTraceLevel.Info, 1,
                    String.Format("GetEncodingByParsing(), to:{0}", ex.ToString()));
            }
            return System.Text.Encoding.ASCII;
        }

        /// <summary>
        /// Installed as the process-wide ServicePointManager callback just before sending, so it
        /// decides for every TLS connection made after that point, not just the SMTP one.
        /// </summary>
        public static bool RemoteServerCertificateValidationCallback(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            CommonTools40.CTTrace.WriteLine(CommonTools40.CTTraceLevel.Info, 1,
                    "Remote Server Cert validation callback called");
            CommonTools40.CTTrace.WriteLine(CommonTools40.CTTraceLevel.Info, 1,
                    sslPolicyErrors.ToString());

            // Accepts the server certificate only when the framework reported no name, chain or
            // availability error. Any error makes the TLS handshake fail and the Send call throw.
            return (sslPolicyErrors == SslPolicyErrors.None);
        }


        private static int SendMail(ConfigManager configManager, ProgramParameter progPara, CSendMailExternalConfigData extConfigData)
        {
            // -6 stays as the result when anything before the send block throws (bad address,
            // missing attachment, unreadable list); the inner block sets 0 on success or -2 on a
            // send failure.
            int returnValue = -6;

            try
            {
                using MailMessage mail = new MailMessage(); // disposes its attachments too
                
                // MailAddress throws on a null, empty or badly formed sender, which ends in the
                // outer catch with -6.
                mail.From = new MailAddress(progPara.from);
                if (!String.IsNullOrEmpty(progPara.to))
                {
                    // The string overload of Add parses a comma-separated list, so one -to
                    // argument can name several recipients.
                    mail.To.Add(progPara.to);
                    CommonTools40.CTTrace.WriteLine(CommonTools40.CTTraceLevel.Info, 1,
                        String.Format("SendMail(), to:{0}", progPara.to));
                }
                 if (!String.IsNullOrEmpty(extConfigData.ReplyToAddress))
                {
                    mail.ReplyToList.Add(new MailAddress(extConfigData.ReplyToAddress));
                    CommonTools40.CTTrace.WriteLine(CommonTools40.CTTraceLevel.Info, 1,
                        String.Format("SendMail(), replyto:{0}", extConfigData.ReplyToAddress));
                }
                if (!String.IsNullOrEmpty(progPara.subject))
                {
                    mail.Subject = progPara.subject;
                }

                if (!String.IsNullOrEmpty(progPara.body))
                {
                    // check whether body is file or text
                    if (System.IO.File.Exists(progPara.body))
                    {
                        // Filename was given, try to read file into mail body
                        System.Text.Encoding reqEncoding = null;
                        String body = String.Empty;
                        // The whole file is read into this array; the first bytes are checked
                        // against byte order marks, and some branches below convert the whole
                        // array.
                        Byte[] bom = System.IO.File.ReadAllBytes(progPara.body);
                        // Four bytes are needed because the longest mark tested, 00 00 FE FF, is
                        // four bytes long; shorter files go to the plain UTF-8 read further down.
                        if (bom.Length >= 4)
                        {
                            CommonTools40.CTTrace.WriteLine(CommonTools40.CTTraceLevel.Info, 2,
                               String.Format("SendMail(), bom[0]:{0}, bom[1]:{1}, bom[2]:{2}, bom[3]:{3}", bom[0], bom[1], bom[2], bom[3]));


 
                            // The marks are checked in a fixed order and the first match decides:
                            // 2B 2F 76 is the UTF-7 signature, EF BB BF the UTF-8 mark, FF FE the
                            // little-endian UTF-16 mark and FE FF the big-endian one.
                            if (bom[0] == 0x2b && bom[1] == 0x2f && bom[2] == 0x76)
                            {
                                reqEncoding = System.Text.Encoding.UTF7;
                                body = System.IO.File.ReadAllText(progPara.body, reqEncoding);
                            }
                            else if (bom[0] == 0xef && bom[1] == 0xbb && bom[2] == 0xbf)
                            {
                                reqEncoding = System.Text.Encoding.UTF8;
                                body = System.IO.File.ReadAllText(progPara.body, reqEncoding);
                            }
                            else if (bom[0] == 0xff && bom[1] == 0xfe)
                            {
                                // For FF FE the file bytes are converted from little-endian UTF-16
                                // to UTF-8 in memory and decoded again, so the body string and the
                                // UTF-8 body encoding match.
                                byte[] resArray = System.Text.Encoding.Convert(System.Text.Encoding.Unicode, System.Text.Encoding.UTF8, bom);
                                body = System.Text.Encoding.UTF8.GetString(resArray, 0, resArray.Length); 
                                reqEncoding = System.Text.Encoding.UTF8;
                            }
                            else if (bom[0] == 0xfe && bom[1] == 0xff)
                            {
                                reqEncoding = System.Text.Encoding.BigEndianUnicode;
                                body = System.IO.File.ReadAllText(progPara.body, reqEncoding);
                            }
                            else if (bom[0] == 0 && bom[1] == 0 && bom[2] == 0xfe && bom[3] == 0xff)
                            {
                                reqEncoding = System.Text.Encoding.UTF32;
                                body = System.IO.File.ReadAllText(progPara.body, reqEncoding);
                            }
                            else
                            {
                                // cannot recognize by the BOM. may be UTF8 without BOM or ASCII (TTYP EBCDIC), or HTML with specifc encoding
                                System.Text.Encoding encoding = GetEncodingByParsing(progPara.body, System.Text.Encoding.UTF8);
                                CommonTools40.CTTrace.WriteLine(CommonTools40.CTTraceLevel.Info, 1,
                               String.Format("SendMail(), GetEncodingByParsing({0})={1}", progPara.body, encoding));

                                // This compares the string forms of the two encodings. A decode
                                // failure returns ASCII, which takes the else path, while a file
                                // that decoded as UTF-8 takes this path and is read as UTF-8.
                                if (encoding.ToString() == System.Text.Encoding.UTF8.ToString())
                                {
                                    reqEncoding = System.Text.Encoding.UTF8;
                                    body = System.IO.File.ReadAllText(progPara.body, reqEncoding);

                                }
                                else
                                {
                                    // HTML bodies that failed the UTF-8 check are still read as
                                    // UTF-8.
                                    if (progPara.bodyIsHTML)
                                    {
                                        reqEncoding = System.Text.Encoding.UTF8;
                                        body = System.IO.File.ReadAllText(progPara.body, reqEncoding);
                                    }
                                    else
                                    {
                                        reqEncoding = System.Text.Encoding.ASCII;
                                        // The ConvertASCIIToUTF8 setting chooses between reading
                                        // the file as ASCII with an ASCII body encoding and
                                        // converting its bytes to a UTF-8 string with a UTF-8 body
                                        // encoding.
                                        if (!configManager.ConvertASCIIToUTF8())
                                        {
                                            // the old functionality
                                            body = System.IO.File.ReadAllText(progPara.body, reqEncoding);
                                        }
                                        else
                                        {
                                            // body is ASCII, convert to UTF8
                                            byte[] resArray = System.Text.Encoding.Convert(System.Text.Encoding.ASCII, System.Text.Encoding.UTF8, bom);
                                            body = System.Text.Encoding.UTF8.GetString(resArray, 0, resArray.Length); 
                                            reqEncoding = System.Text.Encoding.UTF8;
                                        }
                                    }
                                }
                            }
                               
                        }
                        else
                        {
                            // too short for a byte order mark
                            reqEncoding = System.Text.Encoding.UTF8;
                            // ReadAllText still honours a byte order mark, so a short file that
                            // starts with one is decoded by that mark rather than as UTF-8.
                            body = System.IO.File.ReadAllText(progPara.body, reqEncoding);
                        }

                        // The body encoding is set together with the text, so the encoding used to
                        // decode the file is the one declared for the body in the message.
                        mail.BodyEncoding = reqEncoding;
                        mail.Body = body;
                        CommonTools40.CTTrace.WriteLine(CommonTools40.CTTraceLevel.Info, 1,
                            String.Format("SendMail(), body read from file, ReadAllText({0},{1}), bodyEncoding:{2}", progPara.body, reqEncoding.BodyName, mail.BodyEncoding.BodyName));
                    
                    }
                    else
                    {
                        // When the -body value is not an existing file, it is used as the body
                        // text itself, and the default body encoding is kept.
                        mail.Body = progPara.body;
                        CommonTools40.CTTrace.WriteLine(CommonTools40.CTTraceLevel.Info, 1,
                            String.Format("SendMail(), body:{0}", progPara.body));
                    }
                }
                
                // Set apart from the body, so the HTML flag also applies to an empty body or one
                // given as text.
                if (progPara.bodyIsHTML)
                {
                    mail.IsBodyHtml = true;
                }
                else
                {
                    mail.IsBodyHtml = false;
                }
                CommonTools40.CTTrace.WriteLine(CommonTools40.CTTraceLevel.Info, 1,
                    String.Format("SendMail(), IsBodyHtml:{0}", mail.IsBodyHtml.ToString()));
                if (!String.IsNullOrEmpty(progPara.cc))
                {
                    mail.CC.Add(progPara.cc);
                    CommonTools40.CTTrace.WriteLine(CommonTools40.CTTraceLevel.Info, 1,
                        String.Format("SendMail(), cc:{0}", progPara.cc));
                }
                if (!String.IsNullOrEmpty(progPara.bcc))
                {
                    mail.Bcc.Add(progPara.bcc);
                    CommonTools40.CTTrace.WriteLine(CommonTools40.CTTraceLevel.Info, 1,
                        String.Format("SendMail(), bcc:{0}", progPara.bcc));
                }

                if (!String.IsNullOrEmpty(progPara.attachment))
                {
                    // The attachment constructor opens the file given by -attachment and throws if
                    // it is missing, which ends in the outer catch with -6.
                    System.Net.Mail.Attachment attachment = new System.Net.Mail.Attachment(progPara.attachment);

                    // Only the value 1 renames the attachment; the name comes from the text after
                    // the marker, without the extra list part.
                    if (progPara.useOriginalFileName == 1)
                        attachment.Name = GetOriginalFileName(progPara.attachment, false);

                    System.Net.Mime.ContentDisposition disposition = attachment.ContentDisposition;
                    // The creation, modification and read dates of the file are copied into the
                    // Content-Disposition header.
                    disposition.CreationDate = File.GetCreationTime(progPara.attachment);
                    disposition.ModificationDate = File.GetLastWriteTime(progPara.attachment);
                    disposition.ReadDate = File.GetLastAccessTime(progPara.attachment);

                    mail.Attachments.Add(attachment);
                    CommonTools40.CTTrace.WriteLine(CommonTools40.CTTraceLevel.Info, 1,
                        String.Format("SendMail(), attachment:{0}", progPara.attachment));
                }

                if (!String.IsNullOrEmpty(progPara.listOfRecipients))
                {
                    String line = null;
                    Boolean fileExists = false;
                    int fileCount = 0;

                    fileExists = File.Exists(progPara.listOfRecipients);
                    if (fileExists)
                    {
                        // Read line from file

                        String pattern = ("To: ");
                        int positionOfPattern = 0;

                        using StreamReader readFile = new StreamReader(progPara.listOfRecipients);
                        // Lines that match none of the prefixes are skipped. The search is
                        // case-sensitive and the space after the colon is needed to match.
                        while ((line = readFile.ReadLine()) != null)
                        {
                            pattern = ("To: ");
                            positionOfPattern = line.IndexOf(pattern);

                            if (positionOfPattern > -1)
                            {
                                String to = line.Substring(positionOfPattern + pattern.Length, line.Length - positionOfPattern - pattern.Length);
                                if (!String.IsNullOrEmpty(to))
                                {
                                    mail.To.Add(to);
                                    CommonTools40.CTTrace.WriteLine(CommonTools40.CTTraceLevel.Info, 2,
                                        String.Format("SendMail(), to:{0}", to));
                                }
                            }
                            else
                            {
                                pattern = ("CC: ");
                                // "BCC: " contains "CC: ", so any line containing "BCC: " is
                                // forced to -1 here and handled by the BCC test below.
                                positionOfPattern = line.IndexOf("BCC: ") > -1 ? -1 : line.IndexOf(pattern); // a BCC line is not a CC line

                                if (positionOfPattern > -1)
                                {
                                    String cc = line.Substring(positionOfPattern + pattern.Length, line.Length - positionOfPattern - pattern.Length);
                                    if (!String.IsNullOrEmpty(cc))
                                    {
                                        mail.CC.Add(cc);
                                        CommonTools40.CTTrace.WriteLine(CommonTools40.CTTraceLevel.Info, 2,
                                            String.Format("SendMail(), cc:{0}", cc));
                                    }
                                }
                                else
                                {
                                    pattern = ("BCC: ");
                                    positionOfPattern = line.IndexOf(pattern);

                                    if (positionOfPattern > -1)
                                    {
                                        String bcc = line.Substring(positionOfPattern + pattern.Length, line.Length - positionOfPattern - pattern.Length);
                                        if (!String.IsNullOrEmpty(bcc))
                                        {
                                            mail.Bcc.Add(bcc);
                                            CommonTools40.CTTrace.WriteLine(CommonTools40.CTTraceLevel.Info, 2,
                                                String.Format("SendMail(), bcc:{0}", bcc));
                                        }
                                    }
                                }
                            } // end else

                            // fileCount counts every line read, matched or not, so the number in
                            // the log is the line number in the file.
                            fileCount++;
                            // positionOfPattern holds the result of the last test made for this
                            // line, so only lines that matched a prefix are logged at level 1.
                            if (positionOfPattern > -1)   // prevent recipients log message overload
                            {
                                CommonTools40.CTTrace.WriteLine(CommonTools40.CTTraceLevel.Info, 1,
                                    String.Format("SendMail(), recipients {0}:{1}", fileCount, line));
                            }

                        }
                        readFile.Close();
                    }

                    CommonTools40.CTTrace.WriteLine(CommonTools40.CTTraceLevel.Info, 1,
                        String.Format("SendMail(), listofrecipients: {0} (exists:{1})", progPara.listOfRecipients, fileExists));
                }

                if (!String.IsNullOrEmpty(progPara.listOfAttachments))
                {
                    String line;
                    int fileCount = 0;

                    // A missing list file is not an error; only the summary log line below is
                    // written.
                    if (File.Exists(progPara.listOfAttachments))
                    {

                        // Read line from file
                        using StreamReader readFile = new StreamReader(progPara.listOfAttachments);
                        // Each line is taken as a full path; lines naming no existing file are
                        // skipped but still logged, with the count unchanged.
                        while ((line = readFile.ReadLine()) != null)
                        {
                            if (File.Exists(line))
                            { 
                            System.Net.Mail.Attachment attachment = new System.Net.Mail.Attachment(line);

                            if (progPara.useOriginalFileName == 1)
                                attachment.Name = GetOriginalFileName(line, true);

                            System.Net.Mime.ContentDisposition disposition = attachment.ContentDisposition;
                            disposition.CreationDate = File.GetCreationTime(line);
                            disposition.ModificationDate = File.GetLastWriteTime(line);
                            disposition.ReadDate = File.GetLastAccessTime(line);

                            mail.Attachments.Add(attachment);
                            // Counts only the files actually attached, unlike the recipient loop,
                            // which counts lines.
                            fileCount++;
                            }
                            CommonTools40.CTTrace.WriteLine(CommonTools40.CTTraceLevel.Info, 1,
                                String.Format("SendMail(), attachment {0}:{1}", fileCount, line));
                        }
                        readFile.Close();
                    }

                    CommonTools40.CTTrace.WriteLine(CommonTools40.CTTraceLevel.Info, 1,
                        String.Format("SendMail(), listofattachments: {0}", progPara.listOfAttachments));
                }

                // setting certificate validation callback delegate
                ServicePointManager.ServerCertificateValidationCallback
                     = new RemoteCertificateValidationCallback(RemoteServerCertificateValidationCallback);

                using SmtpClient client = new SmtpClient(progPara.smtpServer, progPara.smtpPort);

                // This inner block covers credential setup and the send, so SMTP and
                // authentication failures give -2, not the outer -6.
                try
                {
                    // Only 0 and 1 change UseDefaultCredentials; any other value leaves the
                    // client's default in place.
                    switch (configManager.UseDefaultCredentials())
                    {
                        case 0:
                            client.UseDefaultCredentials = false;
                            CommonTools40.CTTrace.WriteLine(CommonTools40.CTTraceLevel.Info, 1,
                                String.Format("SendMail(), UseDefaultCredentials: {0}", client.UseDefaultCredentials.ToString()));
                            break;
                        case 1:
                            client.UseDefaultCredentials = true;
                            CommonTools40.CTTrace.WriteLine(CommonTools40.CTTraceLevel.Info, 1,
                                String.Format("SendMail(), UseDefaultCredentials: {0}", client.UseDefaultCredentials.ToString()));
                            break;
                    }

                    // The settings are applied in order and a later Credentials assignment
                    // replaces an earlier one, so a configured SMTP user name always wins over the
                    // default network credentials.
                    if (configManager.SetNetworkCredentials() == 0)
                    {
                        client.Credentials = CredentialCache.DefaultNetworkCredentials;
                        CommonTools40.CTTrace.WriteLine(CommonTools40.CTTraceLevel.Info, 1,
                            String.Format("SendMail(), client.Credentials=DefaultClientCredentials: {0}", client.Credentials.ToString()));
                    }

                    if (!String.IsNullOrEmpty(extConfigData.SmtpUserName))
                    {
                        // Set after the default-credential steps so that an explicit login from
                        // the external configuration takes precedence.
                        client.Credentials = new System.Net.NetworkCredential(extConfigData.SmtpUserName, extConfigData.SmtpPassword);
                        CommonTools40.CTTrace.WriteLine(CommonTools40.CTTraceLevel.Info, 1,
                            String.Format("SendMail(), client.Credentials=NetworkCredentials(login,password)"));
                    }

                    if (configManager.EnableSSL())
                    {
                        client.EnableSsl = true;
                    }

                    // Send blocks until the server accepts the message or an exception is thrown;
                    // only a normal return sets 0.
                    client.Send(mail);
                    returnValue = 0;
                }
                catch (Exception ex)
                {
                    // The full exception, stack included, goes to the console and the trace, and
                    // the exit code becomes -2.
                    Console.WriteLine("Exception:{0}", ex.ToString());
                    CommonTools40.CTTrace.WriteLine(CommonTools40.CTTraceLevel.Info, 1,
                        String.Format("Exception1:{0}", ex.ToString()));
                    returnValue = -2;
                }

            }
            catch (Exception ex)
            {
                // Build-stage errors print only the message text and keep returnValue at -6.
                Console.WriteLine("Exception:{0}", ex.Message);
                CommonTools40.CTTrace.WriteLine(CommonTools40.CTTraceLevel.Info, 1,
                    String.Format("SendMail(from:{0},to:{1},subject:{2}), Exception:{3}", progPara.from, progPara.to, progPara.subject, ex.Message));
            }
            return returnValue;
        }

        private static int Main(string[] args)
        {
            // -1 is returned only if none of the later assignments runs.
            int returnValue = -1;
            try
            {
                // The ini file is looked for in the current working directory, not next to the
                // executable, so the start directory matters.
                CTIniFile iniFile = new CTIniFile(Directory.GetCurrentDirectory() + @"\SendMail.ini");
                ConfigManager configManager = new ConfigManager(iniFile);
                // The trace has to be open before any WriteLine call; everything after this,
                // including the helpers, logs through it.
                CTTrace.Open(new CTTraceData(iniFile, "SendMail.ptk"));
                CTTrace.WriteLine(CommonTools40.CTTraceLevel.Info, 0,
                    String.Format("SendMail.exe started (PID:{0}, Args:{1})", System.Diagnostics.Process.GetCurrentProcess().Id.ToString(), GetParameterLine(args)));
                CommonTools40.CTArguments commandLine = new CommonTools40.CTArguments(args);
                ProgramParameter progPara = new ProgramParameter(commandLine);
                
                
                // A valid call needs -from, -smtp, and either -to or a recipient list file;
                // otherwise usage is shown and -3 returned.
                if (!String.IsNullOrEmpty(progPara.from) &&
                    (!String.IsNullOrEmpty(progPara.to) || (!String.IsNullOrEmpty(progPara.listOfRecipients))) && 
                    !String.IsNullOrEmpty(progPara.smtpServer))
                {
                    // External settings are loaded only when the arguments are valid. Init,
                    // GetConfigData and Done are called in that order, and the values it returns
                    // are read later by SendMail.
                    var extDataConfigMgr = new CSendMailExternalConfigData();
                    extDataConfigMgr.Init();

                    var extDataReturnCode = extDataConfigMgr.GetConfigData();
                    // The password is logged only as asterisks, or as nothing when empty, so the
                    // trace never holds it.
                    CommonTools40.CTTrace.WriteLine(CommonTools40.CTTraceLevel.Info, 1,
                        String.Format("GetConfigData()={0},Username:{1}, Password:{2}, ReplyAddress:{3}",
                        extDataReturnCode, extDataConfigMgr.SmtpUserName,
                        String.IsNullOrEmpty(extDataConfigMgr.SmtpPassword) ? String.Empty : "********",
                        extDataConfigMgr.ReplyToAddress));

                    extDataConfigMgr.Done();

                    // SendMail's result, 0, -2 or -6, becomes the process exit code.
                    returnValue = SendMail(configManager, progPara, extDataConfigMgr);
                    CommonTools40.CTTrace.WriteLine(CommonTools40.CTTraceLevel.Info, 1,
                        String.Format("SendMail(from:{0},to:{1}/Recpients:{2},subject:{3})={4}", progPara.from, progPara.to, progPara.listOfRecipients, progPara.subject, returnValue));
                }
                else
                {
                    ShowUsage();
                    returnValue = -3;
                }
   
            }
            catch (Exception ex)
            {
                Console.WriteLine("Exception:{0}", ex.ToString());
                CommonTools40.CTTrace.WriteLine(CommonTools40.CTTraceLevel.Info, 1,
                    String.Format("Exception1:{0}", ex.ToString()));
                // Exceptions from ini loading, argument parsing or external config all give -2.
                returnValue = -2;
            }
            finally
            {
                // Runs on every path, so the exit code is always logged before the trace is
                // closed.
                CommonTools40.CTTrace.WriteLine(CommonTools40.CTTraceLevel.Info, 0,
                    String.Format("SendMail.exe finished (ExitCode={0})", returnValue));
                CommonTools40.CTTrace.Close();
            }
            return returnValue;
        }
    }
}
