/*
 * Whether a key text holds a public or a private key.
 */
namespace Symeren.Cryptography;

internal enum Role
{
    Public,
    Private
}
