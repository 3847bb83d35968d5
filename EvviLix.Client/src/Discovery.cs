using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;

namespace EvviLix.Client;

/// <summary>A vault running on the network, as LAN discovery reported it.</summary>
/// <param name="Id">Identifier the server reports; the same server reached over several interfaces is folded into one row by it.</param>
/// <param name="Name">Human-friendly name.</param>
/// <param name="Version">Engine version.</param>
/// <param name="Url">Base URL to talk to this server on.</param>
/// <param name="From">Where the answer actually came from, which tells a server on this machine apart from a remote one.</param>
public sealed record FoundServer(string Id, string Name, string Version, string Url, string From)
{
    /// <summary>Whether the answer came over loopback, that is from a server running on this same machine.</summary>
    public bool OnThisPc => From.StartsWith("127.", StringComparison.Ordinal) || From.StartsWith("[::1]", StringComparison.Ordinal);
}

/// <summary>
/// Finds Stratum vaults running on the local network.
///
/// Discovery comes back with a <em>list</em> because a PC running more than one server reports more than one, and
/// because anything else on the network may answer as well. Nothing is picked for the user; the list shows what is
/// known about each server that answered.
/// <para>
/// This is not authentication. A server that admits to being a vault can still turn out to be the wrong one, so prefer
/// <see cref="FoundServer.Id"/> to tell servers apart.
/// </para>
/// <para>
/// The protocol mirrors mDNS without depending on an mDNS service being present: a client sends one small datagram by
/// broadcast and to a multicast group, and collects whatever answers.
/// </para>
/// <para>Not available in the browser.</para>
/// </summary>
public static class Discovery
{
    public const int DefaultPort = 7878;

    // One round trip is a short text line in, a short JSON answer back; the magic is what keeps a foreign host that answers
    // on this port from being picked as a vault.
    private const string Query = "STRATUM-DISCOVER 1";
    private const string Answer = "STRATUM-SERVER 1";
    private static readonly IPAddress Group = IPAddress.Parse("239.255.78.78");

    /// <summary>Whether this client can discover at all (not available in the browser).</summary>
    public static bool Supported => !OperatingSystem.IsBrowser();

    /// <summary>
    /// Collects every vault that answers within <paramref name="waitMs"/> milliseconds.
    /// The wait is what discovery costs; the answers take a few milliseconds each.
    /// Empty means nothing answered <em>yet</em>. Servers that are merely <em>slow</em> get missed, since this closes
    /// after the caller's <paramref name="waitMs"/>.
    /// </summary>
    /// <exception cref="EvviLixException">Unreachable only if nothing on the device could send a datagram at all (Code "unreachable"):
    /// no query went out at all rather than a query that found nobody.</exception>
    /// <exception cref="OperationCanceledException">Normal ct cancellation.</exception>
    public static async Task<List<FoundServer>> Find(int port = DefaultPort, int waitMs = 1500, CancellationToken ct = default)
    {
        // Where discovery is unavailable, this returns an empty list, which looks the same as
        // nobody answering.
        if (!Supported)
        {
            return new List<FoundServer>();
        }
        // A PC usually has more than one adapter and a broadcast leaves over only one of them, so every adapter that is up
        // gets its own query; loopback is always asked as well.
        var sources = new HashSet<IPAddress> { IPAddress.Loopback };
        try
        {
            foreach (var adapter in NetworkInterface.GetAllNetworkInterfaces())
            {
                // Loopback adapters are skipped because loopback is already in the set once.
                if (adapter.OperationalStatus != OperationalStatus.Up || adapter.NetworkInterfaceType == NetworkInterfaceType.Loopback)
                {
                    continue;
                }
                foreach (UnicastIPAddressInformation unicast in adapter.GetIPProperties().UnicastAddresses)
                {
                    // Only IPv4 addresses are used, since broadcast and the multicast group are
                    // IPv4 only.
                    if (unicast.Address.AddressFamily == AddressFamily.InterNetwork)
                    {
                        sources.Add(unicast.Address);
                    }
                }
            }
        }
        catch (NetworkInformationException)
        {
            // Without the adapter list, the wildcard address stands in for every adapter. Loopback
            // is still in the set, so it is asked on its own as well.
            sources.Add(IPAddress.Any);
        }
        var batches = await Task.WhenAll(sources.Select(async address =>
        {
            try
            {
                return await QueryInterface(address, port, waitMs, ct);
            }
            // One interface that cannot send must not sink the rest.
            catch (SocketException)
            {
                // Null marks this interface as unable to send, the same meaning QueryInterface
                // gives it.
                return null;
            }
        }));
        // Every interface refusing, rather than "none of them found anyone", is what the error is for.
        if (batches.All(batch => batch == null))
        {
            throw new EvviLixException("unreachable", "Could not send a discovery query on any network.");
        }
        // The same server can answer over several interfaces, and is still one row.
        return batches
            .Where(batch => batch != null)
            .SelectMany(batch => batch!)
            .OrderByDescending(server => server.OnThisPc)
            .DistinctBy(server => server.Id.Length > 0 ? server.Id : server.Name + "|" + server.Url)
            .OrderBy(server => server.Name, StringComparer.OrdinalIgnoreCase)
            .ThenBy(server => server.Url)
            .ToList();
    }

