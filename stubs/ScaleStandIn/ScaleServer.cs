// Stand-in for a Massa-K scale (a device, not rebuilt): ENQ → ACK, DC1 → one weight frame, on 127.0.0.1.
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using prinevex.Pos.Core.Hardware;

namespace ScaleStandIn;

public sealed class ScaleServer : IDisposable
{
    private readonly TcpListener _listener;

    /// <summary>Вес на платформе, кг.</summary>
    public decimal Kg { get; set; }

    public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

    public ScaleServer(int port, decimal kg)
    {
        Kg = kg;
        _listener = new TcpListener(IPAddress.Loopback, port);
        _listener.Start();
        _ = AcceptLoop();
    }

    /// <summary>Кадр SOH STX ±NNNN.NNNkg C ETX EOT; контрольный байт C у заглушки всегда '0'.</summary>
    public byte[] Frame() =>
        [MassaK.SOH, MassaK.STX, .. Encoding.ASCII.GetBytes(Kg.ToString("+0000.000;-0000.000", CultureInfo.InvariantCulture) + "kg0"), MassaK.ETX, MassaK.EOT];

    private async Task AcceptLoop()
    {
        while (true)
        {
            TcpClient client;
            try { client = await _listener.AcceptTcpClientAsync(); }
            catch (Exception e) when (e is SocketException or ObjectDisposedException) { return; }
            _ = Serve(client);
        }
    }

    private async Task Serve(TcpClient client)
    {
        using var _ = client;
        var stream = client.GetStream();
        var buf = new byte[64];
        try
        {
            int n;
            while ((n = await stream.ReadAsync(buf)) > 0)
                foreach (var b in buf[..n])
                    if (b == MassaK.ENQ) await stream.WriteAsync(new[] { MassaK.ACK });
                    else if (b == MassaK.DC1) await stream.WriteAsync(Frame());
        }
        catch (IOException) { }
    }

    public void Dispose() => _listener.Stop();
}
