/*
 * Base record grouping the public key types under Key.
 */
namespace Symeren.Cryptography;

public abstract record PublicKey : Key;
