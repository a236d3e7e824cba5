namespace Nx.Linting.Rules;

/// <summary>
/// Mirrors the NextUI agent-action attribute that NX010 looks for in sources; the rule takes the
/// property names from here.
/// </summary>
[AttributeUsage(AttributeTargets.Method)]
internal sealed class SxAgentActionAttribute : Attribute
{
    public string? Domain { get; set; }
    public string? Name { get; set; }
    public bool ReadOnly { get; set; }
    public bool RequiresPermission { get; set; }
}
