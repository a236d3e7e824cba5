namespace NextUIApp.Client;

public static class ClientInfo
{
    public const string Name = "NextUIApp.Client";
}
