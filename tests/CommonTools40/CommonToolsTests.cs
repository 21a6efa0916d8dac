/*
 * xUnit tests that exercise CommonTools40 through its public calls on real files in temporary
 * folders. They cover ini lookups, -name:value arguments, trace files configured from ini
 * settings, hex dumps, WCF bindings from config files or addresses, and loading an assembly by
 * name. Each test compares exact strings, types or sizes, so output formats are fixed as well as
 * results.
 */
using System.Diagnostics;
using System.ServiceModel;
using System.Text.RegularExpressions;
using CommonTools40;
using Xunit;

namespace ProofsAndAlgorithms.Tests.CommonTools40;

public class IniFileTests
{
    [Fact]
    public void ValuesAreFoundWhateverTheCaseAndMissingOnesGiveTheDefault()
    {
        using var folder = new TempFolder();
        // The file holds a comment, a decoy section containing Key, blanks around a name and its
        // value, and an empty value. The asserts expect the blanks trimmed, names matched whatever
        // their case, and "" rather than the default for an empty value.
        folder.File("app.ini", "; comment\n[Other]\nKey=wrong\n[Options]\n  EnableSSL =  TRUE  \nEmpty=\n");
        var ini = new CTIniFile(folder.Path + @"\app.ini");

        Assert.Equal("TRUE", ini.IniReadValue("options", "ENABLESSL", "def"));
        Assert.Equal("", ini.IniReadValue("Options", "Empty", "def"));
        Assert.Equal("def", ini.IniReadValue("Options", "Key", "def"));
        Assert.Equal("def", ini.IniReadValue("Missing", "EnableSSL", "def"));
        // The test below shows that folder.File with only a name writes nothing, so this reads an
        // ini file that does not exist.
        Assert.Equal("def", new CTIniFile(folder.File("none.ini")).IniReadValue("Options", "EnableSSL", "def"));
    }
}

public class ArgumentsTests
{
    [Fact]
    public void NamedValuesAreSplitAtTheFirstColonWhateverTheCase()
    {
        // "loose" has no dash and is skipped. "-bodyishtml" has no colon, so it gives "true". The
        // body path keeps its own colon after C because only the first colon splits name from
        // value.
        var arguments = new CTArguments(new[] { "-smtp:mail.example", @"-body:C:\Temp\Body.txt", "-bodyishtml", "loose", "-EMPTY:" });

        Assert.Equal("mail.example", arguments["SMTP"]);
        Assert.Equal(@"C:\Temp\Body.txt", arguments["body"]);
        Assert.Equal("true", arguments["bodyIsHtml"]);
        Assert.Equal("", arguments["empty"]);
        Assert.Null(arguments["loose"]);
        Assert.Null(arguments["to"]);
    }
}

public class TraceFileTests
{
    /// <summary>
    /// Writes trace.ini with a [Trace] section holding the given settings, and passes default.ptk
    /// in the same folder as the default trace file name.
    /// </summary>
    private static CTTraceData TraceData(TempFolder folder, string settings) =>
        new(new CTIniFile(folder.File("trace.ini", "[Trace]\n" + settings)), folder.File("default.ptk"));

    [Fact]
    public void LevelZeroOpensNoFile()
    {
        using var folder = new TempFolder();
        using var trace = new CTTraceFile();

        // At level 0, Open returns false and a later Write is refused, and no .ptk file may appear
        // in the folder.
        Assert.False(trace.Open(TraceData(folder, "TraceLevel=0\n")));
        Assert.False(trace.Write(CTTraceLevel.Error, 0, "nothing", true));
        Assert.Empty(Directory.GetFiles(folder.Path, "*.ptk"));
    }

    [Fact]
    public void PlaceholdersInTheNameAreReplacedAndLinesWritten()
    {
        using var folder = new TempFolder();
        var data = TraceData(folder, "TraceLevel=1\nTraceFileName=" + folder.File("t_%YYYYMMDD%_%JJJJMMTT%_%COMPUTERNAME%_%PID%.ptk") + "\n");
        var expected = folder.File($"t_{DateTime.Now:yyyyMMdd}_{DateTime.Now:yyyyMMdd}_{Environment.MachineName}_{Process.GetCurrentProcess().Id}.ptk");

        using (var trace = new CTTraceFile())
        {
            Assert.True(trace.Open(data));
            Assert.True(trace.Write(CTTraceLevel.Info, 2, "hello", true));
            trace.Close();
        }

        Assert.Equal(expected, data.TraceFileName);
        // The regex fixes the shape of the written line: a dd.dd date, a time with four fractional
        // digits, a five-digit number, the level name padded to nine characters, the text, and one
        // line end.
        Assert.Matches(@"^\d\d\.\d\d \d\d:\d\d:\d\d\.\d{4} \d{5} Info     hello\r?\n$", File.ReadAllText(expected));
    }

    [Theory]
    [InlineData("TRUE", "old\n")]
    [InlineData("FALSE", "")]
    public void AppendTextKeepsOrReplacesTheOldFile(string appendText, string kept)
    {
        // With AppendText=TRUE the old "old" line stays ahead of the new one. With FALSE the file
        // is replaced, so only "new" and a line end remain.
        using var folder = new TempFolder();
        File.WriteAllText(folder.File("default.ptk"), "old\n");

        using (var trace = new CTTraceFile())
        {
            trace.Open(TraceData(folder, "TraceLevel=1\nAppendText=" + appendText + "\n"));
            trace.WriteDataLine(CTTraceLevel.Data, 0, "new");
            trace.Close();
        }

        Assert.Equal(kept + "new" + Environment.NewLine, File.ReadAllText(folder.File("default.ptk")));
    }

