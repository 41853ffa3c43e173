/*
 * Role and algorithm pair that Key.CreateFromString matches on.
 */
namespace Symeren.Cryptography;

internal record KeyIdentity(Role Role, Algorithm Algorithm);
