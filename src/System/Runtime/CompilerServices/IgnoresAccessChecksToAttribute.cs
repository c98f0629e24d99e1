/*
 * Declares the assembly attribute that names an assembly whose non-public members this assembly
 * may access.
 */
using System;

namespace System.Runtime.CompilerServices
{
    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    internal sealed class IgnoresAccessChecksToAttribute : Attribute
    {
        /// <summary>
        /// The name is not stored; it is read from the attribute's metadata.
        /// </summary>
        internal IgnoresAccessChecksToAttribute(string assemblyName)
        {
        }
    }
}
