/*
 * Declares two internal attributes: an empty marker attribute, and a module-level attribute that
 * stores one integer version for ref safety rules.
 */
namespace Microsoft.CodeAnalysis
{
    internal sealed class EmbeddedAttribute : System.Attribute
    {
    }
}

namespace System.Runtime.CompilerServices
{
    [System.AttributeUsage(System.AttributeTargets.Module, AllowMultiple = false, Inherited = false)]
    internal sealed class RefSafetyRulesAttribute : System.Attribute
    {
        public readonly int Version;

        /// <summary>
        /// The constructor only stores its argument; any integer is accepted.
        /// </summary>
        public RefSafetyRulesAttribute(int version) { this.Version = version; }
    }
}
