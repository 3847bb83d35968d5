namespace EvviLix.Client;

/// <summary>An account as the administration pane lists it, with its open sessions and held locks.</summary>
public sealed record UserInfo(string Name, string FullName, string Email, bool IsAdmin, bool Disabled,
    int Sessions, int Locks, long? LastLoginNs);

/// <summary>An edit of an account: a null field is left unchanged.</summary>
public sealed class UserUpdate
{
    public string? FullName { get; set; }
    public string? Email { get; set; }
    public string? Password { get; set; }
    public bool? IsAdmin { get; set; }
    public bool? Disabled { get; set; }
    public bool RevokeSessions { get; set; }
}
