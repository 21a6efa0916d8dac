/*
 * Turns command-line arguments into a CliOptions object and collects every problem as a message in
 * ParseErrors instead of throwing. The language is read first by LanguageArg over the whole array.
 * Each "--key=value" argument is then split and routed by its lower-cased key to a small parser
 * that sets fields on opt or opt.Setup. Four of those parsers also raise a local flag by ref,
 * which ValidateRequiredOptions checks once the loop ends, unless the mode is GUI. If any error
 * was collected, usage examples are appended after the errors.
 */
using ReadinessCheck.Models;

namespace ReadinessCheck.Services;

public static class OptionParser
{
    public static CliOptions ParseAllOptions(string[] args)
    {
        var opt = new CliOptions();
        // With no arguments the defaults come back untouched and the required-option check never
        // runs, so an empty command line produces no errors.
        if (args == null || args.Length == 0) return opt;

        // --lang=xx-XX
        var argLang = LanguageArg.Parse(args);
        // A blank or missing language result leaves the default Language in place; the loop below
        // skips "lang" so it is not reported as unknown.
        if (!string.IsNullOrWhiteSpace(argLang))
            opt.Language = argLang;

        // Check the needed required arguments for the task
        bool hasProdLine = false;
        bool hasProdExtension = false;
        bool hasInstallationDir = false;
        bool hasInstallationMode = false;

        foreach (var raw in args)
        {
            var arg = (raw ?? string.Empty).Trim();
            // Null entries become empty and are skipped; arguments without a leading "--" are
            // ignored silently rather than reported.
            if (arg.Length == 0 || !arg.StartsWith("--", StringComparison.Ordinal)) continue;

            string key, value;
            // A malformed argument has already been recorded as an error by the helper, so it is
            // only skipped here.
            if (!TryToSplitKeyAndValue(arg, opt.ParseErrors, out key, out value))
                continue;

            // Keys match case-insensitively, so --ProdLine and --prodline are the same option;
            // when a key repeats, a later valid value overwrites the earlier one.
            switch (key.ToLowerInvariant())
            {
                case "lang":
                    // already handled
                    break;

                case "mode":
                    ParseMode(value, opt);
                    break;

                case "out":
                    ParseOutput(value, opt);
                    break;

                case "adminmode":
                    ParseAdminMode(value, opt);
                    break;

                case "prodline":
                    ParseProdLine(value, opt, ref hasProdLine);
                    break;

                case "prodextension":
                    ParseProdExtension(value, opt, ref hasProdExtension);
                    break;

                case "installationdir":
                    ParseInstallationDir(value, opt, ref hasInstallationDir);
                    break;

                case "installationmode":
                    ParseInstallationMode(value, opt, ref hasInstallationMode);
                    break;

                default:
                    opt.ParseErrors.Add("Unknown option '--" + key + "'.");
                    break;
            }
        }

        // Runs after the whole loop, so argument order does not matter, even when --mode=gui comes
        // last.
        ValidateRequiredOptions(opt, hasProdLine, hasProdExtension, hasInstallationDir, hasInstallationMode);

        if (opt.ParseErrors.Count > 0)
        {
            // Add usage hint
            AppendUsageHint(opt.ParseErrors);
        }

        return opt;
    }

    /// <summary>
    /// Splits at the first '='. Position 2 or less rejects "--=x" and arguments with no '='
    /// (IndexOf gives -1); an '=' as the last character rejects an empty value. Example:
    /// "--out=json" has '=' at 5, giving key "out" and value "json". Further '=' signs stay in the
    /// value, and the value is trimmed before surrounding quotes are stripped.
    /// </summary>
    private static bool TryToSplitKeyAndValue(string arg, IList<string> errors, out string key, out string value)
    {
        key = value = string.Empty;
        var eqPos = arg.IndexOf('=');
        if (eqPos <= 2 || eqPos >= arg.Length - 1)
        {
            errors.Add("Invalid argument (expected --key=value): " + arg);
            return false; // invalid or no value
        }

        key = arg.Substring(2, eqPos - 2).Trim(); // skip "--"
        value = arg.Substring(eqPos + 1).Trim().Trim('"');
        return true;
    }

    /// <summary>
    /// Values must match exactly apart from case; an unknown value adds an error and leaves Mode at
    /// whatever it already held.
    /// </summary>
    private static void ParseMode(string val, CliOptions opt)
    {
        if (val.Equals("silent", StringComparison.OrdinalIgnoreCase))
        {
            opt.Mode = RunMode.Silent;
            return;
        }

        if (val.Equals("gui", StringComparison.OrdinalIgnoreCase))
        {
            opt.Mode = RunMode.Gui;
            return;
        }

        if (val.Equals("headless", StringComparison.OrdinalIgnoreCase))
        {
            opt.Mode = RunMode.Headless;
            return;
        }

        opt.ParseErrors.Add("Invalid --mode (silent|gui|headless).");
    }

    private static void ParseOutput(string val, CliOptions opt)
    {
        if (val.Equals("json", StringComparison.OrdinalIgnoreCase))
        {
            opt.Output = OutputFormat.Json;
            return;
        }

        opt.ParseErrors.Add("Invalid --out (json).");
    }


