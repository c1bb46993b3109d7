/*
 * Turns exceptions and HTTP status codes into short Russian messages for the cashier. Friendly
 * walks the exception chain and lets the first recognised type decide. Status-bearing exceptions
 * go through FromStatus, which for some codes prefers a message read from the JSON response body
 * by ServerMessage. IsRussian filters both the server text and the final fallback, so text with no
 * Cyrillic letter is replaced by a fixed message.
 */
using System.Net;
using System.Text.Json;

namespace prinevex.Pos.Core.Logic;

/// <summary>
/// Ошибка → строка, которую видит кассир. Одна таблица сообщений для всех экранов.
/// </summary>
public static class PosErrorText
{
    /// <summary>В точку, без кода HTTP и без техжаргона.</summary>
    public const string NoConnection = "Нет связи с сервером. Проверьте интернет и повторите — чеки сохраняются на кассе.";
    public const string Timeout = "Сервер не ответил вовремя. Повторите через минуту.";
    public const string SessionExpired = "Сеанс истёк. Войдите заново (логин или PIN).";
    public const string Forbidden = "Недостаточно прав. Обратитесь к администратору магазина.";
    public const string NotFound = "Не найдено на сервере.";
    public const string ReturnsForbidden = "Нет прав на возвраты. Возврат оформляет старший кассир или администратор.";
    public const string BadServerUrl = "Неверный адрес сервера. Пример: https://admin.new-shop.example";
    public const string ServerError = "Ошибка на сервере. Повторите позже; если не проходит — сообщите администратору.";

    /// <summary>Короткое сообщение об исключении для оператора.</summary>
    public static string Friendly(Exception ex) => Friendly(ex, null);

    /// <summary>Friendly(ex) + специализированное «нет прав» на 403 для конкретного экрана.</summary>
    public static string Friendly(Exception ex, string? forbidden)
    {
        // The outermost exception is checked first, then each inner one. The first match wins, so
        // a wrapper type can decide before its cause does.
        for (var e = ex; e != null; e = e.InnerException!)
        {
            if (e is Refit.ApiException api)
                return FromStatus(api.StatusCode, api.Content, forbidden);
            // Only an HttpRequestException with a StatusCode is matched here. One without a status
            // falls through to the NoConnection branch below.
            if (e is HttpRequestException { StatusCode: { } httpStatus })
                return FromStatus(httpStatus, null, forbidden);
            if (e is UriFormatException || (e is InvalidOperationException && e.Message.Contains("URI")))
                return BadServerUrl;
            // TaskCanceledException derives from OperationCanceledException, so any cancellation
            // is reported as a timeout.
            if (e is TaskCanceledException || e is TimeoutException || e is OperationCanceledException)
                return Timeout;
            if (e is HttpRequestException || e is System.Net.Sockets.SocketException || e is System.IO.IOException)
                return NoConnection;
        }
        // Нерусское сообщение кассиру не показываем.
        return IsRussian(ex.Message) ? ex.Message : "Операция не выполнена. Повторите; если не проходит — сообщите администратору.";
    }

    public static string FromStatus(HttpStatusCode code, string? body, string? forbidden = null)
    {
        // Русское сообщение из тела ответа сервера, если есть.
        var serverSaid = ServerMessage(body);
        // Order matters: 502/503 become NoConnection and 504 becomes Timeout before the generic
        // ≥500 arm. For 403, the screen-specific text beats the server text, which beats the
        // default. A 401 ignores the body.
        return code switch
        {
            HttpStatusCode.Unauthorized => SessionExpired,
            HttpStatusCode.Forbidden => forbidden ?? serverSaid ?? Forbidden,
            HttpStatusCode.NotFound => serverSaid ?? NotFound,
            HttpStatusCode.RequestTimeout or HttpStatusCode.GatewayTimeout => Timeout,
            HttpStatusCode.BadGateway or HttpStatusCode.ServiceUnavailable => NoConnection,
            _ when (int)code >= 500 => ServerError,
            _ => serverSaid ?? "Сервер не принял запрос. Проверьте данные и повторите.",
        };
    }

    /// <summary>«error»/«detail»/«message»/«title» из JSON-тела ответа сервера.</summary>
    public static string? ServerMessage(string? body)
    {
        // Only bodies whose first non-space character is '{' are parsed, so plain text, HTML or a
        // JSON array return null.
        if (string.IsNullOrWhiteSpace(body) || body.TrimStart()[0] != '{') return null;
        try
        {
            using var doc = JsonDocument.Parse(body);
            // The array order sets priority. A non-Russian "error" is skipped and "detail" is
            // tried next.
            foreach (var key in new[] { "error", "detail", "message", "title" })
            {
                if (doc.RootElement.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.String)
                    if (IsRussian(v.GetString())) return v.GetString()!.Trim();
            }
        }
        catch (JsonException) { }
        // Malformed JSON also ends here, via the caught JsonException.
        return null;
    }

    /// <summary>
    /// 'А'..'я' covers the basic Russian alphabet, while Ё and ё lie outside that range and are
    /// listed separately. A single Cyrillic letter is enough.
    /// </summary>
    private static bool IsRussian(string? s) => !string.IsNullOrWhiteSpace(s) && s.Any(c => c is >= 'А' and <= 'я' or 'Ё' or 'ё');
}
