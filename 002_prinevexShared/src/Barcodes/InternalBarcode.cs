/*
 * Generates random internal EAN-13 barcodes whose two-digit prefix avoids the prefixes reserved
 * for weighted barcodes. WeightedBarcodeSettings holds the reserved weight and price prefixes, and
 * Create builds it from comma, semicolon or space separated text with default fallbacks. Generate
 * asks PickPrefix for the first free prefix, fills ten random digits and appends the check digit
 * from Ean13CheckDigit.
 */
using System;
using System.Collections.Generic;

namespace prinevex.Shared.Barcodes;

/// <summary>
/// Конфигурация внутренних весовых штрихкодов.
/// </summary>
public sealed record WeightedBarcodeSettings
{
    public bool Enabled        { get; init; }
    public IReadOnlyList<int> WeightPrefixes { get; init; } = [20, 21, 22, 23, 24];
    public IReadOnlyList<int> PricePrefixes  { get; init; } = [25, 26, 27, 28, 29];
    public int CodeDigits      { get; init; } = 5;

    public static WeightedBarcodeSettings Default { get; } = new();

    public static WeightedBarcodeSettings Create(bool enabled, string weightCsv, string priceCsv, int codeDigits)
    {
        var s = new WeightedBarcodeSettings { Enabled = enabled };

        var wp = ParseCsv(weightCsv);
        // A list that comes back empty (null or blank text, or every token rejected) falls back to
        // the default, so Create never leaves a prefix list empty.
        s = s with { WeightPrefixes = wp.Count > 0 ? wp : Default.WeightPrefixes };

        var pp = ParseCsv(priceCsv);
        s = s with { PricePrefixes = pp.Count > 0 ? pp : Default.PricePrefixes };

        // Values outside 1..8 become 5; for example, 0 or 9 both give 5.
        s = s with { CodeDigits = codeDigits is >= 1 and <= 8 ? codeDigits : 5 };
        return s;
    }

    private static List<int> ParseCsv(string? csv)
    {
        var result = new List<int>();
        if (string.IsNullOrWhiteSpace(csv)) return result;
        foreach (var token in csv.Split([',', ';', ' '],
            StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            // Non-integers and values outside 0..99 are dropped without error, so "20; x,120"
            // yields [20].
            if (int.TryParse(token, out var v) && v >= 0 && v <= 99)
                result.Add(v);
        }
        return result;
    }
}

public static class InternalBarcode
{
    /// <summary>
    /// Reads the first 12 characters and expects digits. Weights alternate 1,3 starting at index 0;
    /// for example, "200000000000" sums to 2, giving a check digit of (10-2)%10 = 8.
    /// </summary>
    public static int Ean13CheckDigit(string body12)
    {
        var sum = 0;
        for (var i = 0; i < 12; i++)
        {
            var digit  = body12[i] - '0';
            var weight = i % 2 == 0 ? 1 : 3;
            sum += digit * weight;
        }
        // The outer modulo turns a sum divisible by 10 into 0 instead of 10.
        return (10 - sum % 10) % 10;
    }

    public static int PickPrefix(WeightedBarcodeSettings settings)
    {
        var occupied = new HashSet<int>();

        // When disabled, nothing is reserved, so 20 is returned.
        if (settings.Enabled)
        {
            foreach (var p in settings.WeightPrefixes) occupied.Add(p);
            foreach (var p in settings.PricePrefixes)  occupied.Add(p);
        }

        for (var p = 20; p <= 29; p++)
            if (!occupied.Contains(p)) return p;

        // With the default settings enabled, 20..29 are all taken, so 90 is returned.
        for (var p = 90; p <= 99; p++)
            if (!occupied.Contains(p)) return p;

        // Used only when both ranges are fully occupied; Generate then writes this as "02".
        return 2;
    }

    public static string Generate(
        WeightedBarcodeSettings? settings = null,
        System.Random?           rnd      = null)
    {
        settings ??= WeightedBarcodeSettings.Default;
        // Passing your own seeded Random makes the output reproducible.
        rnd      ??= System.Random.Shared;

        var prefix = PickPrefix(settings);
        var body   = new char[12];

        // The prefix must be in 0..99 so that it fits into two digit characters.
        body[0] = (char)('0' + prefix / 10);
        body[1] = (char)('0' + prefix % 10);
        for (var i = 2; i < 12; i++)
            body[i] = (char)('0' + rnd.Next(0, 10));

        var bodyStr = new string(body);
        return bodyStr + Ean13CheckDigit(bodyStr);
    }
}
