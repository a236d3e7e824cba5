/*
 * Enums for platform, destination and architecture; destination names become lower-case output
 * folder names.
 */
namespace NextUI.Publish.Model;

public enum AppPlatform
{
    Ios,
    Android,
    MacCatalyst,
    Windows
}

public enum PublishDestinationKind
{
    Local,
    Store,
    Device,
    Simulator
}

public enum AppArchitecture
{
    X64,
    Arm64,
    Arm
}
