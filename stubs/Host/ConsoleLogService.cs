// Stand-in for the host's log: writes each line with its level to standard error.
using SDM.Core.Abstractions;

namespace SDM.Host;

/// <summary>
/// Writes each log line, with its level, to standard error.
/// </summary>
public sealed class ConsoleLogService : ILogService
{
    public void Debug(string message) => Write("DEBUG", message);

    public void Info(string message) => Write("INFO", message);

    public void Warn(string message) => Write("WARN", message);

    public void Error(string message) => Write("ERROR", message);

    private static void Write(string level, string message) => Console.Error.WriteLine($"[{level}] {message}");
}
