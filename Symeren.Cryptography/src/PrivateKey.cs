/*
 * Base record grouping the private key types under Key.
 */
namespace Symeren.Cryptography;

public abstract record PrivateKey : Key;
