/*
 * Bundles a Channel with a read-only list of voice participant views in one record.
 */
using Evlatia.Charon.Client.Models;

namespace Evlatia.Charon.Client.DependencyInjection.Models;

public record ChannelView( Channel Channel, IReadOnlyList<VoiceParticipantView> VoiceMembers );
