/*
 * Describes one document by its path, with an optional title and summary.
 */
namespace Nx.Docs;

public class DocInfo
{
    public string Path { get; init; } = "";
    public string? Title { get; init; }
    public string? Summary { get; init; }

    /// <summary>
    /// Path docs/intro.md gives intro, which DisplayTitle shows when Title is null.
    /// </summary>
    public string Name => System.IO.Path.GetFileNameWithoutExtension(Path);
    public string DisplayTitle => Title ?? Name;
}