    [Fact]
    public void HexViewShowsAtMostTheBytesThereAre()
    {
        var data = new byte[] { 0x41, 0x42, 0x0A };

        // Each of the three bytes gives "hh " (9 characters), and 39 spaces pad the hex part to 48
        // characters, the width of 16 bytes. Then come a tab, the printable text with "." for
        // 0x0A, and 13 spaces to fill 16 columns. Counts of 100 and -1 give the same result, so
        // the length is limited by the data.
        Assert.Equal("41 42 0A " + new string(' ', 39) + "\tAB." + new string(' ', 13) + "\r\n", CTTrace.HexView(data, 100));
        Assert.Equal(CTTrace.HexView(data, -1), CTTrace.HexView(data, 100));
        Assert.Equal("", CTTrace.DumpBytes(data, 100));
    }
}

public class WcfConfigTests
{
    /// <summary>
    /// Two bindings of different types in one config, so the tests can tell that the type, name and
    /// message size come from the named entry.
    /// </summary>
    private const string Config = @"<?xml version=""1.0""?>
<configuration>
  <system.serviceModel>
    <bindings>
      <basicHttpBinding><binding name=""Plain"" maxReceivedMessageSize=""65536"" /></basicHttpBinding>
      <netTcpBinding><binding name=""Large"" maxReceivedMessageSize=""1048576"" /></netTcpBinding>
    </bindings>
  </system.serviceModel>
</configuration>";

    [Fact]
    public void GetBindingReadsTheNamedBindingFromTheConfigFile()
    {
        using var folder = new TempFolder();
        var path = folder.File("app.config", Config);

        var binding = Assert.IsType<NetTcpBinding>(CTWCFConfig.GetBinding(path, "Large"));

        Assert.Equal("Large", binding.Name);
        Assert.Equal(1048576, binding.MaxReceivedMessageSize);
        // The info text starts with the binding name as an element. For the net.tcp binding it
        // lists a binaryMessageEncoding element and exactly one readerQuotas element, while the
        // basic HTTP binding shows httpTransport and ends with the closing name element.
        var large = CTWCFUtils.GetWCFBindingInfo(binding);
        Assert.StartsWith("<Large>", large);
        Assert.Contains("<binaryMessageEncoding ", large);
        Assert.Single(Regex.Matches(large, "<readerQuotas "));
        var plain = CTWCFUtils.GetWCFBindingInfo(CTWCFConfig.GetBinding(path, "Plain"));
        Assert.Contains("<httpTransport ", plain);
        Assert.EndsWith("</Plain>", plain);
        // An unknown binding name and a missing file both give null rather than an exception.
        Assert.Null(CTWCFConfig.GetBinding(path, "Unknown"));
        Assert.Null(CTWCFConfig.GetBinding(folder.File("missing.config"), "Large"));
    }

    [Fact]
    public void GetBindingByAddressFollowsTheScheme()
    {
        // The binding type follows the address scheme. net.tcp gives a NetTcpBinding with a
        // 26,214,400-byte (25 MiB) message limit, and http gives a WSHttpBinding. https keeps the
        // https scheme whether or not the second flag is set. ftp throws an exception of exactly
        // type Exception.
        var tcp = Assert.IsType<NetTcpBinding>(CTWCFConfig.GetBindingByAddress("net.tcp://host:808/service", false));
        Assert.Equal(25 * 1024 * 1024, tcp.MaxReceivedMessageSize);
        Assert.Equal("http", Assert.IsType<WSHttpBinding>(CTWCFConfig.GetBindingByAddress("http://host/service", false)).Scheme);
        Assert.Equal("https", CTWCFConfig.GetBindingByAddress("https://host/service", false).Scheme);
        Assert.Equal("https", CTWCFConfig.GetBindingByAddress("https://host/mex", true).Scheme);
        Assert.Throws<Exception>(() => CTWCFConfig.GetBindingByAddress("ftp://host/service", false));
    }
}

public class AssemblyTests
{
    [Fact]
    public void AssemblyWhoseTypesCannotLoadIsStillReturned()
    {
        // an assembly in the program's folder whose base class lives in an assembly that is not there
        using var folder = new TempFolder();
        // A new unique name on each run keeps the test apart from any assembly of the same name
        // already loaded or left in the folder.
        var name = "Derived" + Guid.NewGuid().ToString("N");
        // The derived DLL goes into the base directory, where the loader probes by name. Its base
        // DLL stays in the temp folder, so class B cannot be resolved when D's types are loaded.
        var derived = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, name + ".dll");
        using var compiler = new Microsoft.CSharp.CSharpCodeProvider();
        var parameters = new System.CodeDom.Compiler.CompilerParameters { OutputAssembly = folder.File(name + "Base.dll") };
        Assert.Empty(compiler.CompileAssemblyFromSource(parameters, "public class B {}").Errors);
        parameters = new System.CodeDom.Compiler.CompilerParameters([folder.File(name + "Base.dll")], derived);
        Assert.Empty(compiler.CompileAssemblyFromSource(parameters, "public class D : B {}").Errors);

        try
        {
            // Loading by name must still return the assembly even though resolving D's base class
            // fails.
            Assert.Equal(name, CTWCFUtils.AssemblyReflectionOnlyLoad(name, true, 1)?.GetName().Name);
        }
        finally
        {
            // This DLL lies outside the temporary folder, so it has to be deleted here.
            File.Delete(derived);
        }
    }
}
