namespace DalraDex.Mcp.Auth;

using System;
using System.Collections.Generic;

/// <summary>
/// The mailbox scopes Filer works with. <c>offline_access</c> is left out on
/// purpose: MSAL sets it itself and rejects it on a token call.
/// </summary>
public static class MicrosoftScopes
{
    /// <summary>Read and change the mailbox.</summary>
    public const string Imap = "https://outlook.office.com/IMAP.AccessAsUser.All";

    /// <summary>Send mail.</summary>
    public const string Smtp = "https://outlook.office.com/SMTP.Send";

    /// <summary>Everything a caller is allowed to ask a token for.</summary>
    public static readonly IReadOnlySet<string> Allowed =
        new HashSet<string>([Imap, Smtp], StringComparer.OrdinalIgnoreCase);
}
