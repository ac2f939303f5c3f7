/*
 * Defines a repeatable assembly-level attribute that names an assembly whose access checks are to
 * be skipped. The argument is read from metadata, so the constructor stores nothing.
 */
#nullable enable

#pragma warning disable CS9113 // Parameter is unread.
namespace System.Runtime.CompilerServices
{
    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    internal sealed class IgnoresAccessChecksToAttribute : Attribute
    {
        public IgnoresAccessChecksToAttribute(string assemblyName)
        {
        }
    }
}
