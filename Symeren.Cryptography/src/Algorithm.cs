/*
 * Lists the key algorithms the library recognises; RSA is the only one.
 */
namespace Symeren.Cryptography;

internal enum Algorithm
{
    Rsa
}
