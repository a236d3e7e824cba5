namespace NextUI.Publish.Gateway;

/// <summary>
/// Textos por defecto del manifiesto de release Gateway detached.
/// </summary>
public static class GatewayProductReleaseManifestDefaults
{
    /// <summary>Identificador del producto emparejado.</summary>
    public const string Product = "nextui-gateway";

    /// <summary>Versión de referencia del manifiesto.</summary>
    public const string Version = "1.0.0";

    /// <summary>Canal de publicación.</summary>
    public const string Channel = "dev";
}
