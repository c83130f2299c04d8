/*
 * Posts login or signup credentials as JSON to the auth server and turns every outcome into a
 * result record instead of throwing. Both calls share one HttpClient with a 10-second timeout and
 * the trimmed base URL. Each response body is parsed once, then read for the success fields or
 * passed to ErrorFrom for a readable message. Any exception is caught and reported through
 * Unreachable.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;

namespace GClient.Networking;

public sealed class AuthService
{
    private readonly HttpClient _http;
    private readonly string _baseUrl;

    public AuthService(string baseUrl)
    {
        _baseUrl = baseUrl.TrimEnd('/');
        _http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
    }

    public async Task<AuthLoginResult> LoginAsync(string email, string password, CancellationToken ct = default)
    {
        try
        {
            using var response = await _http.PostAsJsonAsync(
                $"{_baseUrl}/api/login", new { email, password }, ct);

            // The body is parsed before the status check so that error responses can supply their
            // own message; a body that is not JSON yields null here.
            using var body = await ParseBodyAsync(response, ct);

            if (!response.IsSuccessStatusCode)
            {
                return new AuthLoginResult(false, ErrorFrom(body, response), "", "", 0);
            }

            // A null body or a missing "token", "accountName" or "expiresAt" property throws here,
            // and the catch below then reports it as an unreachable-server message.
            var root = body!.RootElement;
            return new AuthLoginResult(true, "",
                root.GetProperty("token").GetString() ?? "",
                root.GetProperty("accountName").GetString() ?? "",
                root.GetProperty("expiresAt").GetInt64());
        }
        catch (Exception ex)
        {
            return new AuthLoginResult(false, Unreachable(ex), "", "", 0);
        }
    }

    public async Task<AuthSignupResult> SignupAsync(
        string email, string accountName, string password, CancellationToken ct = default)
    {
        try
        {
            using var response = await _http.PostAsJsonAsync(
                $"{_baseUrl}/api/signup", new { email, accountName, password }, ct);

            using var body = await ParseBodyAsync(response, ct);

            if (!response.IsSuccessStatusCode)
            {
                return new AuthSignupResult(false, ErrorFrom(body, response), "");
            }

            var root = body!.RootElement;
            return new AuthSignupResult(true, "",
                root.GetProperty("accountName").GetString() ?? "");
        }
        catch (Exception ex)
        {
            return new AuthSignupResult(false, Unreachable(ex), "");
        }
    }

    private static async Task<JsonDocument?> ParseBodyAsync(
        HttpResponseMessage response, CancellationToken ct)
    {
        try
        {
            return await JsonDocument.ParseAsync(await response.Content.ReadAsStreamAsync(ct), cancellationToken: ct);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private static string ErrorFrom(JsonDocument? body, HttpResponseMessage response)
    {
        if (body != null && body.RootElement.ValueKind == JsonValueKind.Object)
        {
            var root = body.RootElement;

            // Messages are chosen in order: a non-empty "details" array joined one entry per line,
            // then a non-empty "error" string, then a text built from the status code alone, with
            // 429 getting a wait hint.
            if (root.TryGetProperty("details", out var details) && details.ValueKind == JsonValueKind.Array && details.GetArrayLength() > 0)
            {
                var lines = new string[details.GetArrayLength()];
                for (int i = 0; i < lines.Length; i++)
                {
                    lines[i] = details[i].GetString() ?? "";
                }

                return string.Join("\n", lines);
            }

            if (root.TryGetProperty("error", out var error) && error.GetString() is { Length: > 0 } message)
            {
                return message;
            }
        }

        return response.StatusCode == HttpStatusCode.TooManyRequests
            ? "Too many attempts. Please wait a minute and try again."
            : $"Login service error ({(int)response.StatusCode}).";
    }

    /// <summary>
    /// A TaskCanceledException comes from the 10-second HttpClient timeout or from cancellation
    /// through ct, and is shown as "timed out"; any other exception shows its own message.
    /// </summary>
    private string Unreachable(Exception ex) =>
        $"Auth server unreachable at {_baseUrl} ({(ex is TaskCanceledException ? "timed out" : ex.Message)})";
}
