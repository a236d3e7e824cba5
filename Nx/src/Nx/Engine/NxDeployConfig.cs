/*
 * Declares the shapes that nx.json deployTargets entries bind to through System.Text.Json. A
 * target holds environments by name; each environment holds hosts plus optional Docker Compose and
 * proxy settings, and the proxy settings reuse the same host type. Property initializers act as
 * defaults when a key is absent from the JSON, and WhenWritingNull keeps unset optional values out
 * of JSON that is written back. The classes only carry data; nothing in them reads or checks it.
 */
using System.Text.Json.Serialization;

namespace Nx.Engine;

/// <summary>One entry of nx.json deployTargets: what to deploy and its environments.</summary>
public sealed class NxDeployTarget
{
    /// <summary>
    /// Falls back to "aspnet-service" when the entry has no kind key.
    /// </summary>
    [JsonPropertyName("kind")]
    public string Kind { get; set; } = "aspnet-service";

    /// <summary>
    /// Nullable and left out on write when unset, so a written entry has no "displayName": null.
    /// </summary>
    [JsonPropertyName("displayName")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? DisplayName { get; set; }

    /// <summary>
    /// Starts as an empty string rather than null when the key is absent, so readers get "" for a
    /// missing project.
    /// </summary>
    [JsonPropertyName("project")]
    public string ProjectPath { get; set; } = "";

    /// <summary>Relative to the repository root.</summary>
    [JsonPropertyName("artifactRoot")]
    public string ArtifactRoot { get; set; } = "artifacts/deploy";

    /// <summary>
    /// Stays null when absent; nothing here checks that it matches a key of Environments.
    /// </summary>
    [JsonPropertyName("defaultEnvironment")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? DefaultEnvironment { get; set; }

    /// <summary>
    /// Keyed by the environment name as written in the JSON object; the default comparer makes
    /// lookups case-sensitive, so "Prod" and "prod" are different environments.
    /// </summary>
    [JsonPropertyName("environments")]
    public Dictionary<string, NxDeployEnvironment> Environments { get; set; } = new();
}

/// <summary>
/// Settings for one named environment of a target; strings default to usable values and lists to
/// empty.
/// </summary>
public sealed class NxDeployEnvironment
{
    /// <summary>ssh or local.</summary>
    [JsonPropertyName("transport")]
    public string Transport { get; set; } = "ssh";

    /// <summary>
    /// Empty by default, so a missing hosts key gives an empty list rather than null.
    /// </summary>
    [JsonPropertyName("hosts")]
    public List<NxDeployHost> Hosts { get; set; } = [];

    /// <summary>
    /// Empty when absent, like ProjectPath.
    /// </summary>
    [JsonPropertyName("appRoot")]
    public string AppRoot { get; set; } = "";

    /// <summary>
    /// Build configuration, "Release" unless the environment names another.
    /// </summary>
    [JsonPropertyName("configuration")]
    public string Configuration { get; set; } = "Release";

    /// <summary>
    /// This and the next two URLs are optional and omitted on write when null.
    /// </summary>
    [JsonPropertyName("publicOrigin")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? PublicOrigin { get; set; }

    [JsonPropertyName("listenUrl")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? ListenUrl { get; set; }

    [JsonPropertyName("healthCheckUrl")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? HealthCheckUrl { get; set; }

    /// <summary>
    /// Null unless a docker block is present.
    /// </summary>
    [JsonPropertyName("docker")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public NxDeployDockerComposeConfig? Docker { get; set; }

    /// <summary>
    /// Null unless a proxy block is present.
    /// </summary>
    [JsonPropertyName("proxy")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public NxDeployProxyConfig? Proxy { get; set; }

    /// <summary>The systemd unit of a service deploy; the target name when not set.</summary>
    [JsonPropertyName("serviceName")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? ServiceName { get; set; }
}

/// <summary>
/// One machine to reach; shared by environment hosts and proxy hosts.
/// </summary>
public sealed class NxDeployHost
{
    /// <summary>
    /// Empty string when the key is absent.
    /// </summary>
    [JsonPropertyName("host")]
    public string Host { get; set; } = "";

    /// <summary>
    /// Optional; null means the entry sets no user.
    /// </summary>
    [JsonPropertyName("user")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? User { get; set; }

    /// <summary>
    /// A nullable int, so an absent port stays null and is not confused with 0.
    /// </summary>
    [JsonPropertyName("port")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? Port { get; set; }

    /// <summary>A Linux label such as debian or ubuntu.</summary>
    [JsonPropertyName("os")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? OperatingSystem { get; set; }
}

/// <summary>
/// Docker Compose settings; every list defaults to empty and every plain string to a fixed name.
/// </summary>
public sealed class NxDeployDockerComposeConfig
{
    [JsonPropertyName("image")]
    public string Image { get; set; } = "";

    /// <summary>
    /// Empty unless the config lists files.
    /// </summary>
    [JsonPropertyName("composeFiles")]
    public List<string> ComposeFiles { get; set; } = [];

    [JsonPropertyName("packageComposeFiles")]
    public List<string> PackageComposeFiles { get; set; } = [];

    [JsonPropertyName("supportFiles")]
    public List<string> SupportFiles { get; set; } = [];

    [JsonPropertyName("preBuildCommands")]
    public List<string> PreBuildCommands { get; set; } = [];

    [JsonPropertyName("ensureWritableDirectories")]
    public List<string> EnsureWritableDirectories { get; set; } = [];

    [JsonPropertyName("recreateServices")]
    public List<string> RecreateServices { get; set; } = [];

    /// <summary>
    /// The service name defaults to "web", the release folder to "releases" and the link to
    /// "current".
    /// </summary>
    [JsonPropertyName("webService")]
    public string WebService { get; set; } = "web";

    [JsonPropertyName("releaseDirectory")]
    public string ReleaseDirectory { get; set; } = "releases";

    [JsonPropertyName("currentLink")]
    public string CurrentLink { get; set; } = "current";

    /// <summary>
    /// The build context defaults to "." and the file to "Dockerfile".
    /// </summary>
    [JsonPropertyName("context")]
    public string Context { get; set; } = ".";

    [JsonPropertyName("dockerfile")]
    public string Dockerfile { get; set; } = "Dockerfile";

    /// <summary>
    /// Optional; null when absent and omitted on write.
    /// </summary>
    [JsonPropertyName("platform")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Platform { get; set; }

    [JsonPropertyName("defaultStrategy")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? DefaultStrategy { get; set; }

    /// <summary>
    /// A plain bool, so it is false when absent and is always written.
    /// </summary>
    [JsonPropertyName("useSudo")]
    public bool UseSudo { get; set; }
}

/// <summary>
/// Proxy settings; Kind defaults to "nginx" and every path and command is optional.
/// </summary>
public sealed class NxDeployProxyConfig
{
    [JsonPropertyName("kind")]
    public string Kind { get; set; } = "nginx";

    /// <summary>
    /// Empty by default; uses the same host type as environments.
    /// </summary>
    [JsonPropertyName("hosts")]
    public List<NxDeployHost> Hosts { get; set; } = [];

    [JsonPropertyName("serverName")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? ServerName { get; set; }

    [JsonPropertyName("upstreamUrl")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? UpstreamUrl { get; set; }

    [JsonPropertyName("configPath")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? ConfigPath { get; set; }

    [JsonPropertyName("tlsCertificatePath")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? TlsCertificatePath { get; set; }

    [JsonPropertyName("tlsCertificateKeyPath")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? TlsCertificateKeyPath { get; set; }

    [JsonPropertyName("tlsOptionsIncludePath")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? TlsOptionsIncludePath { get; set; }

    [JsonPropertyName("tlsDhParamPath")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? TlsDhParamPath { get; set; }

    [JsonPropertyName("statusCommand")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? StatusCommand { get; set; }

    [JsonPropertyName("testCommand")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? TestCommand { get; set; }

    [JsonPropertyName("reloadCommand")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? ReloadCommand { get; set; }

    /// <summary>
    /// Header name to value; an empty map when the key is absent.
    /// </summary>
    [JsonPropertyName("proxySetHeaders")]
    public Dictionary<string, string> ProxySetHeaders { get; set; } = new();

    /// <summary>
    /// False when absent, as in the Docker block.
    /// </summary>
    [JsonPropertyName("useSudo")]
    public bool UseSudo { get; set; }
}
