namespace DalraDex.Mcp.Auth;

/// <summary>Why a Microsoft sign-in did not finish.</summary>
public enum MicrosoftSignInFailure
{
    /// <summary>
    /// Cancelled is first and zero, so an unset failure reads as Cancelled.
    /// </summary>
    Cancelled,
    TimedOut,
    AdminApprovalNeeded,
    Unreachable,
    SignInNeeded,
    Failed,
}
