/*
 * Holds one voice participant's session data as a positional record that compares by value.
 */
namespace Evlatia.Charon.Client.DependencyInjection.Models;

/// <summary>
/// The five state flags default to false, so callers may pass only identity, session, join time and
/// the nullable display fields.
/// </summary>
public record VoiceParticipantView( string UserSub,
                                    string SessionId,
                                    DateTime JoinedAtUtc,
                                    string? DisplayName,
                                    string? AvatarBlobId,
                                    bool IsMuted = false,
                                    bool IsDeafened = false,
                                    bool IsScreenSharing = false,
                                    bool IsSpeaking = false,
                                    bool IsPending = false );
