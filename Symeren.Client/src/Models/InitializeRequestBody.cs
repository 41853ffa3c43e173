namespace Symeren.Client.Models;

/// <summary>
/// Creates the first user, named Name, who signs in with the OpenSSH PublicKey line.
/// </summary>
public record InitializeRequestBody(string Name, string PublicKey);
