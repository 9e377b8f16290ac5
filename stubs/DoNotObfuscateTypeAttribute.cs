// Stands in for SmartAssembly.Attributes (the obfuscator's marker attribute); it has no effect here.
using System;

namespace SmartAssembly.Attributes
{
    /// <summary>
    /// Marks a type whose name must be kept by the obfuscator.
    /// </summary>
    [AttributeUsage(AttributeTargets.All, Inherited = false)]
    public sealed class DoNotObfuscateTypeAttribute : Attribute
    {
    }
}
