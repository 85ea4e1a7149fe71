// Part of the Windows host stand-in: the attribute by which the runtime lets a type made at run time
// (HostFiles) override an internal member of MAUI Essentials; the runtime knows it by its name.
namespace System.Runtime.CompilerServices;

[AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
public sealed class IgnoresAccessChecksToAttribute(string assemblyName) : Attribute
{
    public string AssemblyName { get; } = assemblyName;
}
