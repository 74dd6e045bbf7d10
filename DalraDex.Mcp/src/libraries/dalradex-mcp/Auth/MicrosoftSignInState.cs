namespace DalraDex.Mcp.Auth;

/// <summary>Where a Microsoft sign-in stands.</summary>
public enum MicrosoftSignInState
{
    /// <summary>
    /// SignedOut is zero, so a default state reads as signed out.
    /// </summary>
    SignedOut,
    SigningIn,
    SignedIn,
}
