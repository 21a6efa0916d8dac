/*
 * Runs a loopback SMTP server on a background thread for tests, serving one client connection at a
 * time and recording every command line, the RCPT addresses, the last DATA body and the decoded
 * AUTH credentials. The constructor starts listening before the thread starts, so Port can be read
 * at once. Dispose stops the listener, which makes the blocked accept throw and ends the thread.
 * Commands and Recipients share the lock taken on Commands.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace ProofsAndAlgorithms.Tests;

/// <summary>A small SMTP server on 127.0.0.1 that takes mails and keeps what the client sent.</summary>
public sealed class SmtpListener : IDisposable
{
    /// <summary>
    /// Port 0 lets the operating system choose a free port.
    /// </summary>
    private readonly TcpListener _listener = new(IPAddress.Loopback, 0);
    private readonly string _extensions;

    public List<string> Commands { get; } = new();
    public List<string> Recipients { get; } = new();
    public string Data { get; private set; } = "";
    public string Login { get; private set; } = "";
    public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

    /// <param name="extensions">EHLO lines besides the greeting, e.g. "AUTH LOGIN".</param>
    public SmtpListener(params string[] extensions)
    {
        // Each extension becomes a "250-" continuation line, so "AUTH LOGIN" gives "250-AUTH
        // LOGIN\r\n" between the greeting line and the final "250 OK".
        _extensions = string.Concat(extensions.Select(e => "250-" + e + "\r\n"));
        _listener.Start();
        new Thread(Serve) { IsBackground = true }.Start();
    }

    private void Serve()
    {
        try
        {
            while (true)
            {
                // The next client is accepted only after this one sends QUIT or disconnects.
                using var client = _listener.AcceptTcpClient();
                using var stream = client.GetStream();
                var reader = new StreamReader(stream, Encoding.ASCII);
                var writer = new StreamWriter(stream, Encoding.ASCII) { AutoFlush = true, NewLine = "\r\n" };
                writer.WriteLine("220 localhost test SMTP");
                string? line;
                while ((line = reader.ReadLine()) != null)
                {
                    lock (Commands) Commands.Add(line);
                    var verb = line.Split(' ')[0].ToUpperInvariant();
                    if (verb == "EHLO") writer.Write("250-localhost\r\n" + _extensions + "250 OK\r\n");
                    else if (verb == "AUTH")
                    {
                        // Sends two fixed prompts and reads one base64 line after each; invalid
                        // base64 makes Decode throw, which the outer catch turns into the end of
                        // the server.
                        writer.WriteLine("334 VXNlcm5hbWU6");
                        var user = reader.ReadLine() ?? "";
                        writer.WriteLine("334 UGFzc3dvcmQ6");
                        var password = reader.ReadLine() ?? "";
                        Login = Decode(user) + ":" + Decode(password);
                        writer.WriteLine("235 Authenticated");
                    }
                    else if (line.StartsWith("RCPT TO:", StringComparison.OrdinalIgnoreCase))
                    {
                        // Substring(8) drops "RCPT TO:", then the trim turns " <a@b>" into "a@b".
                        lock (Commands) Recipients.Add(line.Substring(8).Trim(' ', '<', '>'));
                        writer.WriteLine("250 OK");
                    }
                    else if (verb == "DATA")
                    {
                        writer.WriteLine("354 Go ahead");
                        var data = new StringBuilder();
                        while ((line = reader.ReadLine()) != null && line != ".") data.AppendLine(line);
                        Data = data.ToString();
                        writer.WriteLine("250 Queued");
                    }
                    else if (verb == "QUIT") { writer.WriteLine("221 Bye"); break; }
                    else if (verb == "STARTTLS") writer.WriteLine("454 TLS not available");
                    else writer.WriteLine("250 OK");
                }
            }
        }
        catch (Exception)
        {
            // the listener was stopped
        }
    }

    private static string Decode(string base64) => Encoding.UTF8.GetString(Convert.FromBase64String(base64));

    public void Dispose() => _listener.Stop();
}
