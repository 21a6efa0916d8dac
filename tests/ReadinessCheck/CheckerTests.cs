/*
 * Tests ReadinessCheck checkers and services against real inputs: HKLM registry values set through
 * TestRegistry, files in temporary folders, an applicationHost.config found through the windir
 * variable, and running processes. Each checker runs synchronously, and its Passed flag, Progress
 * and Message are compared with exact values, so message texts and progress steps are fixed here.
 */
using Microsoft.Win32;
using global::ReadinessCheck.Checkers;
using global::ReadinessCheck.Helper;
using global::ReadinessCheck.Models;
using global::ReadinessCheck.Services;
using Xunit;

namespace ProofsAndAlgorithms.Tests.ReadinessCheck;

/// <summary>Registry values under HKLM (Mono keeps them in /etc/mono/registry), removed afterwards.</summary>
public sealed class TestRegistry : IDisposable
{
    /// <summary>
    /// Records every subkey that Set touched. Dispose deletes each whole subkey tree, including
    /// anything it held before the test. The false argument stops a key listed twice, and so
    /// already gone, from throwing.
    /// </summary>
    private readonly List<string> _keys = [];

    public void Set(string subKey, string name, object value)
    {
        using var key = Registry.LocalMachine.CreateSubKey(subKey);
        key.SetValue(name, value);
        _keys.Add(subKey);
    }

    public void Dispose()
    {
        foreach (var subKey in _keys) Registry.LocalMachine.DeleteSubKeyTree(subKey, false);
    }
}

public class RegistryInputTests
{
    /// <summary>
    /// Blocks on the task so that the tests can stay synchronous.
    /// </summary>
    private static RequirementCheckModel Check(global::ReadinessCheck.Checkers.Interface.IRequirementChecker checker) => checker.CheckAsync().GetAwaiter().GetResult();

    [Fact]
    public void RegistryEntryLooksForTheBasisPfadOfTheProductLine()
    {
        using var folder = new TempFolder();
        using var registry = new TestRegistry();
        // Per the cases below, this key belongs to ProductLine.Mcc; Mct finds no entry.
        registry.Set(@"SOFTWARE\Omikron\PrinoZo 4", "BasisPfad", folder.Path);
        var service = new PrinoZoRegistryService();

        // The trailing "/" still matches the stored path. Any other path gives progress 75 and a
        // message naming that path.
        var matching = Check(new RegistryEntryChecker(service, ProductLine.Mcc, InstallationMode.Update, folder.Path + "/"));
        var other = Check(new RegistryEntryChecker(service, ProductLine.Mcc, InstallationMode.Update, "/srv/elsewhere"));
        var otherLine = Check(new RegistryEntryChecker(service, ProductLine.Mct, InstallationMode.Update, ""));
        var newInstall = Check(new RegistryEntryChecker(service, ProductLine.Mct, InstallationMode.Neu, ""));

        // A missing entry still passes for an update, at progress 75. A new installation (Neu)
        // passes at 100 without any entry.
        Assert.Equal((true, 100), (matching.Passed, matching.Progress));
        Assert.StartsWith($"BasisPfad {folder.Path} found in the registry", matching.Message);
        Assert.EndsWith(@"\SOFTWARE\Omikron\PrinoZo 4\BasisPfad).", matching.Message);
        Assert.Equal((true, 75, "No registry entry was found for /srv/elsewhere: an update is not possible there."), (other.Passed, other.Progress, other.Message));
        Assert.Equal((true, 75, "No registry entry was found: an update is not possible."), (otherLine.Passed, otherLine.Progress, otherLine.Message));
        Assert.Equal((true, 100), (newInstall.Passed, newInstall.Progress));
    }

