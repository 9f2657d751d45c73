using System.IO;
using System.Reflection;

namespace EndGrainDesigner.App;

/// <summary>
/// Identifies the running build from the assembly and the process; "unknown" where nothing says.
/// </summary>
public static class BuildIdentity
{
    private static readonly Assembly Assembly = typeof(BuildIdentity).Assembly;

    private static string? InformationalVersion => Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;

    public static string BuildId => InformationalVersion?.Split('+')[0] ?? Assembly.GetName().Version?.ToString() ?? "unknown";

    /// <summary>
    /// The SDK appends the source revision to the informational version after a '+'.
    /// </summary>
    public static string CommitHash => InformationalVersion?.Split('+') is [_, var hash, ..] && hash.Length > 0 ? hash : "unknown";

    public static string BuildTimestamp => File.Exists(Assembly.Location) ? File.GetLastWriteTime(Assembly.Location).ToString("yyyy-MM-dd HH:mm") : "unknown";

    public static string ExecutablePath => Environment.ProcessPath ?? "unknown";
}
