using System.Text.Json;
using prinevex.Pos.Core.Data;

namespace prinevex.Pos.Core.Auth;

public sealed class PosSession
{
    /// <summary>
    /// Required members keep a session from being built without a server and both tokens.
    /// </summary>
    public required string ServerUrl { get; set; }
    public required string AccessToken { get; set; }
    public required string RefreshToken { get; set; }
    public string? CashierName { get; set; }
    public string? StoreName { get; set; }

    /// <summary>Id кассира. Старые сессии без поля — null.</summary>
    public Guid? CashierUserId { get; set; }
    /// <summary>
    /// Set in UTC when the object is created and serialised with it, so a loaded session keeps its
    /// original save time.
    /// </summary>
    public DateTime SavedAt { get; set; } = DateTime.UtcNow;

    /// <summary>Роли кассира. На клиенте служат лишь для скрытия кнопок;
    /// реальная защита — на сервере.</summary>
    public string[]? Roles { get; set; }

    /// <summary>Права кассира (permissions). null = не получены.</summary>
    public string[]? Permissions { get; set; }

    /// <summary>Касса (RetailPoint) кассира. null = не задана.</summary>
    public Guid? RetailPointId { get; set; }

    /// <summary>Счёт «Наличные» кассира. null = не выбран.</summary>
    public Guid? CashAccountId { get; set; }

    /// <summary>Счёт «Эквайринг» кассира. null = не выбран.</summary>
    public Guid? AcquiringAccountId { get; set; }
}

/// <summary>Хранилище сессии в файле session.json каталога данных POS.
/// Наследники могут переопределить Protect/Unprotect (например, для шифрования).</summary>
public class FileTokenStore : ITokenStore
{
    private readonly string _path;
    /// <summary>
    /// Web defaults give camelCase, case-insensitive names, so session.json keys are camelCase.
    /// </summary>
    private static readonly JsonSerializerOptions J = new(JsonSerializerDefaults.Web);

    public FileTokenStore(string path) => _path = path;

    public static string DefaultPath()
    {
        var dir = PosDataDir.Path;
        // Creating the directory here means the first Save does not fail on a fresh install.
        Directory.CreateDirectory(dir);
        return Path.Combine(dir, "session.json");
    }

    public void Save(PosSession session)
    {
        var json = JsonSerializer.Serialize(session, J);
        // WriteAllText overwrites in place; a crash mid-write can leave a truncated file, which
        // Load then treats as no session.
        File.WriteAllText(_path, Protect(json));
        // Не на Windows — доступ к файлу только владельцу (chmod 600).
        if (!System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(
                System.Runtime.InteropServices.OSPlatform.Windows))
        {
            // Permissions are set after writing, so the file briefly has default mode; failures
            // are ignored to keep saving working on file systems without Unix modes.
            try { File.SetUnixFileMode(_path, UnixFileMode.UserRead | UnixFileMode.UserWrite); }
            catch { }
        }
    }

    public virtual PosSession? Load()
    {
        if (!File.Exists(_path)) return null;
        // Any read, unprotect or parse error yields null, sending the user back to sign in instead
        // of crashing.
        try { return JsonSerializer.Deserialize<PosSession>(Unprotect(File.ReadAllText(_path)), J); }
        catch { return null; }
    }

    public void Clear()
    {
        // Clearing is best-effort; a locked file is left in place silently.
        try { if (File.Exists(_path)) File.Delete(_path); } catch { }
    }

    /// <summary>
    /// The default stores plain JSON, tokens included; overriding this pair changes the on-disk
    /// format, so old files must still Unprotect.
    /// </summary>
    protected virtual string Protect(string plain) => plain;
    protected virtual string Unprotect(string stored) => stored;
}

public sealed class InMemoryTokenStore : ITokenStore
{
    /// <summary>
    /// The session is held only for the process lifetime and is lost on restart.
    /// </summary>
    private PosSession? _session;
    public void Save(PosSession session) => _session = session;
    public PosSession? Load() => _session;
    public void Clear() => _session = null;
}

public interface ITokenStore
{
    void Save(PosSession session);
    PosSession? Load();
    void Clear();
}
