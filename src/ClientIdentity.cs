/*
 * Holds the agent's fixed identity strings (data and update folder names, run value name,
 * executable name, display name, window title) plus a beta flag that is always false.
 */
namespace Quasarel.Telemetry.Agent;

internal static class ClientIdentity
{
    public const string AppDataDirectoryName = "QUASAREL Telemetrie";
    public const string UpdateDirectoryName = "QuasarelFirmenTool";
    public const string RunValueName = "QUASAREL Telemetrie";
    public const string ExecutableName = "Quasarel.Telemetrie.exe";
    public const string DisplayName = "QUASAREL Pulse";
    public const string WindowTitle = "QUASAREL Pulse";

    public static bool IsBeta { get; } = false;
}
