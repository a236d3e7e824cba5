/*
 * One shared reporter whose Info, Warn and Error ignore their message; the private constructor
 * leaves Instance as the only one.
 */
namespace NextUI.Publish;

/// <summary>A reporter that drops every line.</summary>
public sealed class NullPublishReporter : IPublishReporter
{
    public static NullPublishReporter Instance { get; } = new();

    private NullPublishReporter()
    {
    }

    public void Info(string message)
    {
    }

    public void Warn(string message)
    {
    }

    public void Error(string message)
    {
    }
}
