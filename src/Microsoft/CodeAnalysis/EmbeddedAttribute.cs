/*
 * Declares an empty marker attribute and the two attribute types that carry C# nullable reference
 * annotations inside this assembly. Each nullable attribute is split across two partial
 * declarations, with the constructors in one part and the stored flag field in the other.
 */
namespace Microsoft.CodeAnalysis
{
    /// <summary>
    /// Sealed and has no members, so it can serve only as a marker.
    /// </summary>
    internal sealed class EmbeddedAttribute : System.Attribute
    {
    }
}

namespace System.Runtime.CompilerServices
{
    [System.AttributeUsage(
        System.AttributeTargets.Class |
        System.AttributeTargets.Struct |
        System.AttributeTargets.Method |
        System.AttributeTargets.Interface |
        System.AttributeTargets.Delegate,
        AllowMultiple = false,
        Inherited = false)]
    internal sealed partial class NullableContextAttribute : System.Attribute
    {
        /// <summary>
        /// Stores the single flag byte that applies to the whole annotated context.
        /// </summary>
        public NullableContextAttribute(byte nullableFlag) => Flag = nullableFlag;
    }

    [System.AttributeUsage(
        System.AttributeTargets.Class |
        System.AttributeTargets.Property |
        System.AttributeTargets.Field |
        System.AttributeTargets.Event |
        System.AttributeTargets.Parameter |
        System.AttributeTargets.ReturnValue |
        System.AttributeTargets.GenericParameter,
        AllowMultiple = false,
        Inherited = false)]
    internal sealed partial class NullableAttribute : System.Attribute
    {
        /// <summary>
        /// The one-byte form is wrapped in a one-element array, so NullableFlags is an array with
        /// either constructor.
        /// </summary>
        public NullableAttribute(byte nullableFlag) => NullableFlags = new[] { nullableFlag };
        public NullableAttribute(byte[] nullableFlags) => NullableFlags = nullableFlags;
    }
}

namespace System.Runtime.CompilerServices
{
    internal sealed partial class NullableContextAttribute
    {
        /// <summary>
        /// Readonly, so it is set only by the constructor in the other partial part.
        /// </summary>
        public readonly byte Flag;
    }

    internal sealed partial class NullableAttribute
    {
        public readonly byte[] NullableFlags;
    }
}
