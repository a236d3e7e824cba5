/*
 * Sends a prompt as one user message to the Claude messages API over a shared HttpClient and turns
 * the JSON reply into an AiResponse. Availability depends only on an API key in the environment,
 * and the key and base URL are both read again on every use. Non-success statuses and the caught
 * transport, timeout and JSON exceptions come back as failed responses instead of being thrown.
 */
using System.Text;
using System.Text.Json;

namespace Nx.AI;

/// <summary>
/// The Claude messages API, reached with ANTHROPIC_API_KEY at ANTHROPIC_BASE_URL (default the
/// public endpoint).
/// </summary>
internal sealed class ClaudeApiProvider : AiProviderBase
{
    private const string Model = "claude-sonnet-4-5";
    /// <summary>
    /// One client serves all instances and calls. After 120 seconds a request is cancelled, which
    /// surfaces as a TaskCanceledException that is caught below.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(120) };

    private static string? ApiKey => Environment.GetEnvironmentVariable("ANTHROPIC_API_KEY");

    public override string Name => "claude-api";
    public override bool IsAvailable => !string.IsNullOrWhiteSpace(ApiKey);
    public override string? UnavailableReason => IsAvailable ? null : "ANTHROPIC_API_KEY is not set";

    protected override async Task<AiResponse> CompleteAsync(string prompt)
    {
        var baseUrl = Environment.GetEnvironmentVariable("ANTHROPIC_BASE_URL");
        if (string.IsNullOrWhiteSpace(baseUrl)) baseUrl = "https://api.anthropic.com";
        var body = JsonSerializer.Serialize(new
        {
            model = Model,
            max_tokens = 4096,
            messages = new[] { new { role = "user", content = prompt } }
        });

        try
        {
            // Trimming a trailing slash keeps a single separator whether or not the base URL ends
            // in "/".
            using var request = new HttpRequestMessage(HttpMethod.Post, baseUrl.TrimEnd('/') + "/v1/messages")
            {
                Content = new StringContent(body, Encoding.UTF8, "application/json")
            };
            request.Headers.Add("x-api-key", ApiKey);
            request.Headers.Add("anthropic-version", "2023-06-01");
            using var response = await Http.SendAsync(request);
            var text = await response.Content.ReadAsStringAsync();
            if (!response.IsSuccessStatusCode)
            {
                // The body's error.message is preferred. When the body isn't JSON or lacks that
                // field, the raw body is shown instead.
                return AiResponse.Fail($"HTTP {(int)response.StatusCode}: {ReadErrorMessage(text) ?? text}");
            }

            using var document = JsonDocument.Parse(text);
            // Only content blocks of type text are joined, in order and with no separator; other
            // block types are skipped.
            var content = string.Concat(document.RootElement.GetProperty("content").EnumerateArray()
                .Where(item => item.TryGetProperty("type", out var type) && type.GetString() == "text")
                .Select(item => item.GetProperty("text").GetString()));
            var tokens = 0;
            if (document.RootElement.TryGetProperty("usage", out var usage))
            {
                // The token count is input plus output. With no usage object it stays 0.
                tokens = usage.GetProperty("input_tokens").GetInt32() + usage.GetProperty("output_tokens").GetInt32();
            }
            return AiResponse.Ok(content, tokens);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException or KeyNotFoundException or InvalidOperationException)
        {
            return AiResponse.Fail(ex.Message);
        }
    }

    private static string? ReadErrorMessage(string text)
    {
        try
        {
            using var document = JsonDocument.Parse(text);
            return document.RootElement.TryGetProperty("error", out var error) && error.TryGetProperty("message", out var message)
                ? message.GetString()
                : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
