/*
 * Gives the scale and scanner protocol code one byte interface over either a serial port or a TCP
 * socket. Callers open the transport, flush stale input, write a request and then read the reply a
 * byte at a time. ReadByte returns -1 instead of throwing when nothing arrives within the timeout,
 * so both implementations report a silent device the same way.
 */
using System.IO.Ports;

namespace prinevex.Pos.Core.Hardware;

/// <summary>Байтовый транспорт к весам/сканеру: COM-порт или TCP.</summary>
public interface ISerialTransport : IDisposable
{
    void Open();
    void DiscardBuffers();
    void Write(byte[] data, int offset, int count);
    /// <summary>Читает один байт, ожидая не дольше timeoutMs.</summary>
    int ReadByte(int timeoutMs);
}

/// <summary>COM-порт: имя порта и скорость задаёт вызывающий.</summary>
public sealed class SerialPortTransport : ISerialTransport
{
    private readonly SerialPort _port;
    public SerialPortTransport(string portName, int baudRate) => _port = new SerialPort(portName, baudRate);

    public void Open() => _port.Open();
    public void DiscardBuffers() { _port.DiscardInBuffer(); _port.DiscardOutBuffer(); }
    public void Write(byte[] data, int offset, int count) => _port.Write(data, offset, count);

    public int ReadByte(int timeoutMs)
    {
        // SerialPort treats -1 as an infinite wait, so a zero or negative timeoutMs is raised to 1
        // ms to keep the read bounded.
        _port.ReadTimeout = Math.Max(1, timeoutMs);
        try { return _port.ReadByte(); }
        catch (TimeoutException) { return -1; }
    }

    public void Dispose() => _port.Dispose();
}

/// <summary>TCP (весы за конвертером Ethernet/RS-232): хост и порт задаёт вызывающий.</summary>
public sealed class TcpTransport : ISerialTransport
{
    private readonly string _host;
    private readonly int _port;
    private readonly System.Net.Sockets.TcpClient _client = new();

    public TcpTransport(string host, int port) { _host = host; _port = port; }

    public void Open() => _client.Connect(_host, _port);

    public void DiscardBuffers()
    {
        // Reads and throws away whatever has already arrived until Available is zero. Bytes that
        // come in afterwards are not discarded, and no outgoing data is touched.
        var s = _client.Client;
        while (s.Available > 0) s.Receive(new byte[s.Available]);
    }

    public void Write(byte[] data, int offset, int count) => _client.GetStream().Write(data, offset, count);

    public int ReadByte(int timeoutMs)
    {
        // A negative timeout is clamped to zero, so Poll only checks at once and never waits
        // without limit.
        var s = _client.Client;
        // ничего не пришло за timeoutMs (или соединение закрыто) — -1
        if (!s.Poll(TimeSpan.FromMilliseconds(Math.Max(0, timeoutMs)), System.Net.Sockets.SelectMode.SelectRead)) return -1;
        var b = new byte[1];
        // Receive returns 0 when the peer has closed the connection, and that also maps to -1.
        return s.Receive(b) == 1 ? b[0] : -1;
    }

    public void Dispose() => _client.Dispose();
}
