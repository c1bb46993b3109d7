using System.Text;

namespace prinevex.Pos.Core.Hardware;

/// <summary>
/// Протокол весов «Масса-К»: кадр SOH STX ±NNNN.NN [поле(-я)] ETX EOT,
/// запрос ENQ → ACK (0x06), чтение DC1 → ASCII-кадр.
/// Без зависимостей от конкретного порта: только byte-уровень + текст.
/// </summary>
public static partial class MassaK
{
    /// <summary>
    /// Control bytes of the exchange: ENQ asks for readiness, ACK answers it, DC1 requests a frame,
    /// and SOH/STX … ETX/EOT frame the reply.
    /// </summary>
    public const byte ENQ = 0x05, ACK = 0x06, DC1 = 0x11,
        SOH = 0x01, STX = 0x02, ETX = 0x03, EOT = 0x04;

    /// <summary>Актуальный показ.</summary>
    public readonly record struct Reading(
        decimal Kg, char Flag, string Unit, byte? Control, string RawHex);

    /// <summary>
    /// Разобрать один кадр (байты включая SOH/STX/ETX). <paramref name="error"/>
    /// объясняет причину null.
    /// </summary>
    public static Reading? ParseFrame(ReadOnlySpan<byte> raw, out string? error)
    {
        // A non-null error with a non-null result is a warning only, from a missing EOT after ETX.
        error = null;
        var hex = ToHex(raw);
        // Bytes before the first SOH are skipped, so a leading stray byte such as 0xFF does not
        // reject the frame.
        var soh = raw.IndexOf(SOH); // первый SOH, мусор перед ним пропускается
        if (soh < 0) { error = $"нет SOH (0x01) — не кадр весов"; return null; }
        if (soh + 1 >= raw.Length || raw[soh + 1] != STX) { error = "нет STX (0x02) за SOH"; return null; }

        var payloadStart = soh + 2;
        int etx = -1;
        for (int i = payloadStart; i < raw.Length; i++) if (raw[i] == ETX) { etx = i; break; }
        if (etx < 0) { error = "нет ETX (0x03) — кадр обрезан"; return null; }
        // This sets error but does not return, so a frame with a wrong byte after ETX is still
        // parsed.
        if (etx + 1 < raw.Length && raw[etx + 1] != EOT) { error = "после ETX не EOT (0x04) — проверьте кадр"; }

        var payload = raw[payloadStart..etx];
        if (payload.Length == 0) { error = "пустой payload между STX и ETX"; return null; }

        // The control value is taken from the last payload byte.
        byte? control = payload[^1]; // последний байт payload — контрольный
        var text = Encoding.ASCII.GetString(payload[..^1]); // вес — без контрольного байта

        var kg = ParseWeight(text, out var unit);
        // Any earlier EOT warning is kept in front of the weight error, joined with "; ".
        if (kg is null) { error = $"{(error == null ? "" : error + "; ")}не распознан вес в «{text}»"; return null; }

        // флаг — первый символ, если это не цифра, знак или пробел
        var flag = text.Length > 0 && !char.IsDigit(text[0]) && text[0] != '-' && text[0] != '+' && text[0] != ' '
            ? text[0] : '\0';

        return new Reading(kg.Value, flag, unit, control, hex);
    }

    /// <summary>Распознать вес из текста payload: знак, цифры, «кг/г».</summary>
    public static decimal? ParseWeight(string text, out string unit)
    {
        unit = "kg";
        if (string.IsNullOrEmpty(text)) return null;

        // "kg" or "кг" wins over a lone g/г, so "1.250kg" stays in kilograms, while "1250 g"
        // becomes 1.25 kg with unit "g".
        var isGrams = !(text.Contains("kg", StringComparison.OrdinalIgnoreCase) || text.Contains("кг"))
                      && (text.Contains('g') || text.Contains('г'));

        var val = ExtractNumber(text);
        if (val is null) return null;
        if (isGrams) { unit = "g"; return Math.Round(val.Value / 1000m, 3); }

        unit = "kg";
        return Math.Round(val.Value, 3);
    }

    private static decimal? ExtractNumber(string s)
    {
        var sb = new StringBuilder();
        bool started = false;
        foreach (var ch in s)
        {
            // A sign counts only before the first digit. A dot or comma is taken anywhere, so
            // "-0012,50kg" collects "-0012.50" and gives -12.50.
            if (char.IsDigit(ch) || ch == '.' || ch == ',' || (!started && (ch == '+' || ch == '-')))
            {
                sb.Append(ch == ',' ? '.' : ch);
                if (char.IsDigit(ch)) started = true;
            }
            else if (started) break;
        }
        // A leading '+' is trimmed, and invariant culture keeps '.' as the decimal separator
        // whatever the till's locale. A text with no digits fails TryParse and returns null.
        return decimal.TryParse(sb.ToString().Trim('+'), System.Globalization.NumberStyles.Any,
            System.Globalization.CultureInfo.InvariantCulture, out var v)
            ? v : null;
    }

    /// <summary>ENQ→ACK handshake: true = весы ответили ACK (0x06) и готовы.</summary>
    public static bool Handshake(ISerialTransport t, int ackTimeoutMs = 400, int attempts = 2)
    {
        for (int i = 0; i < attempts; i++)
        {
            // Stale input is dropped before each ENQ, so a byte left from an earlier exchange
            // cannot pass as the ACK.
            t.DiscardBuffers();
            t.Write(new[] { ENQ }, 0, 1);
            int b = t.ReadByte(ackTimeoutMs);
            if (b == ACK) return true;
        }
        return false;
    }

    /// <summary>
    /// Прочитать один кадр весов до EOT (0x04) с таймаутом на весь
    /// вызов; при тишине возвращает то, что успело прийти.
    /// </summary>
    public static byte[] ReadFrame(ISerialTransport t, int totalTimeoutMs = 700, int maxBytes = 64)
    {
        var buf = new List<byte>(32);
        // The deadline covers the whole frame. Each byte waits at most 300 ms, so one silent gap
        // ends the read even if time remains.
        long deadline = Environment.TickCount64 + totalTimeoutMs;
        while (buf.Count < maxBytes)
        {
            int remain = (int)(deadline - Environment.TickCount64);
            if (remain <= 0) break;
            int v = t.ReadByte(Math.Min(remain, 300));
            // A partial frame is returned as is, and ParseFrame then reports what is missing.
            if (v < 0) break; // тишина/таймаут — кадра нет
            buf.Add((byte)v);
            // EOT is kept in the buffer so ParseFrame can check it after ETX.
            if (v == EOT) break;
        }
        return buf.ToArray();
    }

    /// <summary>
    /// Полный цикл «ENQ→ACK→DC1→кадр→разбор». RawHex и
    /// текст причины отказа — для логов и UI.
    /// </summary>
    public static (Reading? Reading, string RawHex, string? Error) ReadWeight(
        ISerialTransport t, int ackTimeoutMs = 400, int frameTimeoutMs = 700, int handshakeAttempts = 2)
    {
        if (!Handshake(t, ackTimeoutMs, handshakeAttempts))
            return (null, "", "весы не ответили ACK на ENQ");

        // DC1 is sent only after a successful ACK.
        t.Write(new[] { DC1 }, 0, 1);
        var raw = ReadFrame(t, frameTimeoutMs);
        if (raw.Length == 0)
            return (null, "", "нет ответа на DC1 (пустой кадр)");

        // RawHex is built from the bytes even when parsing fails, so the log shows what arrived.
        return (ParseFrame(raw, out var err), ToHex(raw), err);
    }
}
