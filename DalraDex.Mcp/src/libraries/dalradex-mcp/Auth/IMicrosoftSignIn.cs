namespace DalraDex.Mcp.Auth;

/// <summary>Sign-in to a Microsoft account, and tokens for it.</summary>
public interface IMicrosoftSignIn
{
    /// <summary>Whether sign-in is configured at all.</summary>
    bool Enabled { get; }

    /// <summary>Starts a sign-in and returns the browser URL.</summary>
    Task<Uri> BeginSignInAsync(CancellationToken ct);

    /// <summary>Cancels an open sign-in.</summary>
    void CancelSignIn();

    /// <summary>The current status.</summary>
    Task<MicrosoftSignInStatus> GetStatusAsync(CancellationToken ct);

    /// <summary>A token for the given scopes.</summary>
    Task<MicrosoftToken> GetTokenAsync(IReadOnlyCollection<string> scopes, CancellationToken ct);

    /// <summary>Signs out.</summary>
    Task<bool> SignOutAsync(CancellationToken ct);
}
