using System.Net.Http.Json;
using System.Text.Json;

namespace EvviLix.Client;

// ---------------- server access ----------------

public sealed class EvviLixException : Exception
{
    public EvviLixException(string kind, string message) : base(message)
    {
        Kind = kind;
    }

    public string Kind { get; }
}

public static class Json
{
    /// <summary>
    /// Property names go out in snake_case and are read back case-insensitively, for both request
    /// bodies and responses.
    /// </summary>
    public static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        PropertyNameCaseInsensitive = true,
    };
}

public abstract class JsonApi
{
    protected JsonApi(HttpClient http)
    {
        Http = http;
    }

    protected HttpClient Http { get; }

    /// <summary>
    /// A failed status is turned into EvviLixException. The kind and message come from the
    /// server's JSON error body when one parses. Otherwise the kind is "internal" and the message
    /// is like "HTTP 404".
    /// </summary>
    protected static async Task<T> Read<T>(HttpResponseMessage r, CancellationToken ct = default)
    {
        if (!r.IsSuccessStatusCode)
        {
            ErrorBody? error = null;
            try
            {
                error = await r.Content.ReadFromJsonAsync<ErrorBody>(Json.Options, ct);
            }
            catch
            {
                // not a JSON error body; fall back to the status code
            }
            throw new EvviLixException(error?.Kind ?? "internal", error?.Message ?? $"HTTP {(int)r.StatusCode}");
        }
        return (await r.Content.ReadFromJsonAsync<T>(Json.Options, ct))!;
    }

    protected virtual async Task<T> Get<T>(string path, CancellationToken ct = default)
    {
        try
        {
            // Transport failures such as a refused connection become kind "unreachable", so
            // callers catch one exception type. Cancellation and timeouts are not
            // HttpRequestException and pass through unchanged.
            return await Read<T>(await Http.GetAsync(path, ct), ct);
        }
        catch (HttpRequestException ex)
        {
            throw new EvviLixException("unreachable", ex.Message);
        }
    }

    protected virtual async Task<T> Post<T>(string path, object body, CancellationToken ct = default)
    {
        try
        {
            return await Read<T>(await Http.PostAsJsonAsync(path, body, Json.Options, ct), ct);
        }
        catch (HttpRequestException ex)
        {
            throw new EvviLixException("unreachable", ex.Message);
        }
    }

    protected static string E(string s) => Uri.EscapeDataString(s);
}

/// <summary>The server's error reply: <c>{"kind","message"}</c>.</summary>
public sealed record ErrorBody(string Kind, string Message);

/// <summary>Adds the session ticket to every request as <c>Authorization: Bearer</c>.</summary>
public sealed class TicketHandler : DelegatingHandler
{
    public TicketHandler(HttpMessageHandler inner) : base(inner) { }

    /// <summary>Null until a login or resume.</summary>
    public string? Ticket { get; set; }

    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        if (Ticket != null)
            request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", Ticket);
        return base.SendAsync(request, ct);
    }
}
