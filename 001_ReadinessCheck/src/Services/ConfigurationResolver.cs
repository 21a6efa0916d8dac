using System.Text.Json;
using System.Text.Json.Serialization;
using NLog;
using ReadinessCheck.Models;
using ReadinessCheck.Services.Interface;

namespace ReadinessCheck.Services;

/// <summary>
/// Joins config.json (beside the program) and the command line: a value given on the command line wins.
/// </summary>
public static class ConfigurationResolver
{
    private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        PropertyNameCaseInsensitive = true,
        Converters = { new JsonStringEnumConverter<ProductLine>(), new JsonStringEnumConverter<ProductExtension>() }
    };

    public static string ConfigPath => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "config.json");

    /// <summary>Each value from the command line where given, else from config.json, else the default. Never throws.</summary>
    public static IConfigurationService ResolveEffective(CliOptions opt)
    {
        var model = new ConfigurationModel();
        try
        {
            if (File.Exists(ConfigPath))
                model = Load();
        }
        catch (Exception ex)
        {
            Logger.Warn(ex, "[CONFIG] config.json could not be read, defaults are used.");
        }

        return new ConfigurationService(ApplyCommandLine(model, opt));
    }

    /// <summary>config.json with the command-line values where given; throws when config.json is missing or invalid.</summary>
    public static IConfigurationService ResolveForGui(CliOptions opt, bool modeFromCli)
    {
        Logger.Info("[CONFIG] Resolving configuration for the UI (mode from command line: {0})", modeFromCli);
        return new ConfigurationService(ApplyCommandLine(Load(), opt));
    }

    private static ConfigurationModel Load()
    {
        var model = JsonSerializer.Deserialize<ConfigurationModel>(File.ReadAllText(ConfigPath), JsonOptions);
        return model ?? throw new InvalidDataException("config.json holds no configuration.");
    }

    private static ConfigurationModel ApplyCommandLine(ConfigurationModel model, CliOptions opt)
    {
        var setup = opt.Setup;
        if (setup.ProdLineWasProvided) model.ProductLine = setup.ProdLine;
        if (setup.ProdExtensionWasProvided) model.ProductExtension = setup.ProdExtension;
        if (setup.InstallationModeWasProvided) model.InstallationMode = setup.InstallationMode;
        if (setup.InstallationDirWasProvided) model.InstallationDir = setup.InstallationDir ?? string.Empty;
        if (setup.AdminMode) model.AdminMode = true;
        return model;
    }
}
