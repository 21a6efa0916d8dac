/*
 * Tests that run SendMail.exe as a separate process against an SmtpListener on 127.0.0.1. They
 * check what the listener received: recipients, headers, body, login and commands. Send writes
 * SendMail.ini into the working folder before each run and puts the -smtp and -port arguments
 * first when a listener is given. Header and DecodedBody read the received DATA, so the assertions
 * see the text as a mail reader would.
 */
using System.Text;
using Xunit;

namespace ProofsAndAlgorithms.Tests.SendMail;

/// <summary>SendMail.exe started as a user would, against an SMTP listener on 127.0.0.1.</summary>
public class SendMailProgramTests
{
    /// <summary>
    /// The ini file is rewritten on every call; an empty string gives a run with no settings from
    /// it.
    /// </summary>
    private static ProgramRun Send(TempFolder folder, SmtpListener? server, string ini, IDictionary<string, string>? environment, params string[] args)
    {
        File.WriteAllText(folder.File("SendMail.ini"), ini);
        var connection = server == null ? Array.Empty<string>() : new[] { "-smtp:127.0.0.1", "-port:" + server.Port };
        return ProgramRun.Start("SendMail.exe", folder.Path, environment, connection.Concat(args).ToArray());
    }

    // SendMail returns negative codes; away from Windows the process exit code is their low byte
    private static int ReturnValue(ProgramRun run) => (sbyte)run.ExitCode;

