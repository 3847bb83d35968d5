using System.Net;
using System.Net.Sockets;
using System.Text;
using EvviLix.Client;

namespace EvviLix.Tests;

/// <summary>LAN discovery: what Discovery.Find makes of the answers a responder on loopback sends.</summary>
public class DiscoveryTests
{
    /// <summary>Answers every query on a loopback port with each of <paramref name="answers"/>.</summary>
    static (int Port, Task Loop) Responder(CancellationToken ct, params string[] answers)
    {
        // Port 0 lets the system pick a free loopback port, which is read back for Find.
        var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        var port = ((IPEndPoint)udp.Client.LocalEndPoint!).Port;
        var loop = Task.Run(async () =>
        {
            using (udp)
                try
                {
                    while (true)
                    {
                        var q = await udp.ReceiveAsync(ct);
                        // Only the exact query text gets answers. Anything else is skipped without
                        // a reply.
                        if (Encoding.UTF8.GetString(q.Buffer) != "STRATUM-DISCOVER 1\n") continue;
                        foreach (var a in answers) await udp.SendAsync(Encoding.UTF8.GetBytes(a), q.RemoteEndPoint, ct);
                    }
                }
                catch (OperationCanceledException) { }
        });
        return (port, loop);
    }

    [Fact]
    public async Task AnswersAreParsedFoldedAndBadOnesDropped()
    {
        using var stop = new CancellationTokenSource();
        // A valid answer, the same with CRLF (folded into one entry), one with a host but no
        // scheme (http), one with port 0 (dropped), and a wrong header (dropped).
        var (port, loop) = Responder(stop.Token,
            "STRATUM-SERVER 1\n{\"id\":\"a1\",\"name\":\"Depot A\",\"version\":\"1.0\",\"scheme\":\"https\",\"port\":7999}",
            "STRATUM-SERVER 1\r\n{\"id\":\"a1\",\"name\":\"Depot A\",\"version\":\"1.0\",\"scheme\":\"https\",\"port\":7999}",
            "STRATUM-SERVER 1\n{\"id\":\"b2\",\"name\":\"No scheme\",\"host\":\"10.1.2.3\",\"port\":81}",
            "STRATUM-SERVER 1\n{\"id\":\"c3\",\"name\":\"No port\",\"port\":0}",
            "HELLO 1\n{\"id\":\"d4\",\"port\":1}");
        var found = await Discovery.Find(port, 700);
        // Cancel, then await, so the responder's socket is disposed before the assertions.
        stop.Cancel();
        await loop;
        Assert.Equal(["Depot A", "No scheme"], found.Select(f => f.Name));
        Assert.Equal("https://127.0.0.1:7999", found[0].Url);
        // Without a host, the URL uses the sender's address, here loopback, which marks the server
        // as on this PC.
        Assert.True(found[0].OnThisPc);
        Assert.Equal("http://10.1.2.3:81", found[1].Url);
    }
}
