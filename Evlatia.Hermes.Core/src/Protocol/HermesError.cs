/*
 * Holds an error's integer code and message; Message starts empty rather than null.
 */
namespace Evlatia.Hermes.Core.Protocol;

public sealed class HermesError
{
    public int Code { get; set; }
    public string Message { get; set; } = string.Empty;
}
