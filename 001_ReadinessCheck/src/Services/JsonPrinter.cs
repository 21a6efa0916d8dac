/*
 * Turns checker results into flat CLI records and writes a run payload to standard output as
 * indented JSON.
 */
using System.Text.Json;
using ReadinessCheck.Checkers.Interface;
using ReadinessCheck.Models;

namespace ReadinessCheck.Services;

public static class JsonPrinter
{
    public static void PrintJsonResult(CliRunPayload payload)
    {
        var json = JsonSerializer.Serialize(payload, new JsonSerializerOptions { WriteIndented = true });
        Console.Out.WriteLine(json);
    }

    /// <summary>
    /// A null sequence yields null, not an empty list. A null checker becomes "&lt;unknown&gt;",
    /// and a null result reports not passed, progress 0 and an empty message.
    /// </summary>
    public static List<CliCheckerResult>? ToCliResults(IEnumerable<(IRequirementChecker Checker, RequirementCheckModel Result)>? results)
    {
        if (results == null) return null;

        var list = new List<CliCheckerResult>();
        foreach (var (checker, result) in results)
        {
            list.Add(new CliCheckerResult
            {
                name = checker?.Name ?? "<unknown>",
                passed = result?.Passed ?? false,
                progress = result?.Progress ?? 0,
                message = result?.Message ?? ""
            });
        }
        return list;
    }
}
