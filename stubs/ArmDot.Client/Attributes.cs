// Stand-in for the ArmDot.Client package (the obfuscator's marker attributes), which no registry serves here.
// Markers only: they do nothing; the real protection comes from the obfuscator's post-build tool.
using System;

namespace ArmDot.Client;

[AttributeUsage(AttributeTargets.All, Inherited = false)]
public sealed class HideStringsAttribute : Attribute { }

[AttributeUsage(AttributeTargets.All, Inherited = false)]
public sealed class ObfuscateControlFlowAttribute : Attribute { }

[AttributeUsage(AttributeTargets.All, Inherited = false)]
public sealed class ObfuscateNamespacesAttribute : Attribute { }

[AttributeUsage(AttributeTargets.All, Inherited = false)]
public sealed class VirtualizeCodeAttribute : Attribute
{
    public VirtualizeCodeAttribute(bool enable = true) { Enable = enable; }
    public bool Enable { get; }
}
