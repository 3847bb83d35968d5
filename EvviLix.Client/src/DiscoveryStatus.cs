/*
 * A positional record that reports a discovery config, its state and detail text, bound and
 * advertised values, and answered and refused counts.
 */
using System.Buffers.Binary;
using System.Net.Sockets;
using System.Security.Cryptography;

namespace EvviLix.Client;

public sealed record DiscoveryStatus(DiscoveryConfig Config, string State, string Detail, string Bound,
    string Advertised, ulong Answered, ulong Refused);
