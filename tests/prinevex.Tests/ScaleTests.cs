/*
 * Integration tests for reading weight from a scale over TCP: one talks to the ScaleStandIn server
 * on a free port, the other to a listener that accepts and never answers. ReadWeight is expected
 * to send ENQ, wait for ACK and return the reading, the frame as hex, or an error.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using prinevex.Pos.Core.Hardware;
using ScaleStandIn;

namespace prinevex.Tests;

public class ScaleTests
{
    [Fact]
    public void ReadWeight_ThroughTcpTransport()
    {
        using var scale = new ScaleServer(0, 1.235m);
        using var transport = new TcpTransport("127.0.0.1", scale.Port);
        transport.Open();
        var (reading, hex, error) = MassaK.ReadWeight(transport);
        Assert.Null(error);
        Assert.Equal((1.235m, "kg"), (reading!.Value.Kg, reading.Value.Unit));
        Assert.Equal(MassaK.ToHex(scale.Frame()), hex);
        scale.Kg = -0.5m;
        Assert.Equal(-0.5m, MassaK.ReadWeight(transport).Reading!.Value.Kg);
    }

    [Fact]
    public void ReadWeight_SilentScaleGivesNoReadingWithinTimeouts()
    {
        var silent = new TcpListener(IPAddress.Loopback, 0);
        silent.Start();
        try
        {
            using var transport = new TcpTransport("127.0.0.1", ((IPEndPoint)silent.LocalEndpoint).Port);
            transport.Open();
            using var accepted = silent.AcceptTcpClient();
            var clock = Stopwatch.StartNew();
            // Two attempts of 100 ms each should take about 200 ms, hence the 190 ms floor; the
            // listener should then hold exactly one ENQ per attempt.
            var (reading, hex, error) = MassaK.ReadWeight(transport, ackTimeoutMs: 100, handshakeAttempts: 2);
            Assert.Equal((null, "", "весы не ответили ACK на ENQ"), (reading, hex, error));
            Assert.InRange(clock.ElapsedMilliseconds, 190, 2000);
            var sent = new byte[2];
            accepted.GetStream().ReadExactly(sent);
            Assert.Equal(new[] { MassaK.ENQ, MassaK.ENQ }, sent);
        }
        finally { silent.Stop(); }
    }
}
