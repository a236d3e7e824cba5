namespace NextUI.Publish;

/// <summary>Receives the progress lines of a publish job.</summary>
public interface IPublishReporter
{
    void Info(string message);
    void Warn(string message);
    void Error(string message);
}
