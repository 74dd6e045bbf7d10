namespace DalraDex.Mcp.Account;

using System;

/// <summary>Issuer and client. Nothing secret lives here.</summary>
public sealed class AccountOptions
{
    /// <summary>The setting section.</summary>
    public const string SectionName = "FilerAccount";

    /// <summary>Whether the account sign-in is built in.</summary>
    public bool Enabled => !string.IsNullOrWhiteSpace(Issuer) && !string.IsNullOrWhiteSpace(ClientId);

    /// <summary>The tenant's base address.</summary>
    public string Issuer { get; set; } = "";

    /// <summary>The app's client_id.</summary>
    public string ClientId { get; set; } = "";

    /// <summary>The audience the access token must name.</summary>
    public string[]? Audience { get; set; }

    /// <summary>How long the browser get back before the sign-in gives up.</summary>
    public TimeSpan SignInTimeout { get; set; } = TimeSpan.FromMinutes(5);
}
