namespace prinevex.Pos.Core.Auth;

/// <summary>Права кассира на клиенте (лишь скрытие кнопок; проверяет сервер).</summary>
public static class PosPermissions
{
    public const string Refund = "RetailSalesRefund";

    /// <summary>Имена предоставленных прав из ответа /api/me.</summary>
    public static string[]? FromMe(IReadOnlyDictionary<string, bool>? permissions) =>
        permissions?.Where(kv => kv.Value).Select(kv => kv.Key).ToArray();

    public static bool CanRefund(PosSession? s)
    {
        // No session means no restriction here; the server still refuses unauthorised refunds.
        if (s is null) return true;
        if (s.Roles is { } roles && (roles.Contains("Admin") || roles.Contains("SuperAdmin")))
            return true;
        // Права не получены — не ограничиваем, решает сервер.
        if (s.Permissions is null) return true;
        // Permission names are compared case-insensitively, unlike the role names above.
        return s.Permissions.Contains(Refund, StringComparer.OrdinalIgnoreCase);
    }
}
