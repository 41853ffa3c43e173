namespace Symeren.Client.Models;

/// <summary>
/// Removes the user with this Id together with the user's keys.
/// </summary>
public record DestroyUserRequestBody(string Id);
