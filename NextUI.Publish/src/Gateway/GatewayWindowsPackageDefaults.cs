namespace NextUI.Publish.Gateway;

/// <summary>
/// Identidad por defecto del paquete Windows Gateway.
/// </summary>
public static class GatewayWindowsPackageDefaults
{
    /// <summary>Nombre lógico del paquete (MSIX <c>Identity/@Name</c>).</summary>
    public const string IdentityName = "dev.nextui.gateway";

    /// <summary>CN del certificado de firma por defecto.</summary>
    public const string Publisher = "CN=NextUI Gateway";

    /// <summary>Publisher mostrado en MSIX.</summary>
    public const string PublisherDisplayName = "NextUI";

    /// <summary>Versión base del paquete (x.y.z.0).</summary>
    public const string Version = "1.0.0.0";
}
