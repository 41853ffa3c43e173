namespace Symeren.Client.Models;

/// <summary>
/// Creates a user named Name, who signs in with the OpenSSH PublicKey line.
/// </summary>
public record CreateUserRequestBody(string Name, string PublicKey);
