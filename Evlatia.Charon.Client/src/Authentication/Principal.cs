namespace Evlatia.Charon.Client.Authentication;

/// <summary>
/// A signed-in user: the user's id, when the token expires (UTC) and the bearer token itself.
/// </summary>
public sealed record Principal(string Id, DateTime ExpiresAtUtc, string Token);
