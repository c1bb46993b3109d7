/*
 * Gets access and refresh tokens from the server's /connect/token endpoint using three grants:
 * password, PIN for a retail point, and refresh_token. Each method posts a form-encoded body
 * through the injected HttpClient and reads the response text. A failed request becomes an
 * AuthException carrying a message for the cashier. A successful one goes through Parse.
 * DescribeError pulls the server's error_description for the login and PIN messages. The
 * HttpClient is the only state the methods share, so the calls can come in any order.
 */
using System.Text.Json;

namespace prinevex.Pos.Core.Auth;

/// <summary>
/// Parse fills ExpiresIn with 3600 and RefreshToken with an empty string when the server leaves
/// those fields out. The OAuth expires_in value is a count of seconds.
/// </summary>
public record AuthTokens(string AccessToken, string RefreshToken, int ExpiresIn);

/// <summary>Resource Owner Password grant к своему серверу (/connect/token).
/// clientId ПУБЛИЧНЫЙ — секрет в десктопный клиент не зашивается.</summary>
public sealed class AuthService
{
    /// <summary>
    /// Sent as client_id in all three grants.
    /// </summary>
    public const string ClientId = "all-market-pos";
    private readonly HttpClient _http;
    public AuthService(HttpClient http) => _http = http;

    /// <summary>Обычный вход по логину и паролю.</summary>
    public async Task<AuthTokens> LoginAsync(string serverUrl, string username, string password,
        CancellationToken ct = default)
    {
        var form = new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["grant_type"] = "password",
            ["username"] = username,
            ["password"] = password,
            ["client_id"] = ClientId,
            ["scope"] = "openid profile email roles api offline_access",
        });
        using var resp = await _http.PostAsync($"{serverUrl.TrimEnd('/')}/connect/token", form, ct);
        // The body is read before the status is checked because both branches need it: the error
        // path for error_description and the success path for the tokens.
        var body = await resp.Content.ReadAsStringAsync(ct);
        // The message comes from the first match in this order: the server's error_description,
        // then a generic server-fault message for status 500 and above, then a message with the
        // code. For example, a 401 with no JSON body gives "Вход не удался (401)".
        if (!resp.IsSuccessStatusCode)
            throw new AuthException(DescribeError(body) ?? ((int)resp.StatusCode >= 500
                ? "Ошибка на сервере. Повторите позже; если не проходит — сообщите администратору."
                : $"Вход не удался ({(int)resp.StatusCode})"));
        return Parse(body);
    }

    /// <summary>Быстрый вход на кассе по PIN-коду назначенного сотрудника.
    /// Сервер проверяет, что PIN выбранной кассы действительно задан этому
    /// пользователю — чужой PIN не сработает.</summary>
    public async Task<AuthTokens> PinLoginAsync(string serverUrl, Guid retailPointId, string pin,
        CancellationToken ct = default)
    {
        var form = new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["grant_type"] = "pin",
            ["retail_point_id"] = retailPointId.ToString(),
            ["pin"] = pin,
            ["client_id"] = ClientId,
            ["scope"] = "openid profile email roles api offline_access",
        });
        using var resp = await _http.PostAsync($"{serverUrl.TrimEnd('/')}/connect/token", form, ct);
        var body = await resp.Content.ReadAsStringAsync(ct);
        if (!resp.IsSuccessStatusCode)
        {
            // An absent description becomes an empty string, so the StartsWith checks run without
            // null checks.
            var desc = DescribeError(body) ?? "";
            // Matching uses prefixes, so a code followed by extra text still maps to its message.
            // A non-empty description that matches no code is shown as the server sent it.
            if (desc.StartsWith("pin_locked"))
                throw new AuthException("Слишком много неверных попыток. Вход по PIN временно заблокирован — войдите по паролю.");
            if (desc.StartsWith("pin_invalid"))
                throw new AuthException("Неверный PIN.");
            if (desc.StartsWith("pin_not_assigned"))
                throw new AuthException("Этот кассир не привязан к этой кассе. Обратитесь к администратору.");
            throw new AuthException(string.IsNullOrEmpty(desc) ? "Вход по PIN не удался." : desc);
        }
        return Parse(body);
    }

    public async Task<AuthTokens> RefreshAsync(string serverUrl, string refreshToken,
        CancellationToken ct = default)
    {
        var form = new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["grant_type"] = "refresh_token",
            ["refresh_token"] = refreshToken,
            ["client_id"] = ClientId,
        });
        using var resp = await _http.PostAsync($"{serverUrl.TrimEnd('/')}/connect/token",
            form, ct);
        var body = await resp.Content.ReadAsStringAsync(ct);
        // Every failure, a 5xx included, is reported as an expired session, and the server's
        // description is ignored.
        if (!resp.IsSuccessStatusCode)
            throw new AuthException("Сессия истекла — войдите снова.");
        return Parse(body);
    }

    /// <summary>
    /// JsonDocument.Parse throws on text that is not JSON, and GetProperty throws when access_token
    /// is missing. These errors reach the caller as they are, not as AuthException.
    /// </summary>
    private static AuthTokens Parse(string body)
    {
        using var doc = JsonDocument.Parse(body);
        var r = doc.RootElement;
        return new AuthTokens(
            r.GetProperty("access_token").GetString()!,
            r.TryGetProperty("refresh_token", out var rt) ? rt.GetString()! : "",
            r.TryGetProperty("expires_in", out var ex) ? ex.GetInt32() : 3600);
    }

    /// <summary>
    /// Returns null for a body that is not JSON (an HTML error page, for example) and for one
    /// without error_description. Any exception thrown while parsing or reading is swallowed here.
    /// </summary>
    private static string? DescribeError(string body)
    {
        try
        {
            using var doc = JsonDocument.Parse(body);
            return doc.RootElement.TryGetProperty("error_description", out var d)
                ? d.GetString() : null;
        }
        catch { return null; }
    }
}

public sealed class AuthException : Exception
{
    public AuthException(string m) : base(m) { }
}
