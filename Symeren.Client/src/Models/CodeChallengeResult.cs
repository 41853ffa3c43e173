/*
 * Immutable record grouping a fingerprint, nonce, signed value and message as four strings.
 */
namespace Symeren.Client.Models;

public record CodeChallengeResult(string Fingerprint, string Nonce, string Signed, string  Message);
