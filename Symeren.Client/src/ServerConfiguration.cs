/*
 * Readonly record struct wrapping one host string and compared by value.
 */
namespace Symeren.Client;

public readonly record struct ServerConfiguration(string Host)
{
    /// <summary>
    /// This property is expression-bodied, so each access builds a new value.
    /// </summary>
    public static ServerConfiguration ValdazoNet => new ServerConfiguration("https://auth.identity-host.example");
    
    /// <summary>
    /// Wraps the given host unchanged, with no validation.
    /// </summary>
    public static ServerConfiguration FromString(string host) => new(host);
}
