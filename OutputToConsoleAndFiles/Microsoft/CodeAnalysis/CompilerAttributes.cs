namespace Microsoft.CodeAnalysis
{
    // Used in compilation to ensure Roslyn doesn't leak types when including
    // internal types via InternalsVisibleTo
    internal sealed class EmbeddedAttribute : System.Attribute
    {
    }
}
namespace System.Runtime.CompilerServices
{
    /// <summary>
    /// RefSafetyRulesAttribute indicates the memory safety rules
    /// a module was compiled against.
    /// 
    /// Warning: Not public API.
    /// </summary>
    [AttributeUsage(AttributeTargets.Module, AllowMultiple = false, Inherited = false)]
    internal sealed partial class RefSafetyRulesAttribute : Attribute
    {
        public readonly int Version;

        /// <summary>
        /// Keeps the version of the memory safety rules the module was compiled against, as the
        /// summary above says.
        /// </summary>
        public RefSafetyRulesAttribute(int version)
        {
            Version = version;
        }
    }
}
