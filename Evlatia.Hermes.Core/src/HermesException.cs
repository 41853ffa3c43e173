/*
 * An exception that carries an integer code with its message, optionally wrapping the exception
 * that caused it.
 */
using System;

namespace Evlatia.Hermes.Core;

public class HermesException : Exception
{
    public int Code { get; }

    public HermesException(int code, string message) : base(message)
    {
        Code = code;
    }

    public HermesException(int code, string message, Exception innerException)
        : base(message, innerException)
    {
        Code = code;
    }
}