    /// <summary>
    /// Returns the first line, anywhere in the data, that starts with the name and a colon in any
    /// case, or "" if none does.
    /// </summary>
    private static string Header(string data, string name) =>
        data.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None).FirstOrDefault(l => l.StartsWith(name + ":", StringComparison.OrdinalIgnoreCase)) ?? "";

    /// <summary>
    /// Splits at the first blank line into headers and body. A base64 body has its line breaks
    /// removed and is decoded as UTF-8 when Content-Type mentions utf-8, otherwise as ASCII. Any
    /// other body is returned trimmed.
    /// </summary>
    private static string DecodedBody(string data)
    {
        var parts = data.Split(new[] { "\r\n\r\n", "\n\n" }, 2, StringSplitOptions.None);
        var body = parts[1].Trim();
        var charset = Header(data, "Content-Type").Contains("utf-8") ? Encoding.UTF8 : Encoding.ASCII;
        return Header(data, "Content-Transfer-Encoding").Contains("base64")
            ? charset.GetString(Convert.FromBase64String(body.Replace("\r", "").Replace("\n", "")))
            : body;
    }

    [Fact]
    public void TextMailWithCcAndBccReachesTheServer()
    {
        using var folder = new TempFolder();
        using var server = new SmtpListener();

        var run = Send(folder, server, "", null, "-from:sender@example.test", "-to:to@example.test", "-cc:cc@example.test",
            "-bcc:bcc@example.test", "-subject:Greetings", "-body:Hello there");

        Assert.Equal(0, ReturnValue(run));
        // The Bcc address is given to the server as a recipient but must not appear in the message
        // data.
        Assert.Equal(new[] { "to@example.test", "cc@example.test", "bcc@example.test" }, server.Recipients);
        Assert.Contains("Subject: Greetings", server.Data);
        Assert.Contains("Cc: cc@example.test", server.Data);
        Assert.DoesNotContain("bcc@example.test", server.Data);
        Assert.Equal("Hello there", DecodedBody(server.Data));
    }

    /// <summary>
    /// Each row is the file bytes, the ini text, the expected Content-Type and the expected decoded
    /// body. The UTF-8 BOM is dropped, while the UTF-16 file keeps U+FEFF as its first character.
    /// Bytes without a BOM go out with ü and ß as '?'. ConvertASCIIToUTF8 only changes the declared
    /// charset.
    /// </summary>
    public static IEnumerable<object[]> BodyFiles() => new[]
    {
        new object[] { Encoding.UTF8.GetPreamble().Concat(Encoding.UTF8.GetBytes("Grüße")).ToArray(), "", "text/plain; charset=utf-8", "Grüße" },
        new object[] { Encoding.Unicode.GetPreamble().Concat(Encoding.Unicode.GetBytes("Grüße")).ToArray(), "", "text/plain; charset=utf-8", "\uFEFFGrüße" },
        new object[] { Encoding.GetEncoding(28591).GetBytes("Grüße ANSI"), "", "text/plain; charset=us-ascii", "Gr??e ANSI" },
        new object[] { Encoding.GetEncoding(28591).GetBytes("Grüße ANSI"), "[Options]\nConvertASCIIToUTF8=TRUE\n", "text/plain; charset=utf-8", "Gr??e ANSI" },
        new object[] { Encoding.ASCII.GetBytes("Hi"), "", "text/plain; charset=utf-8", "Hi" },
    };

    [Theory]
    [MemberData(nameof(BodyFiles))]
    public void BodyFileIsReadByItsEncoding(byte[] content, string ini, string contentType, string body)
    {
        using var folder = new TempFolder();
        using var server = new SmtpListener();
        File.WriteAllBytes(folder.File("body.txt"), content);

        // A -body value that names an existing file sends that file's content as the body.
        var run = Send(folder, server, ini, null, "-from:sender@example.test", "-to:to@example.test", "-body:" + folder.File("body.txt"));

        Assert.Equal(0, ReturnValue(run));
        Assert.Contains(contentType, Header(server.Data, "Content-Type"));
        Assert.Equal(body, DecodedBody(server.Data));
    }

    [Fact]
    public void BodyIsHtmlSendsAnHtmlMail()
    {
        using var folder = new TempFolder();
        using var server = new SmtpListener();

        var run = Send(folder, server, "", null, "-from:sender@example.test", "-to:to@example.test", "-body:<b>Hi</b>", "-bodyishtml:1");

        Assert.Equal(0, ReturnValue(run));
        Assert.Contains("text/html", Header(server.Data, "Content-Type"));
    }

    [Fact]
    public void AttachmentsAndRecipientsComeFromArgumentsAndListFiles()
    {
        using var folder = new TempFolder();
        using var server = new SmtpListener();
        // Names carrying ".MAIL.ATTACHMENT." are sent without that prefix:
        // "Quarterly.MAIL.ATTACHMENT.Report.txt" becomes Report.txt, and the numbered one becomes
        // Summary.txt. Plain names stay as they are, and the missing listed file is left out.
        var attachment = folder.File("Quarterly.MAIL.ATTACHMENT.Report.txt", "report");
        var listed = folder.File("WXYZ.MAIL.ATTACHMENT.001.Summary.txt", "summary");
        var plain = folder.File("notes.txt", "notes");
        var attachments = folder.File("attachments.lst", listed + "\n" + plain + "\n" + folder.File("missing.txt") + "\n");
        // Lines start with To:, CC: or BCC:. The "noise" line adds no recipient, as the exact list
        // below shows.
        var recipients = folder.File("recipients.lst", "To: first@example.test\nCC: second@example.test\nBCC: third@example.test\nnoise\n");

        var run = Send(folder, server, "", null, "-from:sender@example.test", "-subject:Files", "-body:see the files",
            "-attachment:" + attachment, "-listofattachments:" + attachments, "-listOfRecipients:" + recipients);

        Assert.Equal(0, ReturnValue(run));
        Assert.Equal(new[] { "first@example.test", "second@example.test", "third@example.test" }, server.Recipients);
        Assert.DoesNotContain("third@example.test", server.Data);
        Assert.Contains("name=Report.txt", server.Data);
        Assert.Contains("name=Summary.txt", server.Data);
        Assert.Contains("notes.txt", server.Data);
        Assert.DoesNotContain("missing.txt", server.Data);
    }

    [Fact]
    public void CredentialsAndReplyToComeFromTheExternalConfiguration()
    {
        using var folder = new TempFolder();
        // The listener is built with "AUTH LOGIN", and the run must log in with the user name and
        // password from the environment.
        using var server = new SmtpListener("AUTH LOGIN");
        var environment = new Dictionary<string, string>
        {
            ["SENDMAIL_SMTP_USERNAME"] = "mailer",
            ["SENDMAIL_SMTP_PASSWORD"] = "secret",
            ["SENDMAIL_REPLYTO_ADDRESS"] = "replies@example.test",
        };

        var run = Send(folder, server, "", environment, "-from:sender@example.test", "-to:to@example.test", "-body:x");

        Assert.Equal(0, ReturnValue(run));
        Assert.Equal("mailer:secret", server.Login);
        Assert.Contains("Reply-To: replies@example.test", server.Data);
    }

    [Fact]
    public void SetNetworkCredentialsDefaultLogsInWithTheDefaultNetworkCredentials()
    {
        using var folder = new TempFolder();
        using var server = new SmtpListener("AUTH LOGIN");

        // With SetNetworkCredentials=default only the AUTH LOGIN command is checked, not the
        // credentials sent.
        var run = Send(folder, server, "[Options]\nSetNetworkCredentials=default\n", null, "-from:sender@example.test", "-to:to@example.test", "-body:x");

        Assert.Equal(0, ReturnValue(run));
        Assert.Contains(server.Commands, c => c.StartsWith("AUTH LOGIN"));
    }

    [Fact]
    public void EnableSslAsksForTlsAndFailsWhereTheServerHasNone()
    {
        using var folder = new TempFolder();
        using var server = new SmtpListener();

        var run = Send(folder, server, "[Options]\nEnableSSL=TRUE\n", null, "-from:sender@example.test", "-to:to@example.test", "-body:x");

        // Asking for TLS from a listener that has none fails with -2 before any message data is
        // sent.
        Assert.Equal(-2, ReturnValue(run));
        Assert.Equal("", server.Data);
    }

    [Fact]
    public void TraceFileIsWrittenAsTheIniSays()
    {
        using var folder = new TempFolder();
        // %PID% in the trace file name is replaced by digits. Both runs have no mail arguments and
        // end with -3; the second run, at TraceLevel 0, leaves no second .ptk file.
        var ini = "[Trace]\nTraceLevel=1\nAppendText=TRUE\nTraceFileName=" + folder.File("SendMail_%PID%.ptk") + "\n";

        Send(folder, null, ini, null);
        Send(folder, null, "[Trace]\nTraceLevel=0\n", null);

        var trace = Assert.Single(Directory.GetFiles(folder.Path, "*.ptk"));
        Assert.Matches(@"SendMail_\d+\.ptk$", trace);
        Assert.Contains("SendMail.exe finished (ExitCode=-3)", File.ReadAllText(trace));
    }

    [Fact]
    public void MissingArgumentsShowTheUsage()
    {
        using var folder = new TempFolder();
        using var server = new SmtpListener();

        var run = Send(folder, server, "", null, "-from:sender@example.test");

        // Missing recipients stop the program with -3 and the usage text, before any SMTP command
        // reaches the listener.
        Assert.Equal(-3, ReturnValue(run));
        Assert.Contains("SendMail.exe -smtp:<SmtpServer>", run.Output);
        Assert.Empty(server.Commands);
    }

    [Fact]
    public void UnreachableServerGivesMinusTwo()
    {
        using var folder = new TempFolder();
        // The port comes from a listener that is disposed at once, so nothing accepts the
        // connection. The server argument is null so that only the explicit -smtp and -port
        // arguments are passed.
        var closed = new SmtpListener();
        var port = closed.Port;
        closed.Dispose();

        var run = Send(folder, null, "", null, "-smtp:127.0.0.1", "-port:" + port, "-from:sender@example.test", "-to:to@example.test", "-body:x");

        Assert.Equal(-2, ReturnValue(run));
    }
}
