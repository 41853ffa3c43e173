namespace Pnyx.Core.Configuration;

/// <summary>
/// Applies the given <see cref="AppSettings"/> to the connection setup.
/// </summary>
public interface IConnectionConfigService
{
    /// <summary>
    /// Applies connection-related values from the given settings.
    /// </summary>
    void ApplySettings(AppSettings settings);
}
