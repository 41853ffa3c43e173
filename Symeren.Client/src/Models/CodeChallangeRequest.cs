/*
 * Immutable record whose only member is a Fingerprint string, compared by value.
 */
using System.Text.Json.Serialization;

namespace Symeren.Client.Models;

public record CodeChallangeRequest(string Fingerprint);
