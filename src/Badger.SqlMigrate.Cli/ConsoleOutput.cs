using System.Text.Json;
using System.Text.Json.Serialization;
using Badger.SqlMigrate.Core.Engine;

namespace Badger.SqlMigrate.Cli;

/// <summary>
/// What bsm prints. With --json, messages go to stderr so stdout holds only the JSON document.
/// Colors are dropped with --no-color, NO_COLOR, or when the output is redirected.
/// </summary>
public sealed class ConsoleOutput : IMigrationLog
{
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase) },
    };

    private readonly bool verbose;
    private readonly bool color;

    public ConsoleOutput(bool json, bool verbose, bool noColor)
    {
        Json = json;
        this.verbose = verbose;
        color = !noColor && string.IsNullOrEmpty(Environment.GetEnvironmentVariable("NO_COLOR")) && !Console.IsOutputRedirected && !Console.IsErrorRedirected;
    }

    public bool Json { get; }

    private TextWriter Messages => Json ? Console.Error : Console.Out;

    public void Error(string message) => Console.Error.WriteLine(Paint("error: ", "\x1b[31m") + message);

    public void Warn(string message) => Console.Error.WriteLine(Paint("warning: ", "\x1b[33m") + message);

    public void Success(string message) => Messages.WriteLine(Paint(message, "\x1b[32m"));

    public void Info(string message) => Messages.WriteLine(message);

    public void Muted(string message) => Messages.WriteLine(Paint(message, "\x1b[90m"));

    public void Highlight(string message) => Messages.WriteLine(Paint(message, "\x1b[1m"));

    public void Detail(string message)
    {
        if (verbose) Messages.WriteLine(Paint(message, "\x1b[90m"));
    }

    public void Line(string label, string value) => Messages.WriteLine(Paint((label + ":").PadRight(16), "\x1b[90m") + value);

    public string Paint(string text, string ansiColor) => color && text.Length > 0 ? ansiColor + text + "\x1b[0m" : text;

    public void WriteJson(object value) => Console.Out.WriteLine(JsonSerializer.Serialize(value, JsonOptions));
}