    /// <summary>
    /// Accepts true/yes and false/no in any case; anything else adds an error and leaves AdminMode
    /// unchanged.
    /// </summary>
    private static void ParseAdminMode(string val, CliOptions opt)
    {
        if (val.Equals("true", StringComparison.OrdinalIgnoreCase) || val.Equals("yes", StringComparison.OrdinalIgnoreCase))
        {
            opt.Setup.AdminMode = true;
            return;
        }

        if (val.Equals("false", StringComparison.OrdinalIgnoreCase) || val.Equals("no", StringComparison.OrdinalIgnoreCase))
        {
            opt.Setup.AdminMode = false;
            return;
        }
        
        opt.ParseErrors.Add("Invalid --AdminMode (true|false) || (yes|no).");
    }

    /// <summary>
    /// A valid value sets both the local flag used by the required check and ProdLineWasProvided in
    /// Setup; an invalid one changes neither.
    /// </summary>
    private static void ParseProdLine(string val, CliOptions opt, ref bool hasProdLine)
    {

        if (val.Equals("mcc", StringComparison.OrdinalIgnoreCase))
        {
            opt.Setup.ProdLine = ProductLine.Mcc;
            hasProdLine = opt.Setup.ProdLineWasProvided = true;
            return;
        }

        if (val.Equals("mct", StringComparison.OrdinalIgnoreCase))
        {
            opt.Setup.ProdLine = ProductLine.Mct;
            hasProdLine = opt.Setup.ProdLineWasProvided = true;
            return;
        }

        opt.ParseErrors.Add("Invalid --prodLine (MCC|MCT).");
    }

    private static void ParseProdExtension(string val, CliOptions opt, ref bool hasProdExtension)
    {
        if (val.Equals("withweb", StringComparison.OrdinalIgnoreCase))
        {
            opt.Setup.ProdExtension = ProductExtension.WithWeb;
            hasProdExtension = opt.Setup.ProdExtensionWasProvided = true;
            return;
        }

        if (val.Equals("withoutweb", StringComparison.OrdinalIgnoreCase))
        {
            opt.Setup.ProdExtension = ProductExtension.WithoutWeb;
            hasProdExtension = opt.Setup.ProdExtensionWasProvided = true;
            return;
        }

        opt.ParseErrors.Add("Invalid --prodExtension (WithWeb|WithoutWeb).");
        // An invalid value marks the extension as not provided in Setup, while ProdExtension keeps
        // the value it already held.
        opt.Setup.ProdExtensionWasProvided = false;
    }

    private static void ParseInstallationDir(string val, CliOptions opt, ref bool hasInstallationDir)
    {
        // Empty values are already rejected by the splitter, but a quoted blank such as "\" \""
        // survives as whitespace and is caught here.
        if (string.IsNullOrWhiteSpace(val))
        {
            opt.ParseErrors.Add("Invalid --installationDir (empty).");
            opt.Setup.InstallationDirWasProvided = false;
            return;
        }

        opt.Setup.InstallationDir = val.Trim();
        hasInstallationDir = opt.Setup.InstallationDirWasProvided = true;
    }

    private static void ParseInstallationMode(string val, CliOptions opt, ref bool hasInstallationMode)
    {
        // Both "neu" and "new" map to InstallationMode.Neu.
        if (val.Equals("neu", StringComparison.OrdinalIgnoreCase) || val.Equals("new", StringComparison.OrdinalIgnoreCase))
        {
            opt.Setup.InstallationMode = InstallationMode.Neu;
            hasInstallationMode = opt.Setup.InstallationModeWasProvided = true;
            return;
        }

        if (val.Equals("update", StringComparison.OrdinalIgnoreCase))
        {
            opt.Setup.InstallationMode = InstallationMode.Update;
            hasInstallationMode = opt.Setup.InstallationModeWasProvided = true;
            return;
        }
        
        opt.ParseErrors.Add("Invalid --installationMode (check enum names).");
        opt.Setup.InstallationModeWasProvided = false;
    }

    /// <summary>
    /// In GUI mode nothing is required; any other mode needs all four options with valid values.
    /// Example: --mode=headless --prodLine=MCC alone yields "Missing required options for non-GUI
    /// mode: --prodExtension, --installationDir, --installationMode".
    /// </summary>
    private static void ValidateRequiredOptions(
        CliOptions opt,
        bool hasProdLine,
        bool hasProdExtension,
        bool hasInstallationDir,
        bool hasInstallationMode)
    {
        // No GUI mode, need these arguments to run
        if (opt.Mode == RunMode.Gui) return;

        var missing = new List<string>();
        if (!hasProdLine) missing.Add("--prodLine");
        if (!hasProdExtension) missing.Add("--prodExtension");
        if (!hasInstallationDir) missing.Add("--installationDir");
        if (!hasInstallationMode) missing.Add("--installationMode");

        if (missing.Count > 0)
        {
            opt.ParseErrors.Add("Missing required options for non-GUI mode: " + string.Join(", ", missing));
        }
    }

    private static void AppendUsageHint(List<string> err)
    {
        // The empty entry separates the usage block from the error messages above it.
        err.Add("");
        err.Add("Usage examples:");
        err.Add("   GUI using config.json (no paramters):");
        err.Add("       ReadinessCheck.exe");
        err.Add("");
        err.Add("   Headless JSON run (all required options):");
        err.Add("       ReadinessCheck.exe --mode=headless --lang=en-GB --prodLine=MCC --prodExtension=WithWeb  --installationDir=\"D:\\PrinoZo_4\" --installationMode=Update --AdminMode=true --out=json");
        err.Add("");
    }
}
