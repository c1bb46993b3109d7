/*
 * Validates EAN-8 and EAN-13 check digits and guesses whether a code came from a scanner or was
 * typed, based on the average gap between keystroke timestamps. Analyze combines the EAN check
 * with the timing into one ScanAnalysis, and KindRu turns the resulting kind into an operator
 * hint. The class keeps no state.
 */
namespace prinevex.Pos.Core.Hardware;

/// <summary>
/// Разбор штрихкода: EAN-13/EAN-8 (контрольная сумма) + эвристика сканер/набор по интервалам
/// между нажатиями.
/// </summary>
public static class BarcodeScan
{
    public enum InputKind { Empty, Scanner, Manual, Unknown }

    public static bool IsValidEan(string code)
    {
        if (string.IsNullOrEmpty(code) || !code.All(char.IsDigit)) return false;
        if (code.Length != 13 && code.Length != 8) return false;
        int sum = 0;
        for (int i = 0; i < code.Length - 1; i++)
        {
            // Digits are read right to left, starting just before the check digit, with weights
            // 3,1,3,… For example, "40170725" gives 2·3+7+0·3+7+1·3+0+4·3 = 35.
            int digit = code[code.Length - 2 - i] - '0';
            sum += (i % 2 == 0) ? digit * 3 : digit;
        }
        // The outer % 10 turns a sum ending in 0 into check 0 rather than 10. For 35 the check is
        // 5, which matches the last digit.
        int check = (10 - sum % 10) % 10;
        return check == code[code.Length - 1] - '0';
    }

    public sealed record ScanAnalysis(string Code, int Length, bool IsEan, bool EanValid, double AvgIntervalMs, InputKind Kind);

    /// <summary>Анализ ввода: код, средний интервал между символами и тип ввода.</summary>
    public static ScanAnalysis Analyze(string code, IReadOnlyList<long> charTimestampsMs, double scannerThresholdMs = 40.0)
    {
        int length = code.Length;
        bool isEan = (length == 8 || length == 13) && code.All(char.IsDigit);
        bool eanValid = isEan && IsValidEan(code);

        // Средний интервал между символами: не больше порога → сканер, иначе → набор.
        double avgMs = 0.0;
        // Only the first and last timestamps matter: (last − first)/(count − 1). For 0,10,20,90
        // that gives 90/3 = 30 ms, which is within the 40 ms default, so the input counts as
        // Scanner even with one slow gap.
        if (charTimestampsMs != null && charTimestampsMs.Count > 1)
            avgMs = (double)(charTimestampsMs[charTimestampsMs.Count - 1] - charTimestampsMs[0]) / (charTimestampsMs.Count - 1);

        // Empty takes priority over timing. With fewer than two timestamps the kind is Unknown and
        // avgMs stays 0.
        InputKind kind = length == 0 ? InputKind.Empty
            : charTimestampsMs == null || charTimestampsMs.Count <= 1 ? InputKind.Unknown
            : avgMs <= scannerThresholdMs ? InputKind.Scanner
            : InputKind.Manual;
        return new ScanAnalysis(code, length, isEan, eanValid, avgMs, kind);
    }

    /// <summary>Подпись типа ввода для подсказки оператору.</summary>
    public static string KindRu(InputKind k) => k switch
    {
        InputKind.Scanner => "похоже на сканер (быстрый равномерный ввод)",
        InputKind.Manual => "похоже на ручной набор",
        InputKind.Empty => "пусто",
        _ => "не определено",
    };
}
