namespace prinevex.Pos.Core.Hardware;

public static partial class MassaK
{
    /// <summary>Байты в hex через пробел — для логов и UI.</summary>
    public static string ToHex(ReadOnlySpan<byte> data) => string.Join(' ', data.ToArray().Select(b => b.ToString("X2")));
}
