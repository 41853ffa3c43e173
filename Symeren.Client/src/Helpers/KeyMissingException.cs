/*
 * Exception that KeyProviderHelper throws when either key file is missing from disk.
 */
namespace Symeren.Client.Helpers;

public sealed class KeyMissingException : Exception
{
    public KeyMissingException(string message)
        : base(message)
    {
    }
}
