/*
 * Keeps a JSON file that maps each normalized host URL to its discovered issuer and resolver name,
 * so the provider can skip discovery on later runs. Each Load reads the file afresh, and every
 * change is written back at once. Read and write failures are swallowed, so the in-memory map is
 * then the only effect.
 */
using System.Text.Json;

namespace Evlatia.Charon.Client.DependencyInjection;

internal sealed class ResolverCache
{
    /// <summary>
    /// DoNotVerify returns the folder path even if it does not exist yet; Persist creates the
    /// directories before writing.
    /// </summary>
    private static readonly string CachePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.DoNotVerify),
        "evlatia", "charon", "resolver-cache.json");

    private Dictionary<string, CacheEntry> _entries = new();

    internal static ResolverCache Load()
    {
        var cache = new ResolverCache();
        try
        {
            if (File.Exists(CachePath))
            {
                var json = File.ReadAllText(CachePath);
                cache._entries = JsonSerializer.Deserialize<Dictionary<string, CacheEntry>>(json)
                                 ?? [];
            }
        }
        catch { /* corrupted cache — start fresh */ }
        return cache;
    }

    internal bool TryGet(string hostUrl, out CacheEntry entry)
        => _entries.TryGetValue(Normalize(hostUrl), out entry!);

    internal void Set(string hostUrl, string issuer, string resolverName)
    {
        _entries[Normalize(hostUrl)] = new CacheEntry(issuer, resolverName);
        Persist();
    }

    internal void Evict(string hostUrl)
    {
        if (_entries.Remove(Normalize(hostUrl)))
            Persist();
    }

    private void Persist()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(CachePath)!);
            File.WriteAllText(CachePath, JsonSerializer.Serialize(_entries));
        }
        catch { /* non-fatal — cache misses just trigger a re-probe */ }
    }

    private static string Normalize(string url) => url.TrimEnd('/').ToLowerInvariant();

    internal sealed record CacheEntry(string Issuer, string ResolverName);
}