    [Theory]
    [InlineData(528040, true, ".NET Framework 4.8 or later is installed (release 528040).")]
    [InlineData(461808, false, ".NET Framework 4.8 is not installed (release 461808 found).")]
    [InlineData(null, false, @"The registry key was not found at HKLM\SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full.")]
    public void DotNetFrameworkNeedsRelease528040(int? release, bool passed, string message)
    {
        using var registry = new TestRegistry();
        // The two values only bracket the required release: 528040 passes and 461808 fails. With
        // no key at all, the message names the key's path.
        if (release != null) registry.Set(@"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full", "Release", release.Value);

        var result = Check(new DotNetFrameworkChecker());

        Assert.Equal((passed, message), (result.Passed, result.Message));
    }

    [Theory]
    [InlineData("10.0.12", true, 100)]
    [InlineData("10.0.3", true, 75)]
    [InlineData("9.0.8", false, 0)]
    [InlineData(null, false, 0)]
    public void HostingBundleNeedsVersion10(string? version, bool passed, int progress)
    {
        const string uninstall = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\ReadinessCheckTestHosting";
        using var registry = new TestRegistry();
        // The checker is given a fake Uninstall entry. Version 10.0.12 passes at 100, 10.0.3
        // passes at 75, and 9.0.8 or no entry at all fails at 0.
        if (version != null)
        {
            registry.Set(uninstall, "DisplayName", "Microsoft ASP.NET Core " + version + " - Hosting Bundle");
            registry.Set(uninstall, "DisplayVersion", version);
        }

        var result = Check(new DotNetHostingBundleChecker());

        Assert.Equal((passed, progress), (result.Passed, result.Progress));
    }
}

public class DiskAndModuleInputTests
{
    private static RequirementCheckModel Check(global::ReadinessCheck.Checkers.Interface.IRequirementChecker checker) => checker.CheckAsync().GetAwaiter().GetResult();

    [Fact]
    public void DiskSpaceMeasuresTheDriveOfTheInstallationFolder()
    {
        using var folder = new TempFolder();
        File.WriteAllBytes(folder.File("data.bin"), new byte[4096]);
        var missing = Path.Combine(folder.Path, "missing");

        // Null is passed for the second dependency. An update checks the existing folder. A
        // missing folder fails at progress 10 for an update but passes for a new installation,
        // which reports the drive instead.
        var update = Check(new DiskSpaceChecker(new ObservableInstallPathService(folder.Path), null, InstallationMode.Update));
        var gone = Check(new DiskSpaceChecker(new ObservableInstallPathService(missing), null, InstallationMode.Update));
        var fresh = Check(new DiskSpaceChecker(new ObservableInstallPathService(missing), null, InstallationMode.Neu));

        Assert.True(update.Passed);
        Assert.EndsWith("Installation folder: " + folder.Path, update.Message);
        Assert.Equal((false, 10, "The installation directory was not found."), (gone.Passed, gone.Progress, gone.Message));
        Assert.True(fresh.Passed);
        // The expected drive "/" holds where paths are rooted at /, as under mono away from
        // Windows.
        Assert.EndsWith("New installation on drive /", fresh.Message);
    }

