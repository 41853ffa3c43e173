/*
 * Marks a method, at most once and without inheritance by overrides, with an optional name.
 */
using System;

namespace Evlatia.Hermes.Core.Attributes;

[AttributeUsage(AttributeTargets.Method, AllowMultiple = false, Inherited = false)]
public sealed class HermesMethodAttribute : Attribute
{
    public string Name { get; }

    /// <summary>
    /// Leaves Name null when no name is given.
    /// </summary>
    public HermesMethodAttribute() { }

    public HermesMethodAttribute(string name)
    {
        Name = name;
    }
}
