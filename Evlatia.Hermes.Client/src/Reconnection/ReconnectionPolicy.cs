namespace Evlatia.Hermes.Client.Reconnection;

/// <summary>
/// The delays between reconnection attempts; past the list the last delay repeats.
/// </summary>
public sealed class ReconnectionPolicy
{
    private readonly TimeSpan[] _delays;

    public ReconnectionPolicy()
        : this(TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(10))
    {
    }

    public ReconnectionPolicy(params TimeSpan[] delays)
    {
        if (delays.Length == 0)
            throw new ArgumentException("At least one delay is needed.", nameof(delays));
        _delays = [.. delays];
    }

    /// <summary>
    /// The wait before attempt <paramref name="attempt"/> (0 for the first).
    /// </summary>
    public TimeSpan GetDelay(int attempt) => _delays[Math.Clamp(attempt, 0, _delays.Length - 1)];
}
