using System.IO.Ports;

namespace prinevex.Pos.Core.Hardware;

/// <summary>Байтовый транспорт к весам/сканеру: COM-порт или TCP.</summary>
public interface ISerialTransport : IDisposable
{
    void Open();
    /// <summary>
    /// Called before a new request so stale bytes from an earlier reply are not read as its answer.
    /// </summary>
    void DiscardBuffers();
    void Write(byte[] data, int offset, int count);
    /// <summary>Читает один байт, ожидая не дольше timeoutMs.</summary>
    int ReadByte(int timeoutMs);
}
