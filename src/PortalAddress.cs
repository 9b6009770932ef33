/*
 * The one portal setting: the environment variable QUASAREL_PORTAL_URL, read once, points the
 * upload client, the Discord sign-in and the update check at another portal. When it is unset,
 * each caller keeps the address it names.
 */
namespace Quasarel.Telemetry.Agent;

internal static class PortalAddress
{
    private static readonly string? ConfiguredAddress = Environment.GetEnvironmentVariable("QUASAREL_PORTAL_URL");

    /// <summary>
    /// The result always ends with "/", so relative paths such as "api/pair" keep the whole base.
    /// </summary>
    public static Uri Resolve(string defaultAddress)
        => new(string.IsNullOrWhiteSpace(ConfiguredAddress) ? defaultAddress : ConfiguredAddress.TrimEnd('/') + "/");
}
