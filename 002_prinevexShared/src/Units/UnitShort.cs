namespace prinevex.Shared.Units;

/// <summary>
/// Короткое обозначение единицы измерения для служебных полей (до 6 символов).
/// Коды — ОКЕИ: 796 штука, 166 килограмм, 163 грамм, 112 литр, 006 метр, 625 лист, 657 условная единица.
/// </summary>
public static class UnitShort
{
    private static readonly IReadOnlyDictionary<string, string> ByCode = new Dictionary<string, string>
    {
        ["796"] = "шт",
        ["166"] = "кг",
        ["163"] = "г",
        ["112"] = "л",
        ["111"] = "мл",
        ["006"] = "м",
        ["625"] = "лист",
        ["657"] = "усл.ед",
        ["778"] = "упак",
    };

    public static string From(string? code, string? name = null)
    {
        // A code match wins over the name; surrounding spaces in the code are ignored, so " 796 "
        // still gives "шт".
        if (!string.IsNullOrWhiteSpace(code) && ByCode.TryGetValue(code.Trim(), out var s)) return s;

        if (!string.IsNullOrWhiteSpace(name))
        {
            var head = name.Trim().Split(' ', '.', ',')[0];
            // The name's first word, cut at a space, dot or comma and clipped to 6 characters:
            // "килограмм весовой" gives "килогр". A name starting with a separator leaves an empty
            // head and falls through.
            if (head.Length > 0) return head.Length <= 6 ? head : head[..6];
        }

        // Used when neither the code nor the name yields a label.
        return "шт";
    }
}
