namespace prinevex.Pos.Core.Data;

/// <summary>
/// Папка данных кассы. Раньше было «%AppData%\food-market-pos», стала
/// «%AppData%\all-market-pos». При первом запуске новой версии данные
/// копируются из старой папки и проверяются; старая папка не удаляется
/// (в неё пишется только метка о переносе — для отката на прежнюю версию).
/// </summary>
public static class PosDataDir
{
    public const string NewName = "all-market-pos";
    public const string OldName = "food-market-pos";
    public const string MarkerName = "ПЕРЕНЕСЕНО-В-all-market-pos.txt";

    /// <summary>Итог последней попытки миграции — для журнала.</summary>
    public static string LastResult { get; private set; } = "";

    private static readonly object Gate = new();
    private static string? _path;

    /// <summary>
    /// Путь папки данных. При первом обращении: если в новой папке данных нет —
    /// забрать их из старой. Базовую папку можно переопределить переменной окружения.
    /// </summary>
    public static string Path
    {
        get
        {
            // The cached path is read without the lock; it is set only inside the lock.
            if (_path is not null) return _path;
            lock (Gate)
            {
                var baseDir = Environment.GetEnvironmentVariable("PRINEVEX_POS_APPDATA");
                if (string.IsNullOrWhiteSpace(baseDir))
                    baseDir = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                // ??= makes a second thread that waited on the lock reuse the first result instead
                // of migrating again.
                return _path ??= Resolve(baseDir);
            }
        }
    }

    /// <summary>Только для интеграционных тестов — сбрасывает кэш пути.</summary>
    public static void ResetForTests()
    {
        // Clearing the cache makes the next Path call resolve again and repeat the migration
        // check.
        lock (Gate) _path = null;
    }

    private static readonly string[] DataFiles = ["catalog.db", "session.json"];

    /// <summary>
    /// A folder counts as having data if either file exists, so a session.json alone is enough to
    /// skip migration.
    /// </summary>
    private static bool HasData(string dir) =>
        Directory.Exists(dir) && DataFiles.Any(f => File.Exists(System.IO.Path.Combine(dir, f)));

    public static string Resolve(string baseDir)
    {
        var newDir = System.IO.Path.Combine(baseDir, NewName);
        var oldDir = System.IO.Path.Combine(baseDir, OldName);
        var merged = new List<string>(); // файлы, записанные слиянием в новую папку

        try
        {
            // данные уже в новой папке или переносить нечего — без копирования.
            if (HasData(newDir) || !HasData(oldDir))
            {
                Directory.CreateDirectory(newDir);
                // An empty new folder is created here even when there is no old data.
                LastResult = HasData(newDir) ? "новая папка уже с данными" : "старых данных нет";
                return newDir;
            }

            // копируем во временную папку; остаток прошлой неудачной попытки удаляется.
            var staging = newDir + ".migrating";
            // Copying goes to a separate folder, so newDir only receives data that passed Verify.
            if (Directory.Exists(staging)) Directory.Delete(staging, recursive: true);

            CopyTree(oldDir, staging);
            Verify(oldDir, staging);

            // новая папка уже есть — сливаем: файлы данных перезаписываются,
            // прочие существующие файлы не трогаем.
            if (Directory.Exists(newDir))
            {
                foreach (var src in Directory.EnumerateFiles(staging, "*", SearchOption.AllDirectories))
                {
                    var rel = System.IO.Path.GetRelativePath(staging, src);
                    var dst = System.IO.Path.Combine(newDir, rel);
                    Directory.CreateDirectory(System.IO.Path.GetDirectoryName(dst)!);
                    // Only data files and catalog.db* files, for example database side files, are
                    // overwritten in an existing newDir. Other files already there keep their
                    // contents.
                    if (!File.Exists(dst) || DataFiles.Contains(rel) || rel.StartsWith("catalog.db", StringComparison.OrdinalIgnoreCase))
                    { merged.Add(dst); File.Copy(src, dst, overwrite: true); }
                }
                Directory.Delete(staging, recursive: true);
            }
            else
            {
                // With no newDir, the checked copy is moved into place in one step.
                Directory.Move(staging, newDir);
            }

            // метка в старой папке — для того, кто откатится на прежнюю версию.
            try { File.WriteAllText(System.IO.Path.Combine(oldDir, MarkerName),
                $"Данные кассы скопированы в {newDir} — {DateTime.Now:yyyy-MM-dd HH:mm:ss}.{Environment.NewLine}" +
                $"Эта папка оставлена для отката на прежнюю версию кассы; новая версия её не использует.{Environment.NewLine}"); }
            catch { /* метка не обязательна */ }

            LastResult = $"перенесено из {oldDir}";
            return newDir;
        }
        catch (Exception ex)
        {
            // перенос не удался — работаем из старой папки.
            LastResult = $"перенос не удался ({ex.GetType().Name}: {ex.Message}) — работаем из {oldDir}";
            // On failure the partial staging copy and the files a partial merge wrote into newDir are
            // removed best-effort, so the next start migrates again; the old folder stays the working one.
            try { var st = newDir + ".migrating"; if (Directory.Exists(st)) Directory.Delete(st, true); } catch { }
            foreach (var f in merged) try { File.Delete(f); } catch { }
            return oldDir;
        }
    }

    private static void CopyTree(string src, string dst)
    {
        Directory.CreateDirectory(dst);
        foreach (var dir in Directory.EnumerateDirectories(src, "*", SearchOption.AllDirectories))
            Directory.CreateDirectory(System.IO.Path.Combine(dst, System.IO.Path.GetRelativePath(src, dir)));
        foreach (var file in Directory.EnumerateFiles(src, "*", SearchOption.AllDirectories))
        {
            // Skipping the marker means a repeated migration does not carry it into the new
            // folder.
            if (System.IO.Path.GetFileName(file) == MarkerName) continue; // метку о переносе не копируем
            using var input = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read);
            // CreateNew is used because staging was just deleted and recreated, so any existing
            // target file raises an error and aborts the migration.
            using var output = new FileStream(System.IO.Path.Combine(dst, System.IO.Path.GetRelativePath(src, file)), FileMode.CreateNew, FileAccess.Write);
            input.CopyTo(output);
        }
    }

    private static void Verify(string src, string dst)
    {
        foreach (var file in Directory.EnumerateFiles(src, "*", SearchOption.AllDirectories))
        {
            if (System.IO.Path.GetFileName(file) == MarkerName) continue;
            var copy = System.IO.Path.Combine(dst, System.IO.Path.GetRelativePath(src, file));
            // The check compares only existence and byte length, not contents.
            if (!File.Exists(copy) || new FileInfo(copy).Length != new FileInfo(file).Length)
                throw new IOException("копия не совпала: " + System.IO.Path.GetRelativePath(src, file));
        }
    }
}
