namespace prinevex.Pos.Core.Logic;

/// <summary>
/// Сравнение версий для проверки обновлений: по числовым частям, а не строкой.
/// </summary>
public static class UpdateCheck
{
    /// <summary>
    /// Returns true only if remote is strictly greater. Missing parts count as zero, so "3.0"
    /// equals "3.0.0".
    /// </summary>
    public static bool IsNewer(string local, string remote)
    {
        var l = Parse(local);
        var r = Parse(remote);
        for (int n = Math.Max(l.Length, r.Length), i = 0; i < n; i++)
        {
            int a = i < l.Length ? l[i] : 0;
            int b = i < r.Length ? r[i] : 0;
            if (b != a) return b > a;
        }
        return false;
    }

    // Числовые части до первой нечисловой: "3.0.1" -> [3,0,1], "3.0-beta" -> [3,0].
    private static int[] Parse(string v)
    {
        if (string.IsNullOrWhiteSpace(v)) return Array.Empty<int>();
        var nums = new List<int>();
        // A suffix after '-' or '+' stops parsing, so "3.0-beta" equals "3.0" and is never newer
        // than it.
        foreach (var part in v.Trim().Split('.', '-', '+'))
            if (int.TryParse(part, out var n)) nums.Add(n); else break;
        return nums.ToArray();
    }
}
