/*
 * Tests for the command-line parser, for merging the command line with config.json, and for the
 * rule that turns check results into an exit code. OptionParser output feeds
 * ConfigurationResolver, and the resolver tests rewrite the shared config.json and put the shipped
 * file back afterwards.
 */
using System.Text.Json;
using global::ReadinessCheck.Models;
using global::ReadinessCheck.Services;
using Xunit;

namespace ProofsAndAlgorithms.Tests.ReadinessCheck;

public class OptionParserTests
{
    [Fact]
    public void AllOptionsAreParsedWhateverTheirCase()
    {
        // Keys and values match in any case, and the quotes around installationDir are removed.
        // "ignored" has no leading dashes and is passed over without an error.
        var opt = OptionParser.ParseAllOptions(["--MODE=Silent", "--prodline=mct", "--PRODEXTENSION=withweb", @"--installationDir=""D:\PrinoZo 5""",
            "--installationMode=new", "--AdminMode=yes", "--out=JSON", "--lang=de-DE", "ignored"]);

        Assert.Empty(opt.ParseErrors);
        Assert.Equal(RunMode.Silent, opt.Mode);
        Assert.Equal(OutputFormat.Json, opt.Output);
        Assert.Equal("de-DE", opt.Language);
        // "new" parses to InstallationMode.Neu, and "yes" sets AdminMode to true.
        Assert.Equal((ProductLine.Mct, ProductExtension.WithWeb, @"D:\PrinoZo 5", InstallationMode.Neu, true),
            (opt.Setup.ProdLine, opt.Setup.ProdExtension, opt.Setup.InstallationDir, opt.Setup.InstallationMode, opt.Setup.AdminMode));
        Assert.True(opt.Setup.ProdLineWasProvided && opt.Setup.ProdExtensionWasProvided && opt.Setup.InstallationDirWasProvided && opt.Setup.InstallationModeWasProvided);
    }

    [Fact]
    public void GuiModeNeedsNoOptions()
    {
        // GUI is the default mode and needs none of the setup options.
        Assert.Equal((RunMode.Gui, 0), (OptionParser.ParseAllOptions([]).Mode, OptionParser.ParseAllOptions([]).ParseErrors.Count));
        Assert.Empty(OptionParser.ParseAllOptions(["--mode=gui", "--prodLine=MCC"]).ParseErrors);
    }

    [Fact]
    public void EveryBadOptionIsReportedWithTheUsage()
    {
        // Each bad argument yields one error, in argument order. "headless" is a valid mode, so
        // only "batch" is reported. An empty value such as "--installationDir=" counts as
        // malformed.
        var opt = OptionParser.ParseAllOptions(["--mode=headless", "--mode=batch", "--out=xml", "--AdminMode=maybe", "--prodLine=abc", "--prodExtension=web",
            "--installationDir=", "--installationMode=old", "--colour=red", "--x"]);

        // The missing-options error lists all four setup options even though some were passed:
        // invalid values do not count as provided. The usage lines come after these ten.
        Assert.Equal(
        [
            "Invalid --mode (silent|gui|headless).",
            "Invalid --out (json).",
            "Invalid --AdminMode (true|false) || (yes|no).",
            "Invalid --prodLine (MCC|MCT).",
            "Invalid --prodExtension (WithWeb|WithoutWeb).",
            "Invalid argument (expected --key=value): --installationDir=",
            "Invalid --installationMode (check enum names).",
            "Unknown option '--colour'.",
            "Invalid argument (expected --key=value): --x",
            "Missing required options for non-GUI mode: --prodLine, --prodExtension, --installationDir, --installationMode",
        ], opt.ParseErrors.Take(10));
        Assert.Contains("Usage examples:", opt.ParseErrors);
    }
}

public class ConfigurationResolverTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance for each test, so each test saves the shipped file, and Dispose
    /// puts it back even if the test failed.
    /// </summary>
    private readonly string _shipped = File.ReadAllText(ConfigurationResolver.ConfigPath);

    public void Dispose() => File.WriteAllText(ConfigurationResolver.ConfigPath, _shipped);

    [Fact]
    public void CommandLineValuesWinOverConfigJson()
    {
        // "NEW" in the JSON parses to Neu. The command-line prodLine and installationDir override
        // the file, and the other fields come from it.
        File.WriteAllText(ConfigurationResolver.ConfigPath,
            @"{ ""productLine"": ""Mct"", ""productExtension"": ""WithWeb"", ""installationMode"": ""NEW"", ""installationDir"": ""/srv/pz"", ""adminMode"": true }");
        var opt = OptionParser.ParseAllOptions(["--prodLine=MCC", "--installationDir=/opt/pz"]);

        // Both resolvers must merge the same way.
        foreach (var config in new[] { ConfigurationResolver.ResolveEffective(opt), ConfigurationResolver.ResolveForGui(opt, false) })
        {
            Assert.Equal((ProductLine.Mcc, ProductExtension.WithWeb, InstallationMode.Neu, "/opt/pz", true),
                (config.ProductLine, config.ProductExtension, config.InstallationMode, config.InstallationDir, config.AdminMode));
        }
    }

    [Fact]
    public void BrokenOrMissingConfigGivesDefaultsButStopsTheWindow()
    {
        var opt = OptionParser.ParseAllOptions(["--installationMode=Update"]);
        File.WriteAllText(ConfigurationResolver.ConfigPath, @"{ ""installationMode"": ""Sometimes"" }");

        // The invalid enum makes ResolveEffective fall back to defaults (Mcc, empty directory)
        // while still taking Update from the command line. ResolveForGui, called with true, throws
        // instead.
        var effective = ConfigurationResolver.ResolveEffective(opt);
        Assert.Equal((ProductLine.Mcc, InstallationMode.Update, ""), (effective.ProductLine, effective.InstallationMode, effective.InstallationDir));
        Assert.Throws<JsonException>(() => ConfigurationResolver.ResolveForGui(opt, true));

        // A missing file behaves the same way: defaults for the effective options, and
        // FileNotFoundException for the window.
        File.Delete(ConfigurationResolver.ConfigPath);
        Assert.Equal(InstallationMode.Update, ConfigurationResolver.ResolveEffective(opt).InstallationMode);
        Assert.Throws<FileNotFoundException>(() => ConfigurationResolver.ResolveForGui(opt, true));
    }
}

public class ExitCodeRuleTests
{
    [Theory]
    [InlineData(true, 100, true, 100, CliExitCode.Success)]
    [InlineData(true, 100, true, 75, CliExitCode.Warning)]
    [InlineData(false, 100, true, 75, CliExitCode.Error)]
    public void ExitCodeFollowsTheWorstResult(bool firstPassed, int firstProgress, bool secondPassed, int secondProgress, CliExitCode expected)
    {
        // A row is Error if it did not pass and Warning if it passed below progress 100. The worst
        // row decides, so 100/75 gives Warning.
        var results = new[]
        {
            new RequirementCheckModel { Passed = firstPassed, Progress = firstProgress },
            new RequirementCheckModel { Passed = secondPassed, Progress = secondProgress }
        };

        Assert.Equal(expected, CheckExecutionService.ExitCodeFor(results));
    }
}
