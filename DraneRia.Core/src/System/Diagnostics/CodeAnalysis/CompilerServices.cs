namespace System.Diagnostics.CodeAnalysis
{
    /// <summary>Specifies that a constructor sets all required members of its type.</summary>
    [AttributeUsage(AttributeTargets.Constructor, AllowMultiple = false, Inherited = false)]
    internal sealed class SetsRequiredMembersAttribute : Attribute
    {
    }
}

namespace System.Runtime.CompilerServices
{
    /// <summary>Indicates that compiler support for a particular feature is required for the location where this attribute is applied.</summary>
    [AttributeUsage(AttributeTargets.All, AllowMultiple = true, Inherited = false)]
    internal sealed class CompilerFeatureRequiredAttribute : Attribute
    {
        /// <summary>
        /// The compiler looks these attribute types up by name and namespace, so neither may be
        /// renamed or moved.
        /// </summary>
        public const string RefStructs = "RefStructs";
        public const string RequiredMembers = "RequiredMembers";

        public CompilerFeatureRequiredAttribute(string featureName)
        {
            FeatureName = featureName;
        }

        /// <summary>The name of the compiler feature.</summary>
        public string FeatureName { get; }

        /// <summary>If true, the compiler can choose to allow access to the location where this attribute is applied if it does not understand <see cref="FeatureName"/>.</summary>
        public bool IsOptional { get; init; }
    }

    /// <summary>Specifies that a type has required members or that a member is required.</summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Property | AttributeTargets.Field, Inherited = false)]
    internal sealed class RequiredMemberAttribute : Attribute
    {
    }
}

namespace System.Runtime.CompilerServices
{
    /// <summary>Reserved for the compiler: marks init-only setters, which net48 does not define.</summary>
    internal static class IsExternalInit
    {
    }
}
