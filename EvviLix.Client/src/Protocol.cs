/*
 * Immutable records carry the data exchanged with a server: handshake details, login results,
 * users, document libraries, depots and repositories.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace EvviLix.Client;

public sealed record Hello(
    string    Product,
    int       Protocol,
    int       ProtocolMin,
    string    ServerVersion,
    List<string> Capabilities,
    string    ServerName);

public sealed record UserRec(long Id, string Name, bool IsAdmin);

public sealed record LoginResp(string Ticket, UserRec User, long ExpiresNs);

public sealed record DocumentLibrary(string Name, string Repo, string Dir);

public sealed record DepotRec(long Id, string Name, string Description, long CreatedNs);

public sealed record RepoRec(long Id, string Depot, string Name, long CreatedNs)
{
    /// <summary>
    /// Derived from Depot and Name and kept out of JSON, e.g. Depot "main" and Name "app" give
    /// "//main/app".
    /// </summary>
    [JsonIgnore] public string Path => "//" + Depot + "/" + Name;
}
