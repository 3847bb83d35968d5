using System.Net.Security;
using System.Security.Cryptography;
using System.Text.Json;

namespace EvviLix.Client;

/// <summary>
/// Trust on first use for an HTTPS server: a certificate that validates is taken; one that does not
/// (a self-signed server) is taken only when it is the one remembered for this address. A refused one
/// is kept in Presented, so the caller can show it and Remember it.
/// </summary>
public sealed class ServerTrust
{
    static string PinFile => Path.Combine(Brand.LocalData, "trusted-servers.json");

    public ServerTrust(Uri address)
    {
        Address = address.GetLeftPart(UriPartial.Authority);
    }

    /// <summary>scheme://host:port, the key of the pin.</summary>
    public string Address { get; }

    /// <summary>The DER of the certificate last refused; null until a refusal.</summary>
    public byte[]? Presented { get; private set; }

    /// <summary>The validation errors of the refused certificate.</summary>
    public string Problems { get; private set; } = "";

    public bool HasPin => Pin() != null;

    public HttpMessageHandler Handler() => new HttpClientHandler
    {
        ServerCertificateCustomValidationCallback = (_, cert, _, errors) =>
        {
            if (errors == SslPolicyErrors.None) return true;
            if (cert is null) { Problems = errors.ToString(); return false; }
            var der = cert.RawData;
            if ((remembered ?? Pin()) is { } pin && pin == Hash(der)) return true;
            Presented = der;
            Problems = errors.ToString();
            return false;
        },
    };

    /// <summary>The pin this instance remembered, so its handler keeps taking it whatever the file holds.</summary>
    string? remembered;

    /// <summary>Trusts this certificate for this address from now on, replacing any earlier one.</summary>
    public void Remember(byte[] der)
    {
        var pins = Pins();
        pins[Address] = remembered = Hash(der);
        Directory.CreateDirectory(Path.GetDirectoryName(PinFile)!);
        File.WriteAllText(PinFile, JsonSerializer.Serialize(pins));
    }

    string? Pin() => Pins().GetValueOrDefault(Address);

    static Dictionary<string, string> Pins()
    {
        try { return JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(PinFile)) ?? []; }
        catch (Exception e) when (e is IOException or JsonException) { return []; }
    }

    static string Hash(byte[] der) => Convert.ToHexString(SHA256.HashData(der));
}
