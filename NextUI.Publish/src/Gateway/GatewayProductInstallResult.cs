/*
 * Immutable record carrying one string path, compared by value for equality.
 */
namespace NextUI.Publish.Gateway;

public sealed record GatewayProductInstallResult(string InstalledAppPath);
