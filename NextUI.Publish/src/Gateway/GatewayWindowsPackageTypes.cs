namespace NextUI.Publish.Gateway;

/// <summary>
/// Tipos permitidos para el empaquetado Windows desde NextUI.Publish.
/// </summary>
public static class GatewayWindowsPackageTypes
{
    /// <summary>Entrega portable.</summary>
    public const string Portable = "portable";

    /// <summary>Paquete MSIX.</summary>
    public const string Msix = "msix";
}
