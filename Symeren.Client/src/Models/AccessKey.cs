/*
 * Immutable record describing a key by its id, name, fingerprint and creation time.
 */
using System.Text.Json.Serialization;

namespace Symeren.Client.Models;

public record AccessKey(string Id, string Name, string Fingerprint, DateTime CreatedAt);
