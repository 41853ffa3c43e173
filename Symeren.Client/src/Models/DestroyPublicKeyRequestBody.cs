namespace Symeren.Client.Models;

/// <summary>
/// Removes the signed-in user's key whose AccessKey.Id is Id.
/// </summary>
public record DestroyPublicKeyRequestBody(string Id);