    // One interface's query: its own socket, bound to that interface's address, so the query goes out over it and the
    // answers come back to it.
    private static async Task<List<FoundServer>?> QueryInterface(IPAddress address, int port, int waitMs, CancellationToken ct)
    {
        using UdpClient udp = new UdpClient(new IPEndPoint(address, 0));
        // Sends to the broadcast address are refused unless this is set.
        udp.EnableBroadcast = true;
        if (!IPAddress.IsLoopback(address) && !address.Equals(IPAddress.Any))
        {
            // Writing to the group can fail if the *default* multicast interface is some other one than the interface this
            // socket was bound to.
            try
            {
                udp.Client.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastInterface, address.GetAddressBytes());
            }
            catch (SocketException)
            {
                // Discovery still works on broadcast, so do not make it fail for want of a multicast route.
            }
        }
        // A TTL of one keeps the query on the local network rather than letting it cross a router.
        try
        {
            // If the option is refused, the system default TTL applies and discovery carries on.
            udp.Client.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastTimeToLive, 1);
        }
        catch (SocketException)
        {
        }
        if (OperatingSystem.IsWindows())
        {
            // A reply that only came as an ICMP port-unreachable would otherwise poison a *later* receive with
            // ConnectionReset; dropping that report keeps one unreachable target from failing the whole discovery.
            const int SIO_UDP_CONNRESET = -1744830452;
            try
            {
                udp.Client.IOControl(SIO_UDP_CONNRESET, new byte[] { 0, 0, 0, 0 }, null);
            }
            catch (Exception)
            {
                // Losing the guard is harmless.
            }
        }
        byte[] datagram = Encoding.UTF8.GetBytes(Query + "\n");
        // Loopback gets a single unicast target, since a broadcast or group send from the loopback
        // address would not reach a local server; every other source gets both broadcast and the
        // group.
        IPEndPoint[] targets = IPAddress.IsLoopback(address)
            ? new[] { new IPEndPoint(IPAddress.Loopback, port) }
            : new[] { new IPEndPoint(IPAddress.Broadcast, port), new IPEndPoint(Group, port) };
        int sent = 0;
        // Two rounds of every target with a 30 ms pause each, so the sends take about 60 ms before
        // the wait starts. With the default 1500 ms wait, each interface takes roughly 1560 ms;
        // interfaces run in parallel, so Find takes about the same. A server may answer both
        // rounds, and Find folds the duplicates by Id.
        for (int round = 0; round < 2; round++)
        {
            foreach (IPEndPoint target in targets)
            {
                try
                {
                    await udp.SendAsync(datagram, target, ct);
                    sent++;
                }
                catch (SocketException)
                {
                    // One target being refused, eg multicast without a route, is not a reason to stop asking the rest.
                }
            }
            // A short pause, and then the same once more, in case the first datagrams were lost.
            await Task.Delay(30, ct);
        }
        // Null tells Find that this interface could not send anything, as opposed to sending and
        // hearing nothing.
        if (sent == 0)
        {
            return null;
        }
        var found = new List<FoundServer>();
        using CancellationTokenSource cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The timer starts only after sending, so waitMs is time spent listening. Answers that
        // arrived during the sends are still queued on the socket and read below.
        cts.CancelAfter(waitMs);
        while (!cts.IsCancellationRequested)
        {
            UdpReceiveResult datagramIn;
            try
            {
                datagramIn = await udp.ReceiveAsync(cts.Token);
            }
            // The token's own cancellation is how a discovery that has waited long enough ends.
            catch (OperationCanceledException)
            {
                // Both the caller's ct and the wait ending cancel this linked token, so a caller
                // cancelling during the wait gets the servers found so far rather than an
                // exception; cancelling during the sends throws instead.
                break;
            }
            // A failed receive on this socket is not the end of the wait either.
            catch (SocketException)
            {
                continue;
            }
            var server = Parse(datagramIn.Buffer, datagramIn.RemoteEndPoint);
            if (server != null)
            {
                found.Add(server);
            }
        }
        return found;
    }

    private static FoundServer? Parse(byte[] datagram, IPEndPoint from)
    {
        try
        {
            string text = Encoding.UTF8.GetString(datagram);
            int divider = text.IndexOf('\n');
            // The first line must be exactly the answer magic after trimming, which also tolerates
            // a trailing carriage return; the rest is JSON.
            if (divider < 0 || text[..divider].Trim() != Answer)
            {
                return null;
            }
            Wire? wire = JsonSerializer.Deserialize<Wire>(text[(divider + 1)..], Json.Options);
            // A port of zero or less gives no URL to connect on, so the answer is dropped.
            if (wire == null || wire.Port <= 0)
            {
                return null;
            }
            // An answer without a host leaves it to the client: the address the datagram came from is then the right one
            // to connect on.
            string host = string.IsNullOrEmpty(wire.Host) ? from.Address.ToString() : wire.Host;
            if (host.Contains(':') && !host.StartsWith('['))
            {
                host = "[" + host + "]";
            }
            string scheme = string.IsNullOrEmpty(wire.Scheme) ? "http" : wire.Scheme;
            // A missing field arrives as null, and that is what these blank.
            return new FoundServer(
                Id: wire.Id ?? "",
                Name: wire.Name ?? "",
                Version: wire.Version ?? "",
                Url: $"{scheme}://{host}:{wire.Port}",
                From: from.ToString());
        }
        catch (Exception)
        {
            // Any malformed datagram is dropped here, so a stray packet on this port never ends
            // the wait.
            return null;
        }
    }

    private sealed record Wire(string? Id, string? Name, string? Version, string? Scheme, string? Host, int Port);
}