    [Fact]
    public void AspNetCoreModuleComesFromApplicationHostConfig()
    {
        using var windir = new TempFolder();
        var configFolder = Path.Combine(windir.Path, "system32", "inetsrv", "config");
        var module = windir.File("aspnetcorev2.dll", "module");
        var saved = Environment.GetEnvironmentVariable("windir");
        // windir makes the ServerManager stub read applicationHost.config from
        // system32/inetsrv/config below this folder. The passing case shows that %windir% in an
        // image path is expanded to the same folder.
        Environment.SetEnvironmentVariable("windir", windir.Path);
        try
        {
            // The config folder does not exist yet, so loading the file fails, and the checker
            // reports this as a failure at progress 0 instead of throwing.
            var missingFile = Check(new DotNetCoreModuleV2Checker());

            Directory.CreateDirectory(configFolder);
            void Modules(string globalModules) => File.WriteAllText(Path.Combine(configFolder, "applicationHost.config"),
                "<configuration><system.webServer><globalModules>" + globalModules + "</globalModules><modules /></system.webServer></configuration>");

            Modules(@"<add name=""AspNetCoreModuleV2"" image=""%windir%/aspnetcorev2.dll"" />");
            var registered = Check(new DotNetCoreModuleV2Checker());
            // The module is still listed, but its image file does not exist. The expected message
            // still says it is not registered, so a missing DLL counts as a missing registration.
            Modules(@"<add name=""AspNetCoreModuleV2"" image=""%windir%/gone.dll"" /><add name=""Other"" />");
            var imageMissing = Check(new DotNetCoreModuleV2Checker());

            Assert.Equal((false, 0), (missingFile.Passed, missingFile.Progress));
            Assert.Equal((true, 100, "AspNetCoreModuleV2 is registered and its DLL is present."), (registered.Passed, registered.Progress, registered.Message));
            Assert.Equal((false, "AspNetCoreModuleV2 is not registered in IIS."), (imageMissing.Passed, imageMissing.Message));
            Assert.True(File.Exists(module));
        }
        finally
        {
            // Restores windir even when an assert fails, because the variable applies to the whole
            // test process.
            Environment.SetEnvironmentVariable("windir", saved);
        }
    }
}

public class FolderAndProcessRuleTests
{
    [Fact]
    public void FolderValidationFindsTheProductByItsDatabaseProgram()
    {
        using var client = new TempFolder();
        using var terminal = new TempFolder();
        using var empty = new TempFolder();
        // Only the database program identifies the product: mcc_db.exe gives PrinoZo Client and
        // mct_db.exe gives PrinoZo Terminal.
        client.File("mcc_db.exe", "");
        terminal.File("mct_db.exe", "");
        var validator = new FolderValidatorPrinozoService();

        Assert.Equal((true, "PrinoZo Client"), (validator.DetectAndValidate(client.Path).IsValid, validator.DetectAndValidate(client.Path).ProductName));
        Assert.Equal("PrinoZo Terminal", validator.DetectAndValidate(terminal.Path).ProductName);
        // Validating an empty folder against the transfer profile lists mct_db.exe as its only
        // missing file. A folder that does not exist reports "<root-missing>" as its missing
        // directory.
        var none = validator.Validate(empty.Path, new PrinoZoTransferFolder());
        Assert.False(none.IsValid);
        Assert.Equal(["mct_db.exe"], none.MissingFiles);
        Assert.Equal(["<root-missing>"], validator.DetectAndValidate(Path.Combine(empty.Path, "gone")).MissingDirectories);
    }

    [Theory]
    [InlineData("mcc_db", "PrinoZo 4 is running.")]
    [InlineData("mct_db", "PrinoZo Transfer is running.")]
    [InlineData("PrinoZoClient", "These processes must be closed before you continue: PrinoZoClient")]
    public void RunningPrinoZoProcessesStopThePreChecks(string processName, string message)
    {
        var opt = OptionParser.ParseAllOptions(["--mode=headless"]);
        Assert.Equal(CliExitCode.Success, new PreRunChecksService().PreFormChecks(opt).ExitCode);

        // The same options gave Success before this point, so the Error below comes from the
        // started process alone. That process is disposed when the method ends.
        using var running = FakeProcess.Start(processName);
        var decision = new PreRunChecksService().PreFormChecks(opt);

        // A running process gives Error and asks for the UI with the OpenServices action. mcc_db
        // and mct_db get product messages, while other names are listed as processes to close.
        Assert.Equal((CliExitCode.Error, true, "OpenServices"), (decision.ExitCode, decision.OpenUi, decision.RequiredAction));
        Assert.StartsWith(message, decision.Message);
    }

    /// <summary>
    /// sleep 10 cannot finish within 500 ms, so StartProcess returns false instead of waiting.
    /// </summary>
    [Fact]
    public void ElevatedProgramThatDoesNotEndInTimeIsGivenUp() =>
        Assert.False(ElevationHelper.StartProcess("sleep", "10", true, 500, out _, out _, out _));
}
